using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HostTests
{
    const string Error = "{\"error\":\"policy-unavailable\"}", Accepted = "{\"accepted\":true}";

    static Process Start()
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrowserHost.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        return Process.Start(info);
    }

    static string Send(Process host, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        host.StandardInput.BaseStream.Write(BitConverter.GetBytes(body.Length), 0, 4);
        host.StandardInput.BaseStream.Write(body, 0, body.Length);
        host.StandardInput.BaseStream.Flush();
        return Receive(host.StandardOutput.BaseStream);
    }

    /// <summary>Reads one message framed as the host frames it: a 4-byte length, then UTF-8 JSON.</summary>
    static string Receive(Stream stream)
    {
        var length = new byte[4];
        Assert.Equal(4, stream.Read(length, 0, 4));
        var body = new byte[BitConverter.ToInt32(length, 0)];
        for (int read = 0; read < body.Length;) read += stream.Read(body, read, body.Length - read);
        return Encoding.UTF8.GetString(body);
    }

    /// <summary>Serves one connection on the pipe, answers the given byte and returns the message received.</summary>
    static Task<string> Serve(string name, byte answer)
    {
        return Task.Factory.StartNew(() =>
        {
            using (var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
            {
                pipe.WaitForConnection();
                string message = Receive(pipe);
                if (answer != 0) pipe.WriteByte(answer); else pipe.ReadByte();
                return message;
            }
        }, TaskCreationOptions.LongRunning);
    }

    /// <summary>Sends a request that the service accepts and returns what the service received on the pipe.</summary>
    static async Task<string> Forward(Process host, string pipe, string request)
    {
        var received = Serve(pipe, 1);
        Assert.Equal(Accepted, Send(host, request));
        return await received;
    }

    [Fact]
    public void PolicyReturnsTheFileAsItIsAndAMissingFileGivesTheError()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalbeliaBrowser"), file = Path.Combine(folder, "policy.json");
        string saved = File.Exists(file) ? File.ReadAllText(file) : null;
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, "{\"blockedDomains\": [\"bad.example.com\"]}");
        using (var host = Start())
            try
            {
                Assert.Equal("{\"blockedDomains\": [\"bad.example.com\"]}", Send(host, "{\"type\":\"policy\"}"));
                File.Delete(file);
                Assert.Equal(Error, Send(host, "{\"type\":\"policy\"}"));
            }
            finally { host.StandardInput.Close(); host.WaitForExit(); if (saved != null) File.WriteAllText(file, saved); else Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task ActivityAndEventsReachTheirPipes()
    {
        using (var host = Start())
        {
            Assert.Equal("{\"type\":\"extension\",\"process\":\"chrome.exe\",\"version\":\"1.0.0\"}", await Forward(host, "DalbeliaCurrentActivity", "{\"type\":\"hello\",\"version\":\"1.0.0\",\"process\":\"chrome.exe\"}"));
            Assert.Equal("{\"type\":\"browser\",\"process\":\"msedge.exe\",\"domain\":\"example.com\"}", await Forward(host, "DalbeliaCurrentActivity", "{\"type\":\"current-site\",\"domain\":\"example.com\",\"process\":\"msedge.exe\"}"));
            Assert.Equal("{\"domain\":\"bad.example.com\",\"id\":\"0f8fad5b-d9cb-469f-a165-70867728950e\",\"kind\":\"extension\",\"from\":\"\"}", await Forward(host, "DalbeliaBrowserEvents", "{\"type\":\"site-block\",\"domain\":\"bad.example.com\",\"id\":\"0f8fad5b-d9cb-469f-a165-70867728950e\",\"kind\":\"tab\",\"from\":\"Not Valid\"}"));
            Assert.Equal("{\"domain\":\"example.org\",\"id\":\"7c9e6679-7425-40de-944b-e07fc1f90ae7\",\"kind\":\"visit\",\"from\":\"example.com\"}", await Forward(host, "DalbeliaBrowserEvents", "{\"type\":\"visit\",\"domain\":\"example.org\",\"id\":\"7c9e6679-7425-40de-944b-e07fc1f90ae7\",\"from\":\"example.com\"}"));
            host.StandardInput.Close(); host.WaitForExit();
        }
    }

    [Fact]
    public async Task BadRequestsAndAnUnhappyServiceGiveTheErrorAndTheLoopGoesOn()
    {
        using (var host = Start())
        {
            Assert.Equal(Error, Send(host, "not json"));
            Assert.Equal(Error, Send(host, "{\"type\":\"unknown\"}"));
            Assert.Equal(Error, Send(host, "{\"type\":\"current-site\",\"domain\":\"Example.com\",\"process\":\"chrome.exe\"}"));
            Assert.Equal(Error, Send(host, "{\"type\":\"current-site\",\"domain\":\"example.com\",\"process\":\"firefox.exe\"}"));
            Assert.Equal(Error, Send(host, "{\"type\":\"site-block\",\"domain\":\"example.com\",\"id\":\"not-a-guid\"}"));
            Assert.Equal(Error, Send(host, "{\"type\":\"visit\",\"domain\":\"example.com\",\"id\":\"7c9e6679-7425-40de-944b-e07fc1f90ae7\"}"));
            var refused = Serve("DalbeliaBrowserEvents", 2);
            Assert.Equal(Error, Send(host, "{\"type\":\"visit\",\"domain\":\"example.com\",\"id\":\"7c9e6679-7425-40de-944b-e07fc1f90ae7\"}"));
            await refused;
            var silent = Serve("DalbeliaCurrentActivity", 0);
            Assert.Equal(Error, Send(host, "{\"type\":\"current-site\",\"domain\":\"\",\"process\":\"chrome.exe\"}"));
            Assert.Equal(Error, Send(host, "{\"type\":\"policy\"}"));
            host.Kill();
            await silent;
        }
    }
}
