/*
 * Waits for exclusive access to install.lock in the install root by polling, returning the open
 * stream as the handle to dispose. It returns null when the launcherOpened callback reports true
 * after a failed try, and a do-nothing handle when the folder or file cannot be accessed or all
 * attempts run out, so the caller then continues without holding the lock.
 */
using System.IO;
using Dalrenia.Launcher.Core.Instance;

namespace Dalrenia.Launcher.Core.Updates;

/// <summary>
/// Sperre über den gemeinsamen Installationsordner.
/// </summary>
public static class InstallLock
{
    public static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(500);

    public static IDisposable? Wait(
        string root,
        Func<bool> launcherOpened,
        Action<TimeSpan>? sleep = null,
        int maxAttempts = 1800)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(launcherOpened);
        sleep ??= Thread.Sleep;

        // With the defaults, 1800 attempts times a 500 ms pause is about 15 minutes of waiting.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            FileStream? stream;
            try
            {
                Directory.CreateDirectory(root);
                stream = ExclusiveFile.TryOpen(Path.Combine(root, "install.lock"));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return Nothing.Instance;
            }

            if (stream is not null)
                return stream;
            if (launcherOpened())
                return null;
            sleep(Pause);
        }

        return Nothing.Instance;
    }

    /// <summary>
    /// Lets callers dispose every non-null result alike.
    /// </summary>
    private sealed class Nothing : IDisposable
    {
        public static readonly Nothing Instance = new();

        public void Dispose() { }
    }
}
