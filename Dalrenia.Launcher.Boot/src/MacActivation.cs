using System.Diagnostics;

namespace Dalrenia.Launcher.Boot;

/// <summary>macOS: den laufenden Launcher nach vorn holen, Dialoge und Mitteilungen über <c>osascript</c>; anderswo nichts.</summary>
internal static class MacActivation
{
    public static bool TryActivate(int processId) => Script(
        "tell application \"System Events\" to set frontmost of (first process whose unix id is ((item 1 of argv) as integer)) to true",
        processId.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Führt ein AppleScript aus; der Text kommt als <c>argv</c>, nicht in das Skript hinein.</summary>
    internal static bool Script(string script, string argument)
    {
        if (!OperatingSystem.IsMacOS()) return false;
        var start = new ProcessStartInfo("/usr/bin/osascript") { UseShellExecute = false };
        foreach (var line in new[] { "-e", "on run argv", "-e", script, "-e", "end run", argument })
            start.ArgumentList.Add(line);
        try
        {
            using var process = Process.Start(start);
            process?.WaitForExit();
            return process?.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
}
