/*
 * Locks the lock screen and, for each loaded user profile, the desktop wallpaper by writing policy
 * and desktop values, optionally pointing both at a managed image. Each value it touches is
 * journaled with its prior data, kind and existence, so Restore can put back what was there. Set
 * is the single write path: it journals before changing the registry, and it reports once per area
 * per Apply call when it must rewrite a value it already owned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// One journaled value. The original, originalKind and existed fields describe the registry before
/// the first write; desired and kind describe what this program writes. Both kinds hold a
/// RegistryValueKind as an int.
/// </summary>
public sealed class AppearanceValue {
    public string root;
    public string path;
    public string name;
    public string original;
    public int originalKind;
    public bool existed;
    public string desired;
    public int kind;
}
public sealed class WindowsAppearanceRegistry : IAppearanceRegistry {
    /// <summary>
    /// "HKLM" selects the machine hive, and any other root selects the users hive.
    /// </summary>
    private RegistryKey Open(string root) {
        return RegistryKey.OpenBaseKey(root == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.Users,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
    }
    public string[] Users() {
        // Keeps only subkeys shaped like SIDs that start with S-1-5-21 or S-1-12-1, which leaves
        // out "_Classes" subkeys and built-in accounts.
        using (var hive = Open("HKU")) return hive.GetSubKeyNames()
            .Where(sid => System.Text.RegularExpressions.Regex.IsMatch(sid, @"^S-1-(5-21|12-1)-[0-9-]+$")).ToArray();
    }
    public AppearanceValue Read(string rootName, string path, string name) {
        using (var hive = Open(rootName)) {
            // For a users-hive path the first segment is the SID. If that subkey is missing, the
            // profile is not loaded, and the read fails rather than reporting the value as absent.
            using (var owner = rootName == "HKU" ? hive.OpenSubKey(path.Split('\\')[0]) : null)
            using (var key = hive.OpenSubKey(path)) {
                if (rootName == "HKU" && owner == null) throw new IOException("Perfil de usuario descarregado.");
                // Value names match ignoring case, as the registry's do.
                string stored = key == null ? null : key.GetValueNames().FirstOrDefault(candidate =>
                    string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
                bool existed = stored != null;
                return new AppearanceValue { root = rootName, path = path, name = name, existed = existed,
                    original = existed ? Convert.ToString(key.GetValue(stored, null, RegistryValueOptions.DoNotExpandEnvironmentNames)) : null,
                    originalKind = existed ? (int)key.GetValueKind(stored) : (int)RegistryValueKind.String };
            }
        }
    }
    /// <summary>
    /// With restore set, a value that did not exist before is deleted. Otherwise the original or
    /// desired text is written with its kind, and DWORD text is parsed to an int ("1" becomes 1).
    /// </summary>
    public void Write(AppearanceValue value, bool restore) {
        using (var hive = Open(value.root))
        using (var owner = value.root == "HKU" ? hive.OpenSubKey(value.path.Split('\\')[0]) : null) {
            if (value.root == "HKU" && owner == null) throw new IOException("Perfil de usuario descarregado.");
            using (var key = hive.CreateSubKey(value.path)) {
                if (restore && !value.existed) key.DeleteValue(value.name, false);
                else {
                    var kind = (RegistryValueKind)(restore ? value.originalKind : value.kind);
                    string text = restore ? value.original : value.desired;
                    key.SetValue(value.name, kind == RegistryValueKind.DWord ? (object)int.Parse(text) : text, kind);
                }
            }
        }
    }
}
public sealed class PersonalizationPolicies {
    private const string LockPath = @"SOFTWARE\Policies\Microsoft\Windows\Personalization";
    private const string WallpaperPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string DesktopPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\ActiveDesktop";
    private readonly IAppearanceRegistry registry;
    private readonly string journal;
    private readonly Action<string> corrected;
    private readonly HashSet<string> reported = new HashSet<string>();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    public PersonalizationPolicies(IAppearanceRegistry registry, string journal, Action<string> corrected = null) {
        this.registry = registry; this.journal = journal; this.corrected = corrected;
    }
    private List<AppearanceValue> Load() {
        return File.Exists(journal) ? json.Deserialize<List<AppearanceValue>>(File.ReadAllText(journal)) : new List<AppearanceValue>();
    }
    private void Save(List<AppearanceValue> entries) {
        string next = journal + ".tmp";
        File.WriteAllText(next, json.Serialize(entries));
        if (File.Exists(journal)) File.Replace(next, journal, null); else File.Move(next, journal);
    }
    private void Set(List<AppearanceValue> entries, string root, string path, string name, string desired, RegistryValueKind kind) {
        var owned = entries.Find(e => e.root == root && e.path == path && e.name == name);
        var current = registry.Read(root, path, name);
        // A correction means this program already owned the value with the same wanted data, so
        // any difference found below was made elsewhere.
        bool correction = owned != null && owned.desired == desired && owned.kind == (int)kind;
        if (owned == null) {
            // Only string and DWORD originals can be taken over; any other existing kind stops the
            // call before anything is journaled or written.
            if (current.existed && current.originalKind != (int)RegistryValueKind.String &&
                current.originalKind != (int)RegistryValueKind.DWord)
                throw new Exception("Tipo de politica existente nao suportado.");
            // The value read now becomes the journal entry, so its original fields capture the
            // prior state, and it is saved before the registry write below.
            owned = current;
            owned.desired = desired; owned.kind = (int)kind;
            entries.Add(owned); Save(entries);
        } else if (owned.desired != desired || owned.kind != (int)kind) {
            owned.desired = desired; owned.kind = (int)kind; Save(entries);
        }
        // Writes only when the registry differs; a DWORD 1 reads back as "1" with kind DWord and
        // needs no write.
        if (!current.existed || current.original != owned.desired || current.originalKind != owned.kind) {
            registry.Write(owned, false);
            string area = root == "HKLM" ? "lock-screen" : "wallpaper";
            if (correction && reported.Add(area) && corrected != null) corrected(area);
        }
    }
    public string Apply(bool enabled, string managedBackground = null) {
        // Emptied on each call, so each area is reported at most once per Apply.
        reported.Clear();
        if (!enabled) { Restore(); return "disabled"; }
        var entries = Load(); bool partial = false;
        Set(entries, "HKLM", LockPath, "NoChangingLockScreen", "1", RegistryValueKind.DWord);
        bool backgroundManaged = !string.IsNullOrWhiteSpace(managedBackground);
        if (backgroundManaged) {
            if (!Path.IsPathRooted(managedBackground) || !File.Exists(managedBackground))
                throw new IOException("Imagem gerenciada indisponivel.");
            Set(entries, "HKLM", LockPath, "LockScreenImage", managedBackground, RegistryValueKind.String);
        }
        // A failure for one profile, such as an unloaded hive, marks the result partial and moves
        // on to the next profile.
        foreach (var sid in registry.Users()) {
            try {
                Set(entries, "HKU", sid + @"\" + DesktopPath, "NoChangingWallPaper", "1", RegistryValueKind.DWord);
                string system = sid + @"\" + WallpaperPath;
                var ownedWallpaper = entries.Find(e => e.root == "HKU" && e.path == system && e.name == "Wallpaper");
                var currentWallpaper = registry.Read("HKU", system, "Wallpaper");
                // Uses the managed image, else what this program already set, else the existing
                // policy value, else the user's own wallpaper, so without a managed image the
                // current picture is locked in place.
                string wallpaper = backgroundManaged ? managedBackground
                    : ownedWallpaper != null ? ownedWallpaper.desired
                    : currentWallpaper.existed ? currentWallpaper.original
                    : registry.Read("HKU", sid + @"\Control Panel\Desktop", "WallPaper").original;
                // An empty or missing file leaves that wallpaper unset and the result partial,
                // while the NoChangingWallPaper value set above stays.
                if (string.IsNullOrWhiteSpace(wallpaper) || !File.Exists(Environment.ExpandEnvironmentVariables(wallpaper))) { partial = true; continue; }
                Set(entries, "HKU", system, "Wallpaper", wallpaper, RegistryValueKind.String);
                if (backgroundManaged) {
                    Set(entries, "HKU", system, "WallpaperStyle", "0", RegistryValueKind.String);
                    Set(entries, "HKU", sid + @"\Control Panel\Desktop", "Wallpaper", wallpaper, RegistryValueKind.String);
                    Set(entries, "HKU", sid + @"\Control Panel\Desktop", "WallpaperStyle", "0", RegistryValueKind.String);
                    Set(entries, "HKU", sid + @"\Control Panel\Desktop", "TileWallpaper", "0", RegistryValueKind.String);
                    Set(entries, "HKU", sid + @"\Control Panel\Colors", "Background", "255 255 255", RegistryValueKind.String);
                }
            } catch { partial = true; }
        }
        // Editions starting with "Core" always give partial, and a managed image gives partial on
        // any edition outside the three listed prefixes.
        string edition = registry.Read("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID").original ?? "";
        if (edition.StartsWith("Core", StringComparison.OrdinalIgnoreCase)) partial = true;
        if (backgroundManaged && !edition.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase) &&
            !edition.StartsWith("Education", StringComparison.OrdinalIgnoreCase) &&
            !edition.StartsWith("IoTEnterprise", StringComparison.OrdinalIgnoreCase))
            partial = true;
        return partial ? "partial" : "configured-requires-logon";
    }
    public void Restore() {
        // Entries whose read or write throws stay journaled for a later attempt; restored entries,
        // and entries changed elsewhere, are dropped.
        var pending = new List<AppearanceValue>();
        foreach (var entry in Load()) {
            try {
                var current = registry.Read(entry.root, entry.path, entry.name);
                if (current.existed && current.original == entry.desired &&
                    current.originalKind == entry.kind) registry.Write(entry, true);
            } catch { pending.Add(entry); }
        }
        Save(pending);
        // Throws only after saving, so pending entries survive the error.
        if (pending.Count != 0) throw new Exception("Politicas de perfis desconectados ainda pendentes de restauracao.");
    }
}
