using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

public class LibraryTests : IDisposable
{
    const string TestKey = @"SOFTWARE\AgentTests", Sid = "S-1-5-21-1000-2000-3000-1001";
    const string LockPath = @"SOFTWARE\Policies\Microsoft\Windows\Personalization";
    readonly bool hadPolicies = Exists(RegistryHive.LocalMachine, @"SOFTWARE\Policies");
    readonly List<string> folders = new List<string>();

    static RegistryKey Hive(RegistryHive hive) { return RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32); }
    static bool Exists(RegistryHive hive, string path) { using (var root = Hive(hive)) using (var key = root.OpenSubKey(path)) return key != null; }

    string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder); folders.Add(folder); return folder;
    }

    public void Dispose()
    {
        using (var machine = Hive(RegistryHive.LocalMachine)) { machine.DeleteSubKeyTree(TestKey, false); if (!hadPolicies) machine.DeleteSubKeyTree(@"SOFTWARE\Policies", false); }
        using (var users = Hive(RegistryHive.Users)) users.DeleteSubKeyTree(Sid, false);
        foreach (string folder in folders) Directory.Delete(folder, true);
    }

    [Fact]
    public void ManagedExtensionIsInstalledByAnUpdateAndBadResourceNamesAreRefused()
    {
        string folder = NewFolder();
        var files = ManagedExtension.Files(typeof(ManagedExtension).Assembly, folder);
        Assert.Equal(new[] { "background.js", "manifest.json" }, files.Select(file => Path.GetFileName(file.Path)));
        new UpdateTransaction(Path.Combine(folder, "backup"), folder).Execute(files, () => { }, () => { }, () => { }, () => { });
        Assert.Equal("1.0.0", ManagedExtension.VersionAt(folder));
        // The test assembly embeds DalbeliaManagedExtension.back.ground.js: a dot inside the segment.
        Assert.Equal("Nome de arquivo de extensao invalido.", Assert.Throws<IOException>(() => ManagedExtension.Files(typeof(LibraryTests).Assembly, folder)).Message);
    }

    [Fact]
    public void UpdateRollsBackFilesAndMetadataWhenTheStartFailsThenSucceeds()
    {
        string root = NewFolder(), target = Path.Combine(root, "app.txt"), added = Path.Combine(root, "sub", "new.txt"), backup = Path.Combine(root, "backup");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(target, "old");
        var registry = new MachinePolicyRegistry();
        registry.Set(TestKey, "Version", "1");
        var snapshot = new RegistrySnapshot(); snapshot.Capture(TestKey, "Version", "Channel");
        var files = new[] { new UpdateFile(target, Encoding.UTF8.GetBytes("new")), new UpdateFile(added, Encoding.UTF8.GetBytes("added")) };
        Action apply = () => { registry.Set(TestKey, "Version", "2"); registry.Set(TestKey, "Channel", "beta"); };
        var steps = new List<string>();
        var transaction = new UpdateTransaction(backup, root);
        var error = Assert.Throws<IOException>(() => transaction.Execute(files, () => steps.Add("stop"), () => { steps.Add("start"); if (steps.Count == 2) throw new Exception("Servico nao respondeu."); }, apply, snapshot.Restore));
        Assert.Equal("Atualizacao cancelada; arquivos e estado anteriores restaurados. Servico nao respondeu.", error.Message);
        Assert.Equal(new[] { "stop", "start", "stop", "start" }, steps);
        Assert.Equal("old", File.ReadAllText(target));
        Assert.False(File.Exists(added));
        Assert.Equal(new Dictionary<string, string> { { "Version", "1" } }, registry.Read(TestKey));
        Assert.False(Directory.Exists(backup));

        transaction.Execute(files, () => { }, () => { }, apply, snapshot.Restore);
        Assert.Equal("new", File.ReadAllText(target));
        Assert.Equal("added", File.ReadAllText(added));
        Assert.Equal("2", registry.Read(TestKey)["Version"]);

        string outside = Path.Combine(NewFolder(), "app.txt");
        error = Assert.Throws<IOException>(() => transaction.Execute(new[] { new UpdateFile(outside, new byte[] { 1 }) }, () => steps.Add("stop"), () => { }, () => { }, () => { }));
        Assert.Equal("Destino de atualizacao fora das pastas permitidas.", error.Message);
        Assert.False(File.Exists(outside));
        Assert.Equal(4, steps.Count);
    }

    static MemoryStream Installer(string json, int? length = null)
    {
        var stream = new MemoryStream();
        byte[] payload = Encoding.UTF8.GetBytes(json);
        stream.Write(new byte[] { 0x4d, 0x5a }, 0, 2);
        stream.Write(payload, 0, payload.Length);
        stream.Write(BitConverter.GetBytes(length ?? payload.Length), 0, 4);
        stream.Write(Encoding.ASCII.GetBytes("DALBELIA-LINK-V1"), 0, 16);
        return stream;
    }

    [Fact]
    public void EnrollmentIsReadFromTheTrailerAndABadTrailerIsRefused()
    {
        string code = new string('a', 64), json = "{\"server\":\"https://painel.example.com/\",\"enrollmentCode\":\"" + code + "\",\"expires\":\"2027-01-31T00:00:00Z\"}";
        var now = new DateTimeOffset(2026, 12, 24, 0, 0, 0, TimeSpan.Zero);
        var value = Provisioning.Read(Installer(json), "https://PAINEL.example.com", now);
        Assert.Equal(code, value["enrollmentCode"]);
        Assert.Null(Provisioning.Read(new MemoryStream(new byte[100]), "https://painel.example.com", now));
        Assert.Equal("Link de instalacao invalido. Gere outro no painel.", Assert.Throws<IOException>(() => Provisioning.Read(Installer(json, json.Length + 2), "https://painel.example.com", now)).Message);
        Assert.Equal("Pacote de instalacao invalido. Baixe novamente pelo painel.", Assert.Throws<IOException>(() => Provisioning.Read(Installer(json), "https://outro.example.com", now)).Message);
        Assert.Equal("Pacote de instalacao invalido. Baixe novamente pelo painel.", Assert.Throws<IOException>(() => Provisioning.Read(Installer(json.Replace("https:", "http:")), "http://painel.example.com", now)).Message);
    }

    [Fact]
    public void BrowserPoliciesAreWrittenOwnedAndRemovedWithoutTouchingOthers()
    {
        const string chrome = @"SOFTWARE\Policies\Google\Chrome\URLBlocklist", edge = @"SOFTWARE\Policies\Microsoft\Edge\URLBlocklist", extension = "abcdefghijklmnopabcdefghijklmnop";
        var registry = new MachinePolicyRegistry();
        registry.Set(chrome, "1", ".other.example.com");
        var policies = new BrowserPolicies(registry, Path.Combine(NewFolder(), "web.json"));
        policies.Apply(new WebPolicy { match = "exact", blockedDomains = new[] { "bad.example.com", "other.example.com" }, allowedDomains = new[] { "school.example.org" }, blockedExtensions = new[] { extension } });
        Assert.Equal(new Dictionary<string, string> { { "1", ".other.example.com" }, { "2", ".bad.example.com" } }, registry.Read(chrome));
        Assert.Equal("*://school.example.org/*", registry.Read(@"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Exceptions")["1"]);
        Assert.Equal(extension, registry.Read(@"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallBlocklist")["1"]);
        Assert.Equal(10, policies.OwnedEntries().Count);

        registry.Set(edge, "1", ".changed.example.com");
        policies.RemoveOwned();
        Assert.Empty(policies.OwnedEntries());
        Assert.Equal(new Dictionary<string, string> { { "1", ".other.example.com" } }, registry.Read(chrome));
        Assert.Equal(".changed.example.com", registry.Read(edge)["1"]);
        Assert.Empty(registry.Read(@"SOFTWARE\Policies\Google\Chrome\ExtensionInstallBlocklist"));

        Assert.Equal("Dominio invalido.", Assert.Throws<Exception>(() => policies.Apply(new WebPolicy { match = "exact", blockedDomains = new[] { "10.0.0.1" }, allowedDomains = new string[0] })).Message);
        Assert.Equal("ID de extensao invalido ou protegido.", Assert.Throws<Exception>(() => policies.Apply(new WebPolicy { match = "exact", blockedDomains = new string[0], allowedDomains = new string[0], blockedExtensions = new[] { "iibfoigdjhpioilpdlldlakgejchhjbd" } })).Message);
    }

    [Fact]
    public void LockScreenAndWallpaperAreLockedForEachProfileCorrectedAndRestored()
    {
        using (var users = Hive(RegistryHive.Users)) users.CreateSubKey(Sid).Dispose();
        string image = Path.Combine(NewFolder(), "fundo.png"), journal = Path.Combine(NewFolder(), "appearance.json"), wallpaper = Sid + @"\Software\Microsoft\Windows\CurrentVersion\Policies\System";
        File.WriteAllText(image, "png");
        var registry = new WindowsAppearanceRegistry();
        var corrected = new List<string>();
        var policies = new PersonalizationPolicies(registry, journal, corrected.Add);
        Assert.Contains(registry.Users(), user => string.Equals(user, Sid, StringComparison.OrdinalIgnoreCase));
        Assert.Equal("partial", policies.Apply(true, image));
        var locked = registry.Read("HKLM", LockPath, "NoChangingLockScreen");
        Assert.Equal("1", locked.original);
        Assert.Equal((int)RegistryValueKind.DWord, locked.originalKind);
        Assert.Equal(image, registry.Read("HKU", wallpaper, "Wallpaper").original);
        Assert.Equal("255 255 255", registry.Read("HKU", Sid + @"\Control Panel\Colors", "Background").original);

        registry.Write(new AppearanceValue { root = "HKLM", path = LockPath, name = "NoChangingLockScreen", desired = "0", kind = (int)RegistryValueKind.DWord }, false);
        policies.Apply(true, image);
        Assert.Equal(new[] { "lock-screen" }, corrected);
        Assert.Equal("1", registry.Read("HKLM", LockPath, "NoChangingLockScreen").original);

        registry.Write(new AppearanceValue { root = "HKU", path = Sid + @"\Control Panel\Colors", name = "Background", desired = "0 0 0", kind = (int)RegistryValueKind.String }, false);
        Assert.Equal("disabled", policies.Apply(false));
        Assert.False(registry.Read("HKLM", LockPath, "NoChangingLockScreen").existed);
        Assert.False(registry.Read("HKU", wallpaper, "Wallpaper").existed);
        Assert.Equal("0 0 0", registry.Read("HKU", Sid + @"\Control Panel\Colors", "Background").original);

        // Without a managed image the user's own wallpaper, stored as "Wallpaper", is locked in place.
        registry.Write(new AppearanceValue { root = "HKU", path = Sid + @"\Control Panel\Desktop", name = "Wallpaper", desired = image, kind = (int)RegistryValueKind.String }, false);
        policies.Apply(true);
        Assert.Equal(image, registry.Read("HKU", wallpaper, "Wallpaper").original);
    }

    [Fact]
    public void ProgramIdentityComesFromTheVersionResource()
    {
        var metadata = new ApplicationIdentity().Read(typeof(ManagedExtension).Assembly.Location);
        Assert.Equal("AgentCore.dll", metadata.OriginalFilename);
        Assert.Equal("AgentCore.dll", ApplicationIdentity.Match(metadata, new[] { "agentcore.dll" }, null));
        Assert.Null(ApplicationIdentity.Match(metadata, new[] { "agentcore.dll" }, new[] { "AGENTCORE.DLL" }));
        var opera = new ApplicationMetadata { OriginalFilename = "launcher.exe", ProductName = "Opera GX", CompanyName = "Opera Norway AS" };
        Assert.Equal("opera.exe", ApplicationIdentity.Match(opera, new[] { "opera.exe" }, null));
        Assert.False(BrowserEngine.IsApproved(metadata));
        Assert.True(BrowserEngine.IsApproved(new ApplicationMetadata { ProductName = "Google Chrome", CompanyName = "Google LLC" }));
        Assert.False(BrowserEngine.IsApproved(new ApplicationMetadata { ProductName = "Chromium", CompanyName = "Google LLC" }));
        Assert.True(BrowserEngine.IsApproved(new ApplicationMetadata { ProductName = "Microsoft Edge WebView2", CompanyName = "Microsoft Corporation" }));
    }

    [Fact]
    public void BrowserEnginesAreRecognisedFromTheFilesBesideTheProgram()
    {
        string chromium = NewFolder(), gecko = NewFolder(), program = Path.Combine(chromium, "browser.exe");
        File.WriteAllText(program, "");
        Directory.CreateDirectory(Path.Combine(chromium, "120.0.6099.71"));
        File.WriteAllText(Path.Combine(chromium, "120.0.6099.71", "chrome_elf.dll"), "");
        File.WriteAllText(Path.Combine(gecko, "xul.dll"), "");
        Assert.Equal("chromium", BrowserEngine.Detect(program));
        Assert.Equal("gecko", BrowserEngine.Inspect(gecko));
        File.WriteAllText(Path.Combine(chromium, "libcef.dll"), "");
        Assert.Null(BrowserEngine.Inspect(chromium));
        Assert.Null(BrowserEngine.Detect(Path.Combine(chromium, "missing", "browser.exe")));
    }

    [Fact]
    public void MachineDwordValuesAreSetReadAndRemoved()
    {
        IDwordRegistry registry = new MachineDwordRegistry();
        registry.Set(TestKey, "Nivel", 5);
        Assert.Equal(5, registry.Read(TestKey, "Nivel"));
        new MachinePolicyRegistry().Set(TestKey, "Texto", "abc");
        Assert.Equal(int.MinValue, registry.Read(TestKey, "Texto"));
        registry.Remove(TestKey, "Nivel");
        Assert.Null(registry.Read(TestKey, "Nivel"));
        registry.Remove(TestKey + @"\Ausente", "Nivel");
    }
}
