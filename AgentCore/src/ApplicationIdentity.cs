/*
 * Reads version-resource names from executables and uses them to decide whether a program matches
 * a blocked name list, to recognise a browser engine from the files beside it, and to check a
 * fixed approved pairing of product and company. ApplicationMetadata carries the three fields
 * between Read, Match and IsApproved. Read and Detect each cache results by path and drop them
 * when the file's write time changes. MachineDwordRegistry reads, sets and removes integer values
 * under the machine hive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

public sealed class ApplicationMetadata {
    public string OriginalFilename;
    public string ProductName;
    public string CompanyName;
}
public sealed class ApplicationIdentity {
    private sealed class Cached {
        public long length;
        public DateTime modified;
        public ApplicationMetadata metadata;
    }
    /// <summary>
    /// Keyed case-insensitively; an entry is reused only while the file's length and UTC write time
    /// are unchanged.
    /// </summary>
    private readonly Dictionary<string, Cached> cache =
        new Dictionary<string, Cached>(StringComparer.OrdinalIgnoreCase);
    public ApplicationMetadata Read(string path) {
        var info = new FileInfo(path);
        Cached cached;
        if (cache.TryGetValue(path, out cached) && cached.length == info.Length &&
            cached.modified == info.LastWriteTimeUtc) return cached.metadata;
        var version = FileVersionInfo.GetVersionInfo(path);
        var metadata = new ApplicationMetadata {
            OriginalFilename = version.OriginalFilename,
            ProductName = version.ProductName,
            CompanyName = version.CompanyName
        };
        // Reaching 1000 paths empties the whole cache rather than trimming it, which bounds
        // memory.
        if (cache.Count >= 1000) cache.Clear();
        cache[path] = new Cached { length = info.Length, modified = info.LastWriteTimeUtc, metadata = metadata };
        return metadata;
    }
    /// <summary>
    /// Compares the file name taken from the version resource's original filename, not the on-disk
    /// name, so a renamed copy still matches. Allowed names win over blocked ones, and the result
    /// is the matched name or null.
    /// </summary>
    public static string Match(ApplicationMetadata metadata, IEnumerable<string> blocked,
        IEnumerable<string> allowed) {
        if (metadata == null) return null;
        var protect = new HashSet<string>(allowed ?? new string[0], StringComparer.OrdinalIgnoreCase);
        var targets = new HashSet<string>(blocked ?? new string[0], StringComparer.OrdinalIgnoreCase);
        string source = Path.GetFileName((metadata.OriginalFilename ?? "").Trim());
        string product = (metadata.ProductName ?? "").Trim();
        string company = (metadata.CompanyName ?? "").Trim();
        if (protect.Contains(source)) return null;
        if (targets.Contains(source)) return source;
        // A program identified by one of the fixed product and company pairs is reported as
        // "opera.exe" when that name is blocked and not allowed, even if its original filename is
        // in neither list.
        bool opera = new[] { "Opera", "Opera GX", "Opera Internet Browser", "Opera GX Internet Browser" }
            .Contains(product, StringComparer.OrdinalIgnoreCase) &&
            new[] { "Opera Software", "Opera Software ASA", "Opera Software AS", "Opera Norway AS" }
            .Contains(company, StringComparer.OrdinalIgnoreCase);
        if (opera && targets.Contains("opera.exe") && !protect.Contains("opera.exe")) return "opera.exe";
        return null;
    }
}
public static class BrowserEngine {
    private sealed class Cached { public DateTime modified; public string engine; }
    /// <summary>
    /// Static and shared, so every read and write takes a lock.
    /// </summary>
    private static readonly Dictionary<string, Cached> cache =
        new Dictionary<string, Cached>(StringComparer.OrdinalIgnoreCase);
    public static string Detect(string executablePath) {
        if (string.IsNullOrEmpty(executablePath)) return null;
        DateTime modified;
        try { modified = File.GetLastWriteTimeUtc(executablePath); }
        catch { return null; }
        lock (cache) {
            Cached cached;
            if (cache.TryGetValue(executablePath, out cached) && cached.modified == modified)
                return cached.engine;
        }
        string engine = null;
        // Any error while inspecting the folder is cached as null, the same as an unrecognised
        // folder.
        try { engine = Inspect(Path.GetDirectoryName(executablePath)); }
        catch { engine = null; }
        lock (cache) {
            if (cache.Count >= 2000) cache.Clear();
            cache[executablePath] = new Cached { modified = modified, engine = engine };
        }
        return engine;
    }
    public static string Inspect(string directory) {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return null;
        // A libcef.dll beside the program makes it count as no engine; it is checked first so it
        // overrides the other markers.
        if (File.Exists(Path.Combine(directory, "libcef.dll"))) return null;
        if (File.Exists(Path.Combine(directory, "xul.dll"))) return "gecko";
        if (HasChromiumCore(directory)) return "chromium";
        foreach (var child in Directory.EnumerateDirectories(directory)) {
            string name = Path.GetFileName(child);
            if (name.Length > 0 && char.IsDigit(name[0]) && HasChromiumCore(child)) return "chromium";
        }
        return null;
    }
    private static bool HasChromiumCore(string directory) {
        return Directory.EnumerateFiles(directory, "*_elf.dll").Any();
    }
    public static bool IsApproved(ApplicationMetadata metadata) {
        if (metadata == null) return false;
        string product = (metadata.ProductName ?? "").Trim();
        string company = (metadata.CompanyName ?? "").Trim();
        if (company == "Google LLC" || company == "Google Inc.") return product == "Google Chrome";
        return company == "Microsoft Corporation" && product.StartsWith("Microsoft Edge", StringComparison.Ordinal);
    }
}
public sealed class MachineDwordRegistry : IDwordRegistry {
    private static Microsoft.Win32.RegistryKey Root() {
        return Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32);
    }
    public int? Read(string path, string name) {
        using (var hive = Root())
        using (var key = hive.OpenSubKey(path)) {
            object value = key == null ? null : key.GetValue(name);
            if (value == null) return null;
            // A stored value that cannot convert becomes int.MinValue, which keeps it distinct
            // from a missing value (null).
            try { return Convert.ToInt32(value); } catch { return int.MinValue; }
        }
    }
    public void Set(string path, string name, int value) {
        using (var hive = Root()) using (var key = hive.CreateSubKey(path)) {
            key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);
        }
    }
    public void Remove(string path, string name) {
        // A missing key or value is ignored.
        using (var hive = Root()) using (var key = hive.OpenSubKey(path, true)) if (key != null) key.DeleteValue(name, false);
    }
}
public sealed class BrowserFeatureEntry {
    public string path;
    public string name;
    public int value;
}
