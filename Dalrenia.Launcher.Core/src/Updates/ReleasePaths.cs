using System.Globalization;
using System.Security.Cryptography;
using Dalrenia.Localization;

namespace Dalrenia.Launcher.Core.Updates;

/// <summary>Dateinamen und Prüfsummen der Launcher-Pakete.</summary>
public static class ReleasePaths
{
    /// <summary>Die Startdatei des Launchers: mit <c>.exe</c> nur für Windows-Plattformen.</summary>
    public static string LauncherEntry(string platform) =>
        platform.StartsWith("win", StringComparison.OrdinalIgnoreCase) ? "DalreniaLauncher.exe" : "DalreniaLauncher";

    /// <summary>SHA-256 einer Datei als Hex in Kleinbuchstaben.</summary>
    public static string Sha256OfFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>Bytes lesbar in der Sprache, etwa <c>1,5 MB</c> für <c>de</c>.</summary>
    public static string FormatBytes(long bytes, string language)
    {
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo(Localizer.Code(language) ?? "de"); }
        catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }

        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(unit == 0 ? "0" : "0.#", culture) + " " + units[unit];
    }
}
