/*
 * Installs Dalrenia on first run and removes it again on uninstall, then starts the installed
 * launcher. Run wraps RunCore so that any unexpected exception is recorded and reported, and the
 * process exits with code 11. RunCore builds a SetupRunner and drives it through either a console
 * path or a Windows progress dialog, both of which return a SetupResult. Both paths report a user
 * cancellation with the error code "cancelled", which leads to exit code 0 with no message.
 * Uninstall asks for confirmation and removes the integration and files. A delayed shell command
 * then deletes the running executable and its folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Dalrenia.Launcher.Boot.Windows;
using Dalrenia.Launcher.Core.Session;
using Dalrenia.Launcher.Core.Setup;
using Dalrenia.Launcher.Core.Updates;

namespace Dalrenia.Launcher.Boot;

/// <summary>Erstinstallation und Deinstallation der Startdatei.</summary>
internal static class Setup
{
    /// <summary>
    /// Exit codes are 0 for success or cancellation and 11 for any failure. The --console flag
    /// switches every report from task dialogs to console output.
    /// </summary>
    public static int Run(SetupConfig config, InstallLayout layout, string[] args)
    {
        var console = args.Contains("--console", StringComparer.Ordinal);
        try
        {
            return RunCore(config, layout, args, console);
        }
        catch (Exception error)
        {
            Crash.Record(error);
            Report("Dalrenia konnte nicht installiert werden",
                "Unerwarteter Fehler: " + Crash.Describe(error), true, console);
            return 11;
        }
    }

    private static int RunCore(SetupConfig config, InstallLayout layout, string[] args, bool console)
    {
        // The overall timeout is infinite because one client is shared by whole-file downloads,
        // which the default per-request limit could cut off. Only connecting is limited, to five
        // seconds.
        using var download = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5)
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        var runner = new SetupRunner(layout, new UpdateClient(download, config.BackendUrl),
            TrustedKeys.Load(null), Integration());
        // The console path blocks on the runner directly. The dialog path runs the runner on a
        // background task while the dialog's message loop keeps the window responsive.
        var result = console
            ? RunOnConsole(runner, config)
            : TaskDialogs.RunProgress("Dalrenia", "Dalrenia wird installiert",
                (progress, token) => runner.RunAsync(config, progress, token));

        if (!result.Ok)
        {
            // A cancellation is what the user asked for, so it is not reported as an error.
            if (result.Error == "cancelled") return 0;
            Report("Dalrenia konnte nicht installiert werden",
                UpdateErrors.Message(result.Error), true, console);
            return 11;
        }

        if (console) WriteLine($"Dalrenia {result.Version} ist eingerichtet: {result.Executable}");

        // So schnell wie möglich aufhören: der Start des Spiels ist die Arbeit, die zählt.
        var executable = result.Executable;
        // The launcher is started without waiting for it, with the install root as its working
        // directory. The Process object is disposed at once, so the bootstrapper can exit while
        // the launcher keeps running.
        if (executable is not null && File.Exists(executable))
        {
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                WorkingDirectory = layout.Root
            };
            foreach (var argument in LauncherArguments(args))
                start.ArgumentList.Add(argument);
            Process.Start(start)?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Entfernt alles, was Dalrenia ausmacht – die Startdatei vermag sich nicht selbst zu löschen,
    /// also tut es dieser Lauf.
    /// </summary>
    public static int Uninstall(InstallLayout layout)
    {
        // Returning 0 when the user declines keeps a declined uninstall from looking like a
        // failure.
        if (!TaskDialogs.Confirm("Dalrenia", "Dalrenia von diesem PC entfernen?",
                "Launcher und Spieldateien werden gelöscht. Dein Konto und deine Spielstände " +
                "liegen auf dem Server und bleiben erhalten."))
            return 0;

        SetupRunner.Uninstall(layout, Integration(), SessionLocation.DefaultDirectory);
        TaskDialogs.Message("Dalrenia", "Dalrenia wurde entfernt.", string.Empty, false);

        // Die Datei gehört nicht mehr dem Start – ein kurz verzögerter Kommandozeilen-Lauf
        // räumt sie und den Ordner nach Beendigung dieses Prozesses weg.
        var file = Environment.ProcessPath ?? layout.Bootstrapper;
        // The ping to localhost with -n 3 waits about two seconds, giving this process time to
        // exit and release its executable before del runs. rmdir without /s removes the folder
        // only if it is already empty.
        var command = $"ping 127.0.0.1 -n 3 >nul & del /q \"{file}\" & rmdir /q \"{layout.Root}\"";
        var start = new ProcessStartInfo("cmd.exe", "/c " + command)
        {
            UseShellExecute = false, CreateNoWindow = true
        };
        Process.Start(start)?.Dispose();
        return 0;
    }

    private static SetupResult RunOnConsole(SetupRunner runner, SetupConfig config)
    {
        // UTF-8 output is needed for the umlauts and the ellipsis in the messages. A redirected or
        // missing console may refuse the change, and that is ignored.
        try { Console.OutputEncoding = Encoding.UTF8; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        WriteLine("Dalrenia wird installiert …");
        using var cancel = new CancellationTokenSource();
        // Setting e.Cancel keeps Ctrl+C from killing the process. The runner is cancelled through
        // the token instead, so it can stop cleanly.
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            e.Cancel = true;
            cancel.Cancel();
        };
        Console.CancelKeyPress += onCancel;
        try
        {
            return runner.RunAsync(config, new ConsoleProgress(), cancel.Token)
                .GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // The same "cancelled" shape as the dialog path, so RunCore treats both paths alike.
            return new SetupResult(false, "cancelled", null, false);
        }
        // The token source is disposed on return, so a later Ctrl+C must not reach it.
        finally { Console.CancelKeyPress -= onCancel; }
    }

    /// <summary>Die Argumente, die der frische Launcher zu sehen bekommt – ohne die des Bootstrappers.</summary>
    internal static List<string> LauncherArguments(string[] args)
    {
        // The flags --setup and --channel each consume the following value as well, and --console
        // is dropped. For example, ["--setup", "a", "--channel", "beta", "--console", "-v"]
        // becomes ["-v"]. If --setup is the last argument, the skip simply ends the loop.
        var arguments = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var argument = args[i];
            if (argument is "--setup" or "--channel") { i++; continue; }
            if (argument == "--console") continue;
            arguments.Add(argument);
        }
        return arguments;
    }

    /// <summary>
    /// Every platform other than Windows gets the Linux integration.
    /// </summary>
    private static ISetupIntegration Integration() =>
        OperatingSystem.IsWindows() ? new WindowsIntegration() : new LinuxIntegration([]);

    private static void Report(string instruction, string message, bool error, bool console)
    {
        if (!console)
        {
            TaskDialogs.Message("Dalrenia", instruction, message, error);
            return;
        }
        // In console mode the message goes to stderr and also to a macOS dialog, for runs where no
        // terminal is visible.
        WriteLine($"{instruction}: {message}", error: true);
        MacDialog($"{instruction}\n\n{message}", error);
    }

    private static void WriteLine(string text, bool error = false)
    {
        // Output errors are swallowed so that a closed or detached console cannot turn a report
        // into a crash.
        try { (error ? Console.Error : Console.Out).WriteLine(text); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ObjectDisposedException) { }
    }

    /// <summary>
    /// The AppleScript reads the message from argv item 1 rather than having it spliced into the
    /// script text, so quotes in the message cannot change the script.
    /// </summary>
    internal static void MacDialog(string text, bool error) =>
        MacActivation.Script(error
            ? "display dialog (item 1 of argv) with title \"Dalrenia\" buttons {\"OK\"} with icon stop"
            : "display dialog (item 1 of argv) with title \"Dalrenia\" buttons {\"OK\"}", text);

    private static void MacNotify(string text) =>
        MacActivation.Script("display notification (item 1 of argv) with title \"Dalrenia\"", text);

    /// <summary>
    /// Der Fortschritt an der Tastatur: feste Zeilen, die der Launcher kennt – und sichtbar
    /// machen, womit er beschäftigt ist, solange der Bildschirm unsichtbar bleibt.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Report may be called from several background threads. The lock keeps _last and _notified
        /// consistent between those calls.
        /// </summary>
        private readonly Lock _lock = new();
        private string _last = string.Empty;
        private bool _notified;

        public void Report(UpdateProgress value)
        {
            try
            {
                using var _ = _lock.EnterScope();
                var line = value.Total > 0
                    ? $"{value.Phase}: " +
                      $"{ReleasePaths.FormatBytes(value.Done, "de")} von {ReleasePaths.FormatBytes(value.Total, "de")}"
                    : value.Phase;
                // Consecutive identical lines are suppressed, so a phase without a byte count
                // prints once rather than once per report.
                if (line == _last) return;
                _last = line;
                WriteLine(line);

                // The first report of the phase "Lädt" fires one macOS notification. It is posted
                // on a separate task so that the progress call does not wait for the script.
                if (!_notified && value.Phase == "Lädt")
                {
                    _notified = true;
                    Task.Run(() => MacNotify("Dalrenia wird eingerichtet, der Launcher wird geladen …"));
                }
            }
            catch (Exception) { /* Fortschritt ist Anzeige, nicht Arbeit */ }
        }
    }
}
