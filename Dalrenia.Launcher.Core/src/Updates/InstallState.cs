using System.IO;
using System.Text.Json;

namespace Dalrenia.Launcher.Core.Updates;

/// <summary>Einbau einer Komponente: die gewählte Version, die vorige (zum Zurückschalten) und abgelehnte Versionen.</summary>
public sealed class InstalledComponent
{
    /// <summary>
    /// Null means no installation, and Run then returns 2.
    /// </summary>
    public string? Current { get; set; }

    /// <summary>
    /// Null after a fallback, and also when nothing was installed before.
    /// </summary>
    public string? Previous { get; set; }

    /// <summary>Versionen, die beim Start scheiterten und gesperrt sind.</summary>
    public List<string> Blocked { get; set; } = [];

    /// <summary>Macht die Version zur gewählten; die bisherige wird zur vorigen, außer es ist dieselbe.</summary>
    public void Install(string version)
    {
        Previous = Current == version ? Previous : Current;
        Current = version;
    }
}

public sealed record LauncherCrash(string Version, DateTimeOffset At);

/// <summary>Lokaler Zustand einer Installation im Installationsordner.</summary>
public sealed class InstallState
{
    public int Format { get; set; } = 1;

    public string Channel { get; set; } = "stable";

    public string Platform { get; set; } = "win-x64";

    public InstalledComponent Launcher { get; set; } = new();

    public InstalledComponent Game { get; set; } = new();

    /// <summary>Kurze Starts des Launchers je Version; zwei innerhalb einer Stunde bewirken den Fallback.</summary>
    public List<LauncherCrash> LauncherCrashes { get; set; } = [];

    /// <summary>
    /// Returns null for a missing file, an unreadable file or invalid JSON, and callers treat that
    /// as no installation.
    /// </summary>
    public static InstallState? Load(string root)
    {
        var path = Path.Combine(root, "state.json");
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(path), UpdateJsonContext.Default.InstallState);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(string root)
    {
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "state.json");
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, UpdateJsonContext.Default.InstallState));
        // Writing to .tmp and then moving it means an interrupted save leaves the previous
        // state.json intact.
        File.Move(temporary, path, overwrite: true);
    }
}
