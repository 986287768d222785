/*
 * Runs a loop that reads length-prefixed JSON requests from standard input, checks the fields for
 * each request type, and then forwards them over a local named pipe or reads a policy file,
 * writing one length-prefixed JSON reply per request. Each forward opens its own pipe connection,
 * sends a 4-byte length and UTF-8 JSON, and needs a single byte of 1 back. Any exception inside a
 * request, including a failed check, becomes the same error reply and does not stop the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class BrowserHost
{
    public static void Main()
    {
        var input = Console.OpenStandardInput();
        var output = Console.OpenStandardOutput();
        var serializer = new JavaScriptSerializer();
        while (true)
        {
            var lengthBytes = new byte[4];
            // End of input ends the process; the loop has no other normal exit.
            if (!Read(input, lengthBytes)) return;
            // BitConverter uses the machine's byte order, so the prefix is read in native order.
            var length = BitConverter.ToInt32(lengthBytes, 0);
            // A bad prefix exits without a reply. For example, bytes FF FF FF FF give -1, and 5000
            // is over the limit.
            if (length < 0 || length > 4096) return;
            var body = new byte[length];
            if (!Read(input, body)) return;
            string responseText;
            try
            {
                var request = serializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(body));
                if (request.ContainsKey("type") && request["type"] == "current-site")
                {
                    string domain;
                    // An empty domain is allowed here but not for site-block or visit. A
                    // missing-but-null domain throws on Length, which is caught.
                    if (!request.TryGetValue("domain", out domain) || domain.Length > 253 || (domain != "" && !Regex.IsMatch(domain, "^[a-z0-9.-]+$"))) throw new Exception();
                    string processName;
                    if (!request.TryGetValue("process", out processName) || (processName != "chrome.exe" && processName != "msedge.exe")) throw new Exception();
                    using (var pipe = new NamedPipeClientStream(".", "DalbeliaCurrentActivity", PipeDirection.InOut))
                    {
                        // Throws if the service does not accept within 1.5 seconds; the catch
                        // turns that into the error reply.
                        pipe.Connect(1500);
                        var payload = Encoding.UTF8.GetBytes(serializer.Serialize(new { type = "browser", process = processName, domain = domain }));
                        pipe.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                        pipe.Write(payload, 0, payload.Length);
                        pipe.Flush();
                        var response = new byte[1];
                        // The read is bounded with Wait(2000) so a silent service cannot hang the
                        // host. Any reply other than exactly one byte equal to 1 counts as
                        // failure.
                        var readTask = pipe.ReadAsync(response, 0, 1);
                        if (!readTask.Wait(2000) || readTask.Result != 1 || response[0] != 1) throw new Exception();
                    }
                    responseText = "{\"accepted\":true}";
                }
                else if (request.ContainsKey("type") && request["type"] == "hello")
                {
                    string version;
                    if (!request.TryGetValue("version", out version) || !Regex.IsMatch(version ?? "", "^\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}$")) throw new Exception();
                    string processName;
                    if (!request.TryGetValue("process", out processName) || (processName != "chrome.exe" && processName != "msedge.exe")) throw new Exception();
                    using (var pipe = new NamedPipeClientStream(".", "DalbeliaCurrentActivity", PipeDirection.InOut))
                    {
                        pipe.Connect(1500);
                        var payload = Encoding.UTF8.GetBytes(serializer.Serialize(new { type = "extension", process = processName, version = version }));
                        pipe.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                        pipe.Write(payload, 0, payload.Length);
                        pipe.Flush();
                        var response = new byte[1];
                        var readTask = pipe.ReadAsync(response, 0, 1);
                        if (!readTask.Wait(2000) || readTask.Result != 1 || response[0] != 1) throw new Exception();
                    }
                    responseText = "{\"accepted\":true}";
                }
                else if (request.ContainsKey("type") && (request["type"] == "site-block" || request["type"] == "visit"))
                {
                    string domain;
                    if (!request.TryGetValue("domain", out domain) || domain.Length > 253 || !Regex.IsMatch(domain, "^[a-z0-9.-]+$")) throw new Exception();
                    // A visit is always "visit". A site-block keeps "page" or "resource", and
                    // anything else, such as "tab" or a missing kind, becomes "extension".
                    string kind = request["type"] == "visit" ? "visit" : (request.TryGetValue("kind", out kind) && (kind == "page" || kind == "resource") ? kind : "extension");
                    string from;
                    // An invalid or missing source is replaced with an empty string instead of
                    // rejecting the request.
                    if (!request.TryGetValue("from", out from) || from == null || from.Length > 253 || !Regex.IsMatch(from, "^[a-z0-9.-]*$")) from = "";
                    using (var pipe = new NamedPipeClientStream(".", "DalbeliaBrowserEvents", PipeDirection.InOut))
                    {
                        string id;
                        Guid parsedId;
                        // Checked before Connect, so a bad id never reaches the service. The
                        // original id text is forwarded, not the parsed Guid.
                        if (!request.TryGetValue("id", out id) || !Guid.TryParse(id, out parsedId)) throw new Exception();
                        pipe.Connect(1500);
                        // Carries no type field, because this pipe only receives these events.
                        var payload = Encoding.UTF8.GetBytes(serializer.Serialize(new { domain = domain, id = id, kind = kind, from = from }));
                        pipe.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                        pipe.Write(payload, 0, payload.Length);
                        pipe.Flush();
                        var response = new byte[1];
                        var readTask = pipe.ReadAsync(response, 0, 1);
                        if (!readTask.Wait(2000) || readTask.Result != 1 || response[0] != 1) throw new Exception();
                    }
                    responseText = "{\"accepted\":true}";
                }
                else
                {
                    // A request with an unknown type or no type reaches here and is rejected.
                    if (!request.ContainsKey("type") || request["type"] != "policy") throw new Exception();
                    var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalbeliaBrowser", "policy.json");
                    responseText = File.ReadAllText(path);
                    // The size is checked only after the whole file is read. File contents are
                    // returned unparsed.
                    if (Encoding.UTF8.GetByteCount(responseText) > 262144) throw new Exception();
                }
            }
            catch
            {
                // Every failure, even for non-policy requests, reports this same message.
                responseText = "{\"error\":\"policy-unavailable\"}";
            }
            var responseBytes = Encoding.UTF8.GetBytes(responseText);
            // The reply prefix uses the same native byte order as the request.
            output.Write(BitConverter.GetBytes(responseBytes.Length), 0, 4);
            output.Write(responseBytes, 0, responseBytes.Length);
            output.Flush();
        }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. It returns false if the stream
    /// ends before the buffer is full, and any partial bytes are discarded.
    /// </summary>
    private static bool Read(Stream stream, byte[] bytes)
    {
        int offset = 0;
        while (offset < bytes.Length)
        {
            int read = stream.Read(bytes, offset, bytes.Length - offset);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
