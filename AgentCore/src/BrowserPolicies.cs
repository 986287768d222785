/*
 * Writes browser URL block and allow lists and extension block lists as numbered values under
 * eight policy registry keys, and keeps a JSON journal of each value it wrote so it can later
 * remove only those. Apply validates a WebPolicy, computes the wanted patterns for each key, picks
 * free numeric value names, and journals before and after touching the registry. RemoveOwned
 * deletes journaled values that still hold what was written. Both read the journal through Load,
 * which rejects entries outside the eight keys or with malformed names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

public sealed class BrowserPolicies {
    /// <summary>
    /// Order matters because Apply works by index: among the first six, even entries are block
    /// lists and odd entries allow lists, indices 4 and 5 take the URL-pattern form, and 6 and 7
    /// take extension IDs.
    /// </summary>
    private static readonly string[] Paths = new[] {
        @"SOFTWARE\Policies\Google\Chrome\URLBlocklist", @"SOFTWARE\Policies\Google\Chrome\URLAllowlist",
        @"SOFTWARE\Policies\Microsoft\Edge\URLBlocklist", @"SOFTWARE\Policies\Microsoft\Edge\URLAllowlist",
        @"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Block", @"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Exceptions",
        @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallBlocklist", @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallBlocklist"
    };
    private readonly IPolicyRegistry registry;
    private readonly string journal;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    public BrowserPolicies(IPolicyRegistry registry, string journal) { this.registry = registry; this.journal = journal; }
    public List<PolicyEntry> OwnedEntries() { return Load(); }
    /// <summary>
    /// Throws on the first violation. The keyword list is optional, both domain lists are required,
    /// and match must be "exact". Every domain, exam-mode ones included, must be lowercase labels
    /// with at least one dot, and must not be four dotted numbers.
    /// </summary>
    public static void Validate(WebPolicy policy) {
        if (policy != null && policy.blockedDomainKeywords != null &&
            (policy.blockedDomainKeywords.Length > 100 || policy.blockedDomainKeywords.Any(word =>
                word == null || !Regex.IsMatch(word, "^[a-z0-9]{3,32}$"))))
            throw new Exception("Palavra de dominio invalida.");
        if (policy == null || policy.match != "exact" || policy.blockedDomains == null ||
            policy.allowedDomains == null || policy.blockedDomains.Length > 1000 ||
            policy.allowedDomains.Length > 1000) throw new Exception("Politica web invalida ou acima de 1000 dominios por lista.");
        if (policy.onlyDomains != null && policy.onlyDomains.Length > 100)
            throw new Exception("Modo prova acima de 100 sites.");
        foreach (string domain in policy.blockedDomains.Concat(policy.allowedDomains).Concat(policy.onlyDomains ?? new string[0])) {
            if (domain == null || domain.Length > 253 || !domain.Contains(".") ||
                Regex.IsMatch(domain, @"^\d+(\.\d+){3}$") || !domain.Split('.').All(label =>
                    Regex.IsMatch(label, @"^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\z")))
                throw new Exception("Dominio invalido.");
        }
        // A null extension list passes; each ID must be exactly 32 letters from a to p, and one
        // fixed ID is always refused.
        if (policy.blockedExtensions != null && (policy.blockedExtensions.Length > 1000 ||
            policy.blockedExtensions.Any(id =>
                id == null || !Regex.IsMatch(id, "^[a-p]{32}$") ||
                id == "iibfoigdjhpioilpdlldlakgejchhjbd")))
            throw new Exception("ID de extensao invalido ou protegido.");
    }
    public static string[] Patterns(string domain, bool firefox) {
        return firefox ? new[] { "*://" + domain + "/*" } : new[] { "." + domain };
    }
    private static string[] ExamPatterns(int index, string[] only) {
        if (only == null || only.Length == 0) return new string[0];
        if (index % 2 == 0) return new[] { index >= 4 ? "<all_urls>" : "*" };
        var schemes = index == 1 ? new[] { "chrome://*", "chrome-search://*", "chrome-untrusted://*" } :
                      index == 3 ? new[] { "edge://*", "chrome-search://*", "chrome-untrusted://*" } :
                      new string[0];
        return schemes.Concat(only.SelectMany(domain => index < 4
            ? new[] { domain }
            : new[] { "*://" + domain + "/*", "*://*." + domain + "/*" })).ToArray();
    }
    private List<PolicyEntry> Load() {
        if (!File.Exists(journal)) return new List<PolicyEntry>();
        var entries = json.Deserialize<List<PolicyEntry>>(File.ReadAllText(journal));
        // Names must be 1 to 9999 with no leading zero, which covers every slot Apply hands out.
        if (entries == null || entries.Any(e => e == null || !Paths.Contains(e.path) ||
            !Regex.IsMatch(e.name ?? "", @"^[1-9]\d{0,3}$")))
            throw new Exception("Registro de propriedade invalido.");
        return entries;
    }
    private void Save(List<PolicyEntry> entries) {
        // The new journal is written to a temporary file that then replaces the old one, so the
        // old journal stays intact if the write fails partway.
        string next = journal + ".tmp";
        File.WriteAllText(next, json.Serialize(entries));
        if (File.Exists(journal)) File.Replace(next, journal, null); else File.Move(next, journal);
    }
    public void RemoveOwned() {
        foreach (var entry in Load()) {
            string value;
            // Only values still equal to what was journaled are deleted, so values changed by
            // someone else stay; the journal is then emptied.
            if (registry.Read(entry.path).TryGetValue(entry.name, out value) && value == entry.value)
                registry.Remove(entry.path, entry.name);
        }
        Save(new List<PolicyEntry>());
    }
    public void Apply(WebPolicy policy) {
        Validate(policy);
        var journalEntries = Load();
        var added = new List<PolicyEntry>();
        for (int index = 0; index < Paths.Length; index++) {
            string path = Paths[index];
            var values = registry.Read(path);
            // Drops this program's old values from the in-memory copy, so they neither count as
            // duplicates of new patterns nor occupy slots.
            foreach (var old in journalEntries.Where(e => e.path == path)) {
                string value;
                if (values.TryGetValue(old.name, out value) && value == old.value) values.Remove(old.name);
            }
            string[] domains = index < 6 ? (index % 2 == 0 ? policy.blockedDomains : policy.allowedDomains)
                                         : (policy.blockedExtensions ?? new string[0]);
            var desired = domains.Distinct().SelectMany(domain => index < 6
                ? Patterns(domain, index >= 4) : new[] { domain });
            if (index < 6) desired = desired.Concat(ExamPatterns(index, policy.onlyDomains));
            foreach (string pattern in desired.Distinct()) {
                // A pattern already present from another source is skipped and not journaled, so
                // removal never touches it.
                if (values.Values.Contains(pattern)) continue;
                // Takes the lowest free number: with "1", "2" and "4" present it picks 3. The loop
                // stops at 1001, and the next check refuses a full list.
                int slot = 1;
                while (values.ContainsKey(slot.ToString(CultureInfo.InvariantCulture)) && slot <= 1000) slot++;
                if (slot > 1000 || values.Count >= 1000) throw new Exception("Lista do navegador sem espaco para regras adicionais.");
                string name = slot.ToString(CultureInfo.InvariantCulture);
                values[name] = pattern;
                added.Add(new PolicyEntry { path = path, name = name, value = pattern });
            }
        }
        // The journal first holds old and new entries together, so an interruption during the
        // registry edits below still leaves on record every value this program may have written.
        var updatedJournal = new List<PolicyEntry>(journalEntries); updatedJournal.AddRange(added);
        Save(updatedJournal);
        foreach (var old in journalEntries) {
            string value; var values = registry.Read(old.path);
            if (values.TryGetValue(old.name, out value) && value == old.value) registry.Remove(old.path, old.name);
        }
        foreach (var entry in added) registry.Set(entry.path, entry.name, entry.value);
        // Once old values are removed and new ones set, only the new entries remain owned.
        Save(added);
    }
}
