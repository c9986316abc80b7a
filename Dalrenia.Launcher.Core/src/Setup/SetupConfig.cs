using System.Text.Json;
using Dalrenia.Launcher.Core.Updates;

namespace Dalrenia.Launcher.Core.Setup;

/// <summary>
/// Woher die Einrichtung lädt. Mitgeliefert als JSON am Ende der Programmdatei: JSON, seine Länge
/// (4 Bytes, Little Endian), dann die Marke <c>DALRCFG1</c>; oder im macOS-Bundle als
/// <c>Contents/Resources/setup.json</c>.
/// </summary>
public sealed class SetupConfig
{
    private static readonly byte[] Marker = "DALRCFG1"u8.ToArray();
    private const int MaxLength = 64 * 1024;

    public string BackendUrl { get; set; } = string.Empty;

    public string Channel { get; set; } = "stable";

    public string Product { get; set; } = "launcher";

    /// <summary>Die an die Programmdatei angehängte Konfiguration, oder null.</summary>
    public static SetupConfig? ReadFrom(string? executablePath)
    {
        if (executablePath is null || !File.Exists(executablePath)) return null;
        try
        {
            using var file = File.OpenRead(executablePath);
            var tail = new byte[4 + Marker.Length];
            if (file.Length < tail.Length) return null;
            file.Seek(-tail.Length, SeekOrigin.End);
            file.ReadExactly(tail);
            var length = BitConverter.ToInt32(tail, 0);
            if (!tail.AsSpan(4).SequenceEqual(Marker) || length <= 0 || length > MaxLength
                || length > file.Length - tail.Length)
                return null;

            var json = new byte[length];
            file.Seek(-tail.Length - length, SeekOrigin.End);
            file.ReadExactly(json);
            return Parse(json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Die Konfiguration im macOS-Bundle, wenn die Programmdatei in <c>Contents/MacOS</c> liegt, sonst null.</summary>
    public static SetupConfig? ReadFromBundle(string? executablePath)
    {
        var macOs = Path.GetDirectoryName(executablePath);
        var contents = Path.GetDirectoryName(macOs);
        if (macOs is null || contents is null || Path.GetFileName(macOs) != "MacOS" || Path.GetFileName(contents) != "Contents")
            return null;
        var file = Path.Combine(contents, "Resources", "setup.json");
        try
        {
            return File.Exists(file) ? Parse(File.ReadAllBytes(file)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Liest die JSON-Form; null, wenn sie ungültig ist oder keine Server-Adresse nennt.</summary>
    public static SetupConfig? Parse(byte[] bytes)
    {
        try
        {
            var config = JsonSerializer.Deserialize(bytes, UpdateJsonContext.Default.SetupConfig);
            return string.IsNullOrWhiteSpace(config?.BackendUrl) ? null : config;
        }
        catch (JsonException) { return null; }
    }
}
