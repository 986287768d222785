/*
 * Writes browser URL and extension filter lists and Windows lock-screen and wallpaper policies
 * into the registry, keeping a JSON journal of every value written so it can later be removed or
 * restored. BrowserPolicies validates a WebPolicy, fills numbered value slots under eight fixed
 * policy keys through IPolicyRegistry, and journals each slot it claims. PersonalizationPolicies
 * records each value's prior state before overwriting it through IAppearanceRegistry, whose
 * Windows implementation opens HKLM or each loaded HKEY_USERS profile. Both classes remove or
 * restore a value only when it still holds what they wrote, so later changes made by others stay
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

public sealed class BrowserPolicies {
  /// <summary>
  /// Order matters: even indexes are blocklists and odd ones allowlists; 0–1 are Chrome, 2–3 Edge,
  /// 4–5 Firefox, and 6–7 extension blocklists. Apply picks each list's source and pattern form by
  /// this index.
  /// </summary>
  static readonly string[] Paths = {
    @"SOFTWARE\Policies\Google\Chrome\URLBlocklist", @"SOFTWARE\Policies\Google\Chrome\URLAllowlist",
    @"SOFTWARE\Policies\Microsoft\Edge\URLBlocklist", @"SOFTWARE\Policies\Microsoft\Edge\URLAllowlist",
    @"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Block", @"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Exceptions",
    @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallBlocklist", @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallBlocklist"
  };
  /// <summary>
  /// journal is the path of the JSON file that lists the slots this instance wrote.
  /// </summary>
  readonly IPolicyRegistry registry; readonly string journal;
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  public BrowserPolicies(IPolicyRegistry registry, string journal) { this.registry = registry; this.journal = journal; }
  public List<PolicyEntry> OwnedEntries() { return Load(); }
  public static void Validate(WebPolicy policy) {
    if (policy != null && policy.blockedDomainKeywords != null && (policy.blockedDomainKeywords.Length > 100 || policy.blockedDomainKeywords.Any(word => word == null || !Regex.IsMatch(word, "^[a-z0-9]{3,32}$")))) throw new Exception("Palavra de dominio invalida.");
    if (policy == null || policy.match != "exact" || policy.blockedDomains == null || policy.allowedDomains == null || policy.blockedDomains.Length > 1000 || policy.allowedDomains.Length > 1000) throw new Exception("Politica web invalida ou acima de 1000 dominios por lista.");
    if (policy.onlyDomains != null && policy.onlyDomains.Length > 100) throw new Exception("Modo prova acima de 100 sites.");
    foreach (string domain in policy.blockedDomains.Concat(policy.allowedDomains).Concat(policy.onlyDomains ?? new string[0])) {
      if (domain == null || domain.Length > 253 || !domain.Contains(".") || Regex.IsMatch(domain, @"^\d+(\.\d+){3}$")) throw new Exception("Dominio invalido.");
      string[] labels = domain.Split('.'); if (!labels.All(label => Regex.IsMatch(label, @"^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\z"))) throw new Exception("Dominio invalido.");
    }
    // Extension IDs must be 32 letters from a to p; one fixed ID is rejected even when it is well
    // formed.
    if (policy.blockedExtensions != null && (policy.blockedExtensions.Length > 1000 || policy.blockedExtensions.Any(id => id == null || !Regex.IsMatch(id, "^[a-p]{32}$") || id == "iibfoigdjhpioilpdlldlakgejchhjbd"))) throw new Exception("ID de extensao invalido ou protegido.");
  }
  public static string[] Patterns(string domain, bool firefox) {
    return firefox ? new[] { "*://" + domain + "/*" } : new[] { "." + domain };
  }
  static string[] ExamPatterns(int index, string[] only) {
    if (only == null || only.Length == 0) return new string[0];
    if (index % 2 == 0) return new[] { index >= 4 ? "<all_urls>" : "*" };
    string[] internals = index == 1 ? new[] { "chrome://*", "chrome-search://*", "chrome-untrusted://*" } : index == 3 ? new[] { "edge://*", "chrome-search://*", "chrome-untrusted://*" } : new string[0];
    return internals.Concat(only.SelectMany(domain => index < 4 ? new[] { domain } : new[] { "*://" + domain + "/*", "*://*." + domain + "/*" })).ToArray();
  }
  /// <summary>
  /// A missing journal means nothing is owned. A journal entry with an unknown key path, or a slot
  /// name outside 1–9999, throws rather than being used.
  /// </summary>
  List<PolicyEntry> Load() {
    if (!File.Exists(journal)) return new List<PolicyEntry>();
    var loaded = json.Deserialize<List<PolicyEntry>>(File.ReadAllText(journal));
    if (loaded == null || loaded.Any(e => e == null || !Paths.Contains(e.path) || !Regex.IsMatch(e.name ?? "", "^[1-9]\\d{0,3}$"))) throw new Exception("Registro de propriedade invalido.");
    return loaded;
  }
  /// <summary>
  /// Writes a .tmp sibling first and then swaps it in, so a failed write leaves the previous
  /// journal whole.
  /// </summary>
  void Save(List<PolicyEntry> entries) { string temp = journal + ".tmp"; File.WriteAllText(temp, json.Serialize(entries)); if (File.Exists(journal)) File.Replace(temp, journal, null); else File.Move(temp, journal); }
  /// <summary>
  /// Deletes only slots that still hold the recorded value; slots changed since then stay in the
  /// registry, and the journal is emptied either way.
  /// </summary>
  public void RemoveOwned() { foreach (var e in Load()) { string v; if (registry.Read(e.path).TryGetValue(e.name, out v) && v == e.value) registry.Remove(e.path, e.name); } Save(new List<PolicyEntry>()); }
  public void Apply(WebPolicy policy) {
    Validate(policy); List<PolicyEntry> previous = Load(), owned = new List<PolicyEntry>();
    for (int index = 0; index < Paths.Length; index++) {
      string path = Paths[index], value; var existing = registry.Read(path);
      // Previously owned slots that still hold their value are dropped from the in-memory copy
      // only. This frees their names and values for this run's slot assignment.
      foreach (var prior in previous.Where(e => e.path == path)) if (existing.TryGetValue(prior.name, out value) && value == prior.value) existing.Remove(prior.name);
      // Indexes 0–5 take blocked or allowed domains by parity; indexes 6 and 7 take extension IDs,
      // which are written as they are.
      string[] domains = index < 6 ? (index % 2 == 0 ? policy.blockedDomains : policy.allowedDomains) : policy.blockedExtensions ?? new string[0];
      var desired = domains.Distinct().SelectMany(domain => index < 6 ? Patterns(domain, index >= 4) : new[] { domain });
      if (index < 6) desired = desired.Concat(ExamPatterns(index, policy.onlyDomains));
      foreach (string item in desired.Distinct()) {
        // A value already present is not added again, whether someone else wrote it or this loop
        // claimed it earlier.
        if (existing.Values.Contains(item)) continue;
        // Picks the lowest unused numeric name: with slots "1", "2" and "4" present, i becomes 3.
        // Names stop at 1000, and a list may hold at most 1000 values.
        int i = 1; while (existing.ContainsKey(i.ToString(CultureInfo.InvariantCulture)) && i <= 1000) i++;
        if (i > 1000 || existing.Count >= 1000) throw new Exception("Lista do navegador sem espaco para regras adicionais.");
        string name = i.ToString(CultureInfo.InvariantCulture); existing[name] = item; owned.Add(new PolicyEntry { path = path, name = name, value = item });
      }
    }
    // Before any registry change, the journal lists both old and new slots. If the steps below are
    // interrupted, every slot that may have been written is still recorded for RemoveOwned or the
    // next Apply.
    var changed = new List<PolicyEntry>(previous); changed.AddRange(owned); Save(changed);
    // Old slots are removed only if they still hold the recorded value. The new slots are then
    // written, and the journal is narrowed to them.
    foreach (var e in previous) { string v; if (registry.Read(e.path).TryGetValue(e.name, out v) && v == e.value) registry.Remove(e.path, e.name); }
    foreach (var e in owned) registry.Set(e.path, e.name, e.value); Save(owned);
  }
}
/// <summary>
/// One managed value: original and originalKind capture its state before it was first owned,
/// existed says whether it was present, and desired and kind are what gets written. Kinds store
/// RegistryValueKind as an int.
/// </summary>
public sealed class AppearanceValue {
  public string root, path, name, original; public int originalKind; public bool existed; public string desired; public int kind;
}
public sealed class WindowsAppearanceRegistry : IAppearanceRegistry {
  /// <summary>
  /// Uses the 64-bit view on 64-bit Windows, so paths are not redirected. Any root name other than
  /// "HKLM" opens HKEY_USERS.
  /// </summary>
  RegistryKey Open(string root) {
    return RegistryKey.OpenBaseKey(root == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.Users, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
  }
  public string[] Users() {
    // Keeps only SID-shaped subkeys with the 5-21 or 12-1 prefix. Suffixed hives ending in
    // "_Classes" and SIDs such as "S-1-5-18" are excluded.
    using (var users = Open("HKU")) return users.GetSubKeyNames().Where(sid => Regex.IsMatch(sid, "^S-1-(5-21|12-1)-[0-9-]+$", RegexOptions.IgnoreCase)).ToArray();
  }
  public AppearanceValue Read(string rootName, string path, string name) {
    using (var root = Open(rootName)) {
      // For HKU, the first path segment is the SID. If that hive is not loaded, the read throws
      // IOException instead of reporting the value as absent, so callers can defer that user.
      if (rootName == "HKU") using (var profile = root.OpenSubKey(path.Split('\\')[0])) if (profile == null) throw new IOException("Perfil de usuario descarregado.");
      using (var key = root.OpenSubKey(path)) {
        // A missing key or value gives existed false, a null original and kind String. Values are
        // read without expanding environment names, so stored text compares as written.
        // Value names match ignoring case, as the registry's do.
        string stored = key == null ? null : key.GetValueNames().FirstOrDefault(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
        bool existed = stored != null;
        return new AppearanceValue { root = rootName, path = path, name = name,
          existed = existed, original = existed ? Convert.ToString(key.GetValue(stored, null, RegistryValueOptions.DoNotExpandEnvironmentNames)) : null, originalKind = existed ? (int)key.GetValueKind(stored) : (int)RegistryValueKind.String };
      }
    }
  }
  public void Write(AppearanceValue value, bool restore) {
    using (var root = Open(value.root)) {
      if (value.root == "HKU") using (var profile = root.OpenSubKey(value.path.Split('\\')[0])) if (profile == null) throw new IOException("Perfil de usuario descarregado.");
      using (var key = root.CreateSubKey(value.path)) {
        // Restoring a value that did not exist deletes it and tolerates its absence. Otherwise a
        // DWord is written by parsing the text as an int, and any other kind is written as text.
        if (restore && !value.existed) key.DeleteValue(value.name, false);
        else { var kind = restore ? value.originalKind : value.kind; string text = restore ? value.original : value.desired; key.SetValue(value.name, kind == (int)RegistryValueKind.DWord ? (object)int.Parse(text) : text, (RegistryValueKind)kind); }
      }
    }
  }
}
/// <summary>
/// Locks the lock screen and wallpaper, journaling each value's original state. corrected receives
/// "lock-screen" or "wallpaper" when a value it already owned had been changed and was put back.
/// </summary>
public sealed class PersonalizationPolicies {
  const string LockPath = @"SOFTWARE\Policies\Microsoft\Windows\Personalization";
  const string WallpaperPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
  const string DesktopPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\ActiveDesktop";
  readonly IAppearanceRegistry registry; readonly string journal; readonly Action<string> corrected;
  /// <summary>
  /// Holds the categories already reported during the current Apply call.
  /// </summary>
  readonly HashSet<string> reported = new HashSet<string>();
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  public PersonalizationPolicies(IAppearanceRegistry registry, string journal, Action<string> corrected = null) { this.registry = registry; this.journal = journal; this.corrected = corrected; }
  List<AppearanceValue> Load() { return File.Exists(journal) ? json.Deserialize<List<AppearanceValue>>(File.ReadAllText(journal)) : new List<AppearanceValue>(); }
  void Save(List<AppearanceValue> entries) { string temp = journal + ".tmp"; File.WriteAllText(temp, json.Serialize(entries)); if (File.Exists(journal)) File.Replace(temp, journal, null); else File.Move(temp, journal); }
  /// <summary>
  /// When a value is first claimed, its current state becomes the restore record, and the journal
  /// is saved before the registry is touched. Existing values of any kind other than String or
  /// DWord throw, since Write can rebuild only those two kinds from text.
  /// </summary>
  void Set(List<AppearanceValue> entries, string root, string path, string name, string desired, RegistryValueKind kind) {
    var owned = entries.Find(e => e.root == root && e.path == path && e.name == name); var current = registry.Read(root, path, name);
    bool alreadyOwned = owned != null && owned.desired == desired && owned.kind == (int)kind;
    if (owned == null) {
      if (current.existed && current.originalKind != (int)RegistryValueKind.String && current.originalKind != (int)RegistryValueKind.DWord) throw new Exception("Tipo de politica existente nao suportado.");
      owned = current; owned.desired = desired; owned.kind = (int)kind; entries.Add(owned); Save(entries);
    } else if (owned.desired != desired || owned.kind != (int)kind) { owned.desired = desired; owned.kind = (int)kind; Save(entries); }
    // Writes whenever the live value is absent or differs in text or kind. The callback fires only
    // if the entry was already owned with this same desired value, and at most once per category
    // per Apply.
    if (!current.existed || current.original != owned.desired || current.originalKind != owned.kind) {
      registry.Write(owned, false);
      string message = root == "HKLM" ? "lock-screen" : "wallpaper";
      if (alreadyOwned && reported.Add(message) && corrected != null) corrected(message);
    }
  }
  /// <summary>
  /// Returns "disabled" after Restore. Otherwise it returns "partial" when any user was skipped or
  /// the edition rule applies, and "configured-requires-logon" in all other cases.
  /// </summary>
  public string Apply(bool enabled, string managedBackground = null) {
    reported.Clear();
    if (!enabled) { Restore(); return "disabled"; }
    var entries = Load(); bool deferred = false;
    Set(entries, "HKLM", LockPath, "NoChangingLockScreen", "1", RegistryValueKind.DWord);
    bool hasManagedBackground = !string.IsNullOrWhiteSpace(managedBackground);
    if (hasManagedBackground) {
      // The managed image must be an absolute path to an existing file. Failures in the HKLM steps
      // propagate to the caller instead of being deferred.
      if (!Path.IsPathRooted(managedBackground) || !File.Exists(managedBackground)) throw new IOException("Imagem gerenciada indisponivel.");
      Set(entries, "HKLM", LockPath, "LockScreenImage", managedBackground, RegistryValueKind.String);
    }
    foreach (string sid in registry.Users()) {
      try {
        Set(entries, "HKU", sid + @"\" + DesktopPath, "NoChangingWallPaper", "1", RegistryValueKind.DWord);
        string wallPath = sid + @"\" + WallpaperPath;
        var ownedWall = entries.Find(e => e.root == "HKU" && e.path == wallPath && e.name == "Wallpaper");
        var currentWall = registry.Read("HKU", wallPath, "Wallpaper");
        // Wallpaper choice order: the managed image, then the value already owned, then the
        // current policy value, then the user's own Control Panel\Desktop WallPaper. Without a
        // managed image, this locks the user's present picture in place.
        string wall = hasManagedBackground ? managedBackground : ownedWall != null ? ownedWall.desired : currentWall.existed ? currentWall.original : registry.Read("HKU", sid + @"\Control Panel\Desktop", "WallPaper").original;
        // An empty choice, or a file missing after environment variables are expanded, skips that
        // user and marks the result partial.
        if (string.IsNullOrWhiteSpace(wall) || !File.Exists(Environment.ExpandEnvironmentVariables(wall))) { deferred = true; continue; }
        Set(entries, "HKU", wallPath, "Wallpaper", wall, RegistryValueKind.String);
        if (hasManagedBackground) {
          // With a managed image, style and tile are set to "0" in both the policy and the user
          // settings, and the desktop colour is set to white.
          Set(entries, "HKU", wallPath, "WallpaperStyle", "0", RegistryValueKind.String);
          Set(entries, "HKU", sid + @"\Control Panel\Desktop", "Wallpaper", wall, RegistryValueKind.String);
          Set(entries, "HKU", sid + @"\Control Panel\Desktop", "WallpaperStyle", "0", RegistryValueKind.String);
          Set(entries, "HKU", sid + @"\Control Panel\Desktop", "TileWallpaper", "0", RegistryValueKind.String);
          Set(entries, "HKU", sid + @"\Control Panel\Colors", "Background", "255 255 255", RegistryValueKind.String);
        }
      } catch { deferred = true; }
    }
    // An edition starting with "Core" always gives partial. A managed image also gives partial
    // unless the edition starts with Enterprise, Education or IoTEnterprise.
    string edition = registry.Read("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID").original ?? "";
    if (edition.StartsWith("Core", StringComparison.OrdinalIgnoreCase)) deferred = true;
    if (hasManagedBackground && !edition.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase) && !edition.StartsWith("Education", StringComparison.OrdinalIgnoreCase) && !edition.StartsWith("IoTEnterprise", StringComparison.OrdinalIgnoreCase)) deferred = true;
    return deferred ? "partial" : "configured-requires-logon";
  }
  /// <summary>
  /// Puts back only values that still hold what was written; the others leave the journal unchanged
  /// in the registry. Values whose read or write fails stay in the journal, and the method then
  /// throws so a later call can retry them.
  /// </summary>
  public void Restore() {
    var pending = new List<AppearanceValue>();
    foreach (var value in Load()) {
      try {
        var current = registry.Read(value.root, value.path, value.name);
        if (current.existed && current.original == value.desired && current.originalKind == value.kind) registry.Write(value, true);
      } catch { pending.Add(value); }
    }
    Save(pending);
    if (pending.Count != 0) throw new Exception("Politicas de perfis desconectados ainda pendentes de restauracao.");
  }
}
/// <summary>
/// Registry access for personalization values, each addressed by root name, key path and value
/// name.
/// </summary>
public interface IAppearanceRegistry {
  string[] Users();
  AppearanceValue Read(string root, string path, string name);
  void Write(AppearanceValue value, bool restore);
}
public interface IPolicyRegistry {
  /// <summary>
  /// Returns value names mapped to their text for one key path; BrowserPolicies.Apply edits the
  /// returned dictionary while planning slots.
  /// </summary>
  Dictionary<string, string> Read(string path);
  void Set(string path, string name, string value);
  void Remove(string path, string name);
}
/// <summary>
/// Integer values under the machine hive, each addressed by key path and value name; Read gives
/// null for a missing value.
/// </summary>
public interface IDwordRegistry {
  int? Read(string path, string name);
  void Set(string path, string name, int value);
  void Remove(string path, string name);
}
