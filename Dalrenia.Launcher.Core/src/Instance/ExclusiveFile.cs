namespace Dalrenia.Launcher.Core.Instance;

/// <summary>Eine Datei, die nur ein Prozess zugleich offen halten kann.</summary>
public static class ExclusiveFile
{
    /// <summary>Der exklusiv gehaltene Strom, oder null, solange ein anderer Prozess die Datei hält.</summary>
    public static FileStream? TryOpen(string path)
    {
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        // Sharing or lock violation on Windows (32, 33); EWOULDBLOCK from flock on Linux (11) and macOS (35).
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33 or 11 or 35)
        {
            return null;
        }
    }
}
