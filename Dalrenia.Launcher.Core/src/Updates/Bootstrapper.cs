using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenia.Launcher.Core.Diagnostics;
using Dalrenia.Launcher.Core.Versioning;

namespace Dalrenia.Launcher.Core.Updates;

/// <summary>Startet den letzten funktionierenden Launcher in einem neuen Prozess und ersetzt sich nach einem Update durch eine Kopie.</summary>
[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Der Bootstrapper muss den Launcher immer starten; Start- und Zustandsfehler sind Teil seines Auftrags.")]
public sealed class Bootstrapper(InstallLayout layout, IBootProcessRunner runner, TimeProvider? time = null)
{
    /// <summary>Ein Launcher, der kürzer als diese Zeit nach dem Start wegstirbt, ist abgestürzt; Abbrüche nach dieser Zeit sind Bedienung.</summary>
    public static readonly TimeSpan CrashWindow = TimeSpan.FromSeconds(15);

    private readonly InstallLayout _layout = layout;
    private readonly IBootProcessRunner _runner = runner;
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>Was bei Diagnosen dieser Installation wissenswert ist: Fallbacks, fehlende Version.</summary>
    public List<string> Notes { get; } = [];

    public int Run(IReadOnlyList<string> arguments)
    {
        // At most 8 passes. Each fallback and each exit code 75 starts a new pass, and when the
        // passes run out the method returns 4.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            // State is reloaded on every pass because FallBack and the launcher itself may have
            // rewritten state.json. A missing or unreadable file yields null.
            var state = InstallState.Load(_layout.Root);
            var version = state?.Launcher.Current;
            if (version is null)
            {
                Notes.Add("Keine Installation gefunden.");
                return 2;
            }

            var executable = Path.Combine(_layout.LauncherDirectory(version), ReleasePaths.LauncherEntry(state!.Platform));
            if (!File.Exists(executable))
            {
                if (!FallBack(state, version, $"Launcher {version} fehlt"))
                    return 3;
                continue;
            }

            var started = _time.GetUtcNow();
            var exit = _runner.Run(executable, arguments, new Dictionary<string, string>
            {
                ["DALRENIA_BOOTSTRAPPER"] = "1",
                ["DALRENIA_INSTALL_ROOT"] = _layout.Root,
            });

            // Exit code 75 reruns the loop with freshly loaded state and records no crash.
            if (exit == 75)
                continue;

            // A clean exit, or a run lasting at least CrashWindow (15 s), passes the launcher's
            // exit code through unchanged.
            if (exit == 0 || _time.GetUtcNow() - started >= CrashWindow)
                return exit;

            // Sofortiger Abbruch im Startfenster gilt als Absturz; nach zwei davon in einer Stunde wird die Version verworfen.
            state = InstallState.Load(_layout.Root) ?? state;
            // The state is reloaded first so that saves the child made while running are not
            // overwritten. If it can't be read, the in-memory copy is used instead.
            state.LauncherCrashes.Add(new LauncherCrash(version, _time.GetUtcNow()));
            // Pruning covers entries of all versions. With crashes at 10:00 and 10:40, the count
            // is 2 and triggers a fallback. With crashes at 10:00 and 11:05, the first is dropped
            // and the count is 1.
            state.LauncherCrashes.RemoveAll(c => _time.GetUtcNow() - c.At > TimeSpan.FromHours(1));
            var crashes = state.LauncherCrashes.Count(c => c.Version == version);
            state.Save(_layout.Root);

            if (crashes >= 2
                && !FallBack(state, version, $"Launcher {version} ist {crashes}-mal kurz nach dem Start abgestürzt"))
            {
                // Without a previous version, the crashing launcher's exit code is returned. After
                // a successful fallback, the loop starts the previous version.
                return exit;
            }
        }

        return 4;
    }

    /// <summary>
    /// Setzt den vorherigen Launcher als aktuellen und sperrt die gescheiterte Version.
    /// </summary>
    private bool FallBack(InstallState state, string version, string reason)
    {
        var previous = state.Launcher.Previous;
        // Guards against "falling back" onto the very version that failed.
        if (previous is null || previous == version)
        {
            Notes.Add(reason + "; keine vorherige Version vorhanden.");
            return false;
        }

        state.Launcher.Current = previous;
        // Clearing Previous allows only one step back. A second failure then finds no previous
        // version.
        state.Launcher.Previous = null;
        if (!state.Launcher.Blocked.Contains(version))
            state.Launcher.Blocked.Add(version);
        // The blocked version's crash entries no longer count toward any later decision.
        state.LauncherCrashes.RemoveAll(c => c.Version == version);
        state.Save(_layout.Root);
        Notes.Add(reason + "; zurück auf " + previous + ".");
        return true;
    }

    /// <summary>Richtet die Installation einmalig mit der mitgelieferten Launcher-Version ein.</summary>
    public static void InstallFrom(string sourceDirectory, InstallLayout layout, string version)
    {
        var destination = layout.LauncherDirectory(version);
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(Path.GetFullPath(sourceDirectory), "*", SearchOption.AllDirectories))
        {
            // Keeps the source's subfolder structure inside the version folder.
            var relative = Path.GetRelativePath(Path.GetFullPath(sourceDirectory), file);
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }

        // Das bereits installierte Spiel, nicht der Pfad des Entwicklungsbaums.
        var settings = Path.Combine(destination, "launcher.config.json");
        // A file whose top level isn't a JSON object is left as it is, while invalid JSON makes
        // Parse throw.
        if (File.Exists(settings) && JsonNode.Parse(File.ReadAllText(settings)) is JsonObject settingsObject)
        {
            settingsObject.Remove("gameExecutable");
            File.WriteAllText(settings, settingsObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        CopyFrom(destination, layout);

        var state = InstallState.Load(layout.Root) ?? new InstallState();
        // Reinstalling the current version keeps Previous. Otherwise the old Current becomes
        // Previous: Current 1.2.0 plus install 1.3.0 gives Previous 1.2.0, Current 1.3.0.
        state.Launcher.Install(version);
        state.Save(layout.Root);
    }

    /// <summary>
    /// Kopiert den Bootstrapper aus einem Launcher-Ordner über den laufenden. Die alte Kopie überlebt den Prozess-Neustart,
    /// weil Windows laufende .exe-Dateien zwar umbenennen, aber nicht löschen lässt — das erledigt der nächste Start.
    /// </summary>
    public static void CopyFrom(string launcherDirectory, InstallLayout layout)
    {
        var source = Path.Combine(launcherDirectory, Path.GetFileName(layout.Bootstrapper));
        // A launcher folder without a bootstrapper leaves the installed one untouched.
        if (!File.Exists(source))
            return;

        Directory.CreateDirectory(layout.Root);
        var destination = layout.Bootstrapper;
        var stale = destination + ".old";
        try
        {
            if (File.Exists(stale))
                File.Delete(stale);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Ein noch laufender Alt-Bootstrapper hält seine Datei; der nächste Lauf erledigt das Aufräumen.
        }

        if (File.Exists(destination))
        {
            // Identical content needs no replacement, and the running file stays in place.
            if (FilesEqual(source, destination))
                return;
            // Renaming works even while the file is running. The .old copy is deleted by a later
            // call.
            File.Move(destination, stale, overwrite: true);
        }

        File.Copy(source, destination, overwrite: true);
    }

    /// <summary>Die Launcher-Version aus einer Programmdatei, oder „0.0.0“ bei Versionsinfo ohne gültige Version.</summary>
    public static string VersionOf(string launcherExecutable)
    {
        try
        {
            // Build metadata after '+' is cut off, so "1.4.2+abc" becomes "1.4.2". Only
            // FileNotFoundException is caught, and other errors propagate.
            var product = FileVersionInfo.GetVersionInfo(launcherExecutable).ProductVersion?.Split('+')[0];
            return GameVersion.TryParse(product, out var version) ? version.Core : "0.0.0";
        }
        catch (FileNotFoundException)
        {
            return "0.0.0";
        }
    }

    /// <summary>
    /// Lengths are compared first, so both files are hashed only when their sizes match.
    /// </summary>
    private static bool FilesEqual(string a, string b) =>
        new FileInfo(a).Length == new FileInfo(b).Length && ReleasePaths.Sha256OfFile(a) == ReleasePaths.Sha256OfFile(b);
}
