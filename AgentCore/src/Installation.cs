/*
 * Turns the embedded extension resources into a list of file writes with the manifest last, and
 * reads a JSON enrollment payload appended to the end of a stream. UpdateTransaction then applies
 * such a list in one run: it backs up each target, calls the caller's stop action, replaces files
 * with hash checks, applies metadata and calls the start-and-check action. If any step fails after
 * the stop, it restores the touched files and the metadata. RegistrySnapshot records machine-wide
 * registry values so they can be written back, and MachinePolicyRegistry reads, writes and removes
 * string values under HKLM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Linq;

public static class ManagedExtension
{
    /// <summary>
    /// Builds one UpdateFile per resource with the prefix, aimed at directory plus the rest of the
    /// resource name. The name check allows only one flat segment of letters, digits, underscore or
    /// hyphen and one listed extension. So "DalbeliaManagedExtension.background.js" maps to
    /// directory\background.js, while "a.b.js" is rejected because the segment may not contain a
    /// dot.
    /// </summary>
    public static List<UpdateFile> Files(Assembly assembly, string directory)
    {
        List<UpdateFile> files = new List<UpdateFile>();
        foreach (string name in assembly.GetManifestResourceNames().Where(name => name.StartsWith("DalbeliaManagedExtension.", StringComparison.Ordinal)))
        {
            string relative = name.Substring("DalbeliaManagedExtension.".Length);
            if (!Regex.IsMatch(relative, @"^[a-zA-Z0-9_-]+\.(js|css|html|json|md)$")) throw new IOException("Nome de arquivo de extensao invalido.");
            using (Stream input = assembly.GetManifestResourceStream(name))
            using (MemoryStream output = new MemoryStream())
            {
                // The whole resource is copied into an array because Replace and Execute later
                // compare content by hash.
                input.CopyTo(output);
                files.Add(new UpdateFile(Path.Combine(directory, relative), output.ToArray()));
            }
        }
        UpdateFile manifest = files.SingleOrDefault(file => Path.GetFileName(file.Path) == "manifest.json");
        if (manifest == null || !files.Any(file => Path.GetFileName(file.Path) == "background.js")) throw new IOException("Extensao ausente no pacote.");
        Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(manifest.Bytes));
        // The manifest must have a version of the form digits.digits.digits, a manifest_version
        // equal to 3 and a "key" entry.
        if (!data.ContainsKey("version") || !Regex.IsMatch(Convert.ToString(data["version"]), @"^\d+\.\d+\.\d+$") || Convert.ToInt32(data["manifest_version"]) != 3 || !data.ContainsKey("key")) throw new IOException("Manifesto de extensao invalido.");
        // Execute writes files in list order, so moving the manifest to the end means it is
        // replaced only after every other file.
        return files.Where(file => file != manifest).Concat(new[] { manifest }).ToList();
    }

    /// <summary>
    /// Returns null instead of throwing when the manifest is missing, unreadable or not JSON, lacks
    /// "version", or has a version such as "1.2" that is not three dotted numbers.
    /// </summary>
    public static string VersionAt(string directory)
    {
        try
        {
            Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(directory, "manifest.json")));
            string version = Convert.ToString(data["version"]);
            return Regex.IsMatch(version, @"^\d+\.\d+\.\d+$") ? version : null;
        }
        catch { return null; }
    }
}

public static class Provisioning
{
    /// <summary>
    /// The trailer is laid out as payload, then a 4-byte length in machine byte order, then the
    /// marker, with the marker at the very end. For a 1000-byte stream and a length of 200, the
    /// marker is read at 984, the length at 980 and the payload from 780 to 979. A missing marker
    /// returns null, while a marker with bad data throws.
    /// </summary>
    public static Dictionary<string, string> Read(Stream stream, string expectedServer, DateTimeOffset now)
    {
        byte[] marker = Encoding.ASCII.GetBytes("DALBELIA-LINK-V1");
        // The stream must be seekable and hold at least 20 bytes so that both the marker and the
        // length field fit.
        if (!stream.CanSeek || stream.Length < marker.Length + 4) return null;
        byte[] actual = new byte[marker.Length];
        stream.Position = stream.Length - marker.Length; ReadExact(stream, actual);
        if (!actual.SequenceEqual(marker)) return null;
        byte[] length = new byte[4]; stream.Position = stream.Length - marker.Length - 4; ReadExact(stream, length);
        int payloadLength = BitConverter.ToInt32(length, 0);
        // The length must be between 1 and 8192, and at least two bytes must lie in front of the
        // payload.
        if (payloadLength < 1 || payloadLength > 8192 || stream.Length - marker.Length - 4 - payloadLength < 2)
            throw new IOException("Link de instalacao invalido. Gere outro no painel.");
        stream.Position = stream.Length - marker.Length - 4 - payloadLength;
        byte[] bytes = new byte[payloadLength]; ReadExact(stream, bytes);
        Dictionary<string, string> value = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(bytes));
        string server;
        string code;
        string expires;
        Uri endpoint;
        DateTimeOffset when;
        // The server must be an absolute https URI with only the root path and no query, fragment
        // or user info. It must also equal expectedServer, ignoring case and trailing slashes. The
        // code must be 64 lowercase hex characters, and expires must parse as a date.
        if (value == null || !value.TryGetValue("server", out server) || !value.TryGetValue("enrollmentCode", out code) ||
            !value.TryGetValue("expires", out expires) || !Uri.TryCreate(server, UriKind.Absolute, out endpoint) ||
            endpoint.Scheme != "https" || endpoint.AbsolutePath != "/" || !string.IsNullOrEmpty(endpoint.Query) ||
            !string.IsNullOrEmpty(endpoint.Fragment) || !string.IsNullOrEmpty(endpoint.UserInfo) ||
            !string.Equals(server.TrimEnd('/'), expectedServer.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(code, "^[a-f0-9]{64}$") || !DateTimeOffset.TryParse(expires, out when))
            throw new IOException("Pacote de instalacao invalido. Baixe novamente pelo painel.");
        return value;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. A zero return before the buffer
    /// is full means the stream ended early.
    /// </summary>
    private static void ReadExact(Stream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int count = stream.Read(buffer, read, buffer.Length - read);
            if (count == 0) throw new EndOfStreamException();
            read += count;
        }
    }
}

/// <summary>
/// Holds a target path and its full new content. Execute rejects null or empty Bytes.
/// </summary>
public sealed class UpdateFile
{
    public string Path;
    public byte[] Bytes;
    public UpdateFile(string path, byte[] bytes) { Path = path; Bytes = bytes; }
}

public sealed class UpdateTransaction
{
    /// <summary>
    /// Each root is stored as a full path ending in one separator, so the root C:\App matches
    /// C:\App\x but not C:\AppData.
    /// </summary>
    private readonly string[] roots;
    private readonly string backupRoot;

    /// <summary>
    /// The constructor throws unless backupRoot itself lies under one of the roots.
    /// </summary>
    public UpdateTransaction(string backupRoot, params string[] roots)
    {
        this.backupRoot = Path.GetFullPath(backupRoot);
        this.roots = roots.Select(root => Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar).ToArray();
        CheckPath(this.backupRoot);
    }

    /// <summary>
    /// Accepts a path only if it lies under a root and no existing directory on the way up, nor the
    /// file itself, is a reparse point. For the root C:\P\ and the path C:\P\a\b.js, the loop
    /// checks C:\P\a and C:\P, then stops at C:\ because that is outside the roots.
    /// </summary>
    private void CheckPath(string path)
    {
        string full = Path.GetFullPath(path);
        if (!roots.Any(root => full.StartsWith(root, StringComparison.OrdinalIgnoreCase))) throw new IOException("Destino de atualizacao fora das pastas permitidas.");
        string current = Path.GetDirectoryName(full);
        while (current != null && roots.Any(root => (current + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase)))
        {
            if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Pasta de atualizacao redirecionada.");
            current = Path.GetDirectoryName(current);
        }
        if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("Arquivo de atualizacao redirecionado.");
    }

    /// <summary>
    /// Compares the SHA-256 digests of the two arrays.
    /// </summary>
    private static bool Equal(byte[] left, byte[] right)
    {
        using (SHA256 hash = SHA256.Create()) return hash.ComputeHash(left).SequenceEqual(hash.ComputeHash(right));
    }

    /// <summary>
    /// Copy is this file's backup in backupRoot. Existed tells rollback whether to restore the old
    /// file or delete a newly created one.
    /// </summary>
    private sealed class Backup
    {
        public string Path, Copy;
        public bool Existed;
    }

    /// <summary>
    /// Writes to a sibling temp file with a random suffix, checks the bytes read back, and then
    /// swaps the temp into place. The committed action runs right after the swap, before the final
    /// check, so a file that fails that check is still recorded for rollback. The finally block
    /// removes a leftover temp file.
    /// </summary>
    private static void Replace(string path, byte[] bytes, Action committed = null)
    {
        string temp = path + ".update-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, bytes);
            if (!Equal(File.ReadAllBytes(temp), bytes)) throw new IOException("Falha na verificacao do arquivo preparado.");
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            committed?.Invoke();
            if (!Equal(File.ReadAllBytes(path), bytes)) throw new IOException("Falha na verificacao do arquivo instalado.");
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Validates every path and every content array, and rejects duplicate full paths ignoring
    /// case, before anything is written.
    /// </summary>
    public void Execute(IList<UpdateFile> files, Action stop, Action startAndCheck, Action applyMetadata, Action restoreMetadata)
    {
        if (files.Count == 0) throw new IOException("Pacote vazio.");
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (UpdateFile file in files)
        {
            CheckPath(file.Path);
            if (file.Bytes == null || file.Bytes.Length == 0 || !names.Add(Path.GetFullPath(file.Path))) throw new IOException("Pacote invalido.");
        }

        Directory.CreateDirectory(backupRoot);
        List<Backup> backups = new List<Backup>();
        HashSet<string> touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // keepBackups stays true on success and on a clean rollback, and in both cases the finally
        // block deletes the backups. It turns false only when recovery itself failed, which leaves
        // the backups on disk.
        bool stopped = false, changedMeta = false, keepBackups = true;
        try
        {
            foreach (UpdateFile file in files)
            {
                // Backups are numbered by list position (0.bak, 1.bak and so on). Because the copy
                // does not overwrite, an existing .bak file aborts the run before stop is called.
                Backup item = new Backup { Path = file.Path, Existed = File.Exists(file.Path), Copy = Path.Combine(backupRoot, backups.Count + ".bak") };
                if (item.Existed) { File.Copy(file.Path, item.Copy, false); if (!Equal(File.ReadAllBytes(file.Path), File.ReadAllBytes(item.Copy))) throw new IOException("Backup nao verificado."); }
                backups.Add(item);
            }

            // stopped is set only after stop returns, so a stop that throws leads to the
            // "cancelled before replacement" message with no restore.
            stop(); stopped = true;
            foreach (UpdateFile file in files) Replace(file.Path, file.Bytes, () => touched.Add(file.Path));
            // changedMeta is set before applyMetadata runs, so metadata that was partly applied
            // before a throw is still restored.
            changedMeta = true; applyMetadata(); startAndCheck();
        }
        catch (Exception ex)
        {
            List<Exception> failures = new List<Exception>();
            if (stopped)
            {
                bool stable = true;
                // Stop is called again so files are restored while stopped. If that stop fails,
                // nothing is restored and the error is recorded.
                try { stop(); } catch (Exception stopEx) { stable = false; failures.Add(stopEx); }
                if (stable)
                {
                    // Only files whose swap happened are restored, in reverse order. Targets that
                    // did not exist before are deleted.
                    foreach (Backup backup in backups.AsEnumerable().Reverse().Where(item => touched.Contains(item.Path)))
                        try { if (backup.Existed) Replace(backup.Path, File.ReadAllBytes(backup.Copy)); else if (File.Exists(backup.Path)) File.Delete(backup.Path); }
                        catch (Exception restoreEx) { failures.Add(restoreEx); }
                    if (changedMeta) try { restoreMetadata(); } catch (Exception restoreEx) { failures.Add(restoreEx); }
                    try { startAndCheck(); } catch (Exception checkEx) { failures.Add(checkEx); }
                }
            }
            // Any recovery error is thrown together with the original error in an
            // AggregateException, and the backups are kept.
            if (failures.Count != 0)
            {
                keepBackups = false;
                throw new IOException("Atualizacao falhou e a recuperacao exige suporte. Backup preservado em " + backupRoot, new AggregateException(new[] { ex }.Concat(failures)));
            }
            // The message depends on whether files were touched: a rollback after the stop, or a
            // cancel before any replacement.
            throw new IOException(stopped ? "Atualizacao cancelada; arquivos e estado anteriores restaurados. " + ex.Message : "Atualizacao cancelada antes da substituicao. " + ex.Message, ex);
        }
        finally
        {
            if (keepBackups)
            {
                // Cleanup errors are swallowed so they do not hide the result. The backup folder
                // is removed only when it is empty.
                foreach (Backup backup in backups) try { if (File.Exists(backup.Copy)) File.Delete(backup.Copy); } catch { }
                try { if (Directory.Exists(backupRoot) && Directory.GetFileSystemEntries(backupRoot).Length == 0) Directory.Delete(backupRoot); } catch { }
            }
        }
    }
}

/// <summary>
/// Capture can be called several times and entries build up. Restore replays them in capture order,
/// writing back values that existed and deleting those that did not.
/// </summary>
public sealed class RegistrySnapshot
{
    public void Capture(string path, params string[] names)
    {
        // On 64-bit Windows the 64-bit view is opened, so a 32-bit process reaches the same keys
        // as a 64-bit one.
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
        using (RegistryKey key = hive.OpenSubKey(path))
            foreach (string name in names)
            {
                bool exists = key != null && Array.Exists(key.GetValueNames(), candidate => candidate == name);
                // Values are read without expanding environment names, so Restore writes back the
                // raw text with its original kind.
                entries.Add(new Entry { Path = path, Name = name, Exists = exists, Value = exists ? key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) : null, Kind = exists ? key.GetValueKind(name) : RegistryValueKind.String });
            }
    }

    /// <summary>
    /// CreateSubKey recreates a key that was removed since the capture. A missing key or value
    /// needs no deletion, and DeleteValue with false does not throw when the value is already gone.
    /// </summary>
    public void Restore()
    {
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            foreach (Entry entry in entries)
                if (entry.Exists) using (RegistryKey key = hive.CreateSubKey(entry.Path)) key.SetValue(entry.Name, entry.Value, entry.Kind);
                else using (RegistryKey key = hive.OpenSubKey(entry.Path, true)) if (key != null) key.DeleteValue(entry.Name, false);
    }

    private readonly List<Entry> entries = new List<Entry>();

    private sealed class Entry
    {
        public string Path, Name;
        public bool Exists;
        public object Value;
        public RegistryValueKind Kind;
    }
}

public sealed class WebPolicy
{
    public string match;
    public string[] blockedDomains, allowedDomains, blockedExtensions, blockedDomainKeywords, onlyDomains;
}

public sealed class PolicyEntry
{
    public string path, name;
    public string value;
}

/// <summary>
/// Read returns an empty dictionary when the key is missing and turns each value into
/// invariant-culture text, so a DWORD 1 becomes "1". Set creates the key if needed and writes a
/// string value. Remove ignores a missing key or value.
/// </summary>
public sealed class MachinePolicyRegistry : IPolicyRegistry
{
    public Dictionary<string, string> Read(string path)
    {
        Dictionary<string, string> values = new Dictionary<string, string>();
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
        using (RegistryKey key = hive.OpenSubKey(path))
            if (key != null) foreach (string name in key.GetValueNames()) values[name] = Convert.ToString(key.GetValue(name), System.Globalization.CultureInfo.InvariantCulture);
        return values;
    }

    public void Set(string path, string name, string value)
    {
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
        using (RegistryKey key = hive.CreateSubKey(path)) key.SetValue(name, value, RegistryValueKind.String);
    }

    public void Remove(string path, string name)
    {
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
        using (RegistryKey key = hive.OpenSubKey(path, true)) if (key != null) key.DeleteValue(name, false);
    }
}
