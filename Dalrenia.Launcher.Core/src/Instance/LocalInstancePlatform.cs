/*
 * Keeps one launcher running per user. A lock file in the temp folder marks the running instance,
 * and a second start uses TrySend to pass a one-line message to that instance's endpoint and read
 * back its process ID. ForCurrentUser builds both the lock path and the endpoint from the user
 * name: a named pipe on Windows, a socket file in the temp folder elsewhere. TrySend opens a new
 * connection for each message through Connect and returns null instead of throwing on the usual
 * connection failures.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;

namespace Dalrenia.Launcher.Core.Instance;

/// <summary>Die Antwort eines laufenden Launchers: seine Prozess-ID.</summary>
public sealed record InstanceAnswer(int ProcessId);

/// <summary>
/// Einzelinstanz pro Benutzer: eine Sperrdatei und ein Endpunkt, auf dem der laufende Launcher
/// lauscht (Named Pipe unter Windows, sonst Unix-Socket). Eine Nachricht ist eine Zeile, die Antwort
/// die Prozess-ID als Zeile.
/// </summary>
public sealed class LocalInstancePlatform(InstanceTransport transport, string endpoint, string lockFile) : IInstancePlatform
{
    public InstanceTransport Transport { get; } = transport;

    /// <summary>Name der Pipe oder Pfad des Sockets; der Launcher lauscht hier.</summary>
    public string Endpoint { get; } = endpoint;

    /// <summary>
    /// Two users on one machine get different names, so their locks and endpoints do not collide.
    /// On Windows the pipe name is the bare name without a path.
    /// </summary>
    public static LocalInstancePlatform ForCurrentUser()
    {
        var name = "dalrenia-" + Environment.UserName;
        var lockFile = Path.Combine(Path.GetTempPath(), name + ".lock");
        return OperatingSystem.IsWindows()
            ? new LocalInstancePlatform(InstanceTransport.NamedPipe, name, lockFile)
            : new LocalInstancePlatform(InstanceTransport.UnixSocket, Path.Combine(Path.GetTempPath(), name + ".sock"), lockFile);
    }

    public IDisposable? TryLock() => ExclusiveFile.TryOpen(lockFile);

    public InstanceAnswer? TrySend(string message, TimeSpan timeout)
    {
        try
        {
            // One token bounds the whole exchange, both the connect and the read of the answer, so
            // a listener that accepts but never replies still ends within the timeout.
            using var cancel = new CancellationTokenSource(timeout);
            using var stream = Connect(cancel.Token);
            // The encoding writes no byte-order mark, so the listener's line starts with the
            // message itself. leaveOpen keeps the writer from closing the shared stream.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
            writer.Write(message + "\n");
            writer.Flush();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var answer = reader.ReadLineAsync(cancel.Token).AsTask().GetAwaiter().GetResult();
            // Anything but a whole integer counts as no answer, including an empty or missing line
            // when the other side closes.
            return int.TryParse(answer, out var processId) ? new InstanceAnswer(processId) : null;
        }
        catch (Exception exception) when (exception is IOException or SocketException
                                              or OperationCanceledException or TimeoutException or UnauthorizedAccessException)
        {
            // A missing endpoint, a refused connection, a timeout and denied access all look the
            // same to the caller: null.
            return null;
        }
    }

    private Stream Connect(CancellationToken ct)
    {
        if (Transport == InstanceTransport.NamedPipe)
        {
            var pipe = new NamedPipeClientStream(".", Endpoint, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.ConnectAsync(ct).GetAwaiter().GetResult();
            return pipe;
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.ConnectAsync(new UnixDomainSocketEndPoint(Endpoint), ct).AsTask().GetAwaiter().GetResult();
        }
        catch
        {
            // The socket passes to the NetworkStream only after a successful connect, so on
            // failure it is closed here before the exception goes on.
            socket.Dispose();
            throw;
        }
        return new NetworkStream(socket, ownsSocket: true);
    }
}
