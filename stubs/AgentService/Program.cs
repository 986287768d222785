/*
 * Stand-in for the agent service's pipe side, which is not in this code. It serves the pipes
 * DalbeliaCurrentActivity and DalbeliaBrowserEvents, reads each message as BrowserHost writes it
 * (a 4-byte length in machine byte order, then UTF-8 JSON), prints it with the pipe's name and
 * answers the byte 1.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

public static class AgentService
{
    public static void Main()
    {
        foreach (string name in new[] { "DalbeliaCurrentActivity", "DalbeliaBrowserEvents" })
            new Thread(() => Serve(name)).Start();
        Console.WriteLine("Servico ouvindo DalbeliaCurrentActivity e DalbeliaBrowserEvents.");
    }

    static void Serve(string name)
    {
        while (true)
            using (var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
            {
                pipe.WaitForConnection();
                try
                {
                    var length = new byte[4];
                    Read(pipe, length);
                    var body = new byte[BitConverter.ToInt32(length, 0)];
                    Read(pipe, body);
                    lock (Console.Out) Console.WriteLine(name + ": " + Encoding.UTF8.GetString(body));
                    pipe.WriteByte(1);
                    pipe.Flush();
                }
                catch (IOException ex) { lock (Console.Out) Console.WriteLine(name + ": " + ex.Message); }
            }
    }

    static void Read(Stream stream, byte[] buffer)
    {
        for (int read = 0, count; read < buffer.Length; read += count)
            if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0) throw new EndOfStreamException();
    }
}
