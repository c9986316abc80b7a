/*
 * Contracts for single-instance locking and messaging over named pipes or Unix sockets.
 */
namespace Dalrenia.Launcher.Core.Instance;

public enum InstanceTransport { NamedPipe, UnixSocket }

public interface IInstancePlatform
{
    IDisposable? TryLock();
    InstanceAnswer? TrySend(string message, TimeSpan timeout);
}
