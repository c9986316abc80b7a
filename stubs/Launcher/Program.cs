// Stand-in for the Dalrenia launcher (DalreniaLauncher), a host outside this project. It prints its
// arguments and the DALRENIA_* variables and exits with DALRENIA_STUB_EXIT (default 0). With
// DALRENIA_STUB_STAY=1 it holds the per-user instance lock, listens on its endpoint, prints each
// argument list it is handed and answers with its process id, until it is ended.
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Dalrenia.Launcher.Core.Instance;

Console.WriteLine("Launcher gestartet: " + string.Join(' ', args.Select(a => $"[{a}]")));
Console.WriteLine("DALRENIA_BOOTSTRAPPER=" + Environment.GetEnvironmentVariable("DALRENIA_BOOTSTRAPPER"));
Console.WriteLine("DALRENIA_INSTALL_ROOT=" + Environment.GetEnvironmentVariable("DALRENIA_INSTALL_ROOT"));

if (Environment.GetEnvironmentVariable("DALRENIA_STUB_STAY") == "1")
{
    var platform = LocalInstancePlatform.ForCurrentUser();
    using var held = platform.TryLock();
    if (held is null)
    {
        Console.WriteLine("Ein anderer Launcher läuft bereits.");
        return 1;
    }

    Socket? listener = null;
    if (platform.Transport == InstanceTransport.UnixSocket)
    {
        File.Delete(platform.Endpoint);
        listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(platform.Endpoint));
        listener.Listen();
    }
    Console.WriteLine($"Launcher wartet (Prozess {Environment.ProcessId}) auf {platform.Endpoint}");
    while (true)
    {
        Stream stream;
        if (listener is not null)
        {
            stream = new NetworkStream(listener.Accept(), ownsSocket: true);
        }
        else
        {
            var pipe = new NamedPipeServerStream(platform.Endpoint, PipeDirection.InOut);
            pipe.WaitForConnection();
            stream = pipe;
        }

        using (stream)
        {
            var line = new StreamReader(stream, Encoding.UTF8).ReadLine() ?? "[]";
            using var received = JsonDocument.Parse(line);
            Console.WriteLine("Übergeben: " + string.Join(' ',
                received.RootElement.EnumerateArray().Select(a => $"[{a.GetString()}]")));
            var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(Environment.ProcessId + "\n");
            writer.Flush();
        }
    }
}

return int.TryParse(Environment.GetEnvironmentVariable("DALRENIA_STUB_EXIT"), out var code) ? code : 0;
