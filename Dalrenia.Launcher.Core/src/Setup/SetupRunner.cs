using System.Runtime.InteropServices;
using Dalrenia.Launcher.Core.Updates;

namespace Dalrenia.Launcher.Core.Setup;

/// <summary>
/// Erstinstallation: holt die Launcher-Freigabe dieser Plattform, installiert sie, schreibt den
/// Zustand, kopiert den Bootstrapper in die Wurzel und bindet das System ein.
/// </summary>
public sealed class SetupRunner(InstallLayout layout, IUpdateClient client, IReadOnlyList<byte[]> keys,
    ISetupIntegration integration)
{
    public async Task<SetupResult> RunAsync(SetupConfig config, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var platform = RuntimeInformation.RuntimeIdentifier;
        var (info, error) = await client.GetAsync(config.Product, config.Channel, platform, null, ct).ConfigureAwait(false);
        if (error is not null) return new SetupResult(false, error, null, false);

        var target = layout.LauncherDirectory(info.Version);
        error = await new PackageInstaller(layout, client, keys)
            .InstallAsync(config.Product, info.Version, platform, info.Artifact, string.Empty, target, progress, ct)
            .ConfigureAwait(false);
        if (error is not null) return new SetupResult(false, error, info.Version, false);

        Bootstrapper.CopyFrom(target, layout);
        var state = InstallState.Load(layout.Root) ?? new InstallState();
        state.Channel = config.Channel;
        state.Platform = platform;
        state.Launcher.Install(info.Version);
        state.Save(layout.Root);

        bool integrated;
        try
        {
            integration.Install(layout, info.Version);
            integrated = true;
        }
        // Without shortcut or menu entry the launcher still runs; the result says so.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or InvalidOperationException or ExternalException)
        {
            integrated = false;
        }

        return new SetupResult(true, null, info.Version, integrated)
        {
            Executable = Path.Combine(target, ReleasePaths.LauncherEntry(platform)),
        };
    }

    /// <summary>
    /// Entfernt Systemeinbindung, Installationsdateien und Sitzungsordner; nur die laufende
    /// Bootstrapper-Datei bleibt, sie löscht der Aufrufer nach dem Ende des Prozesses.
    /// </summary>
    public static void Uninstall(InstallLayout layout, ISetupIntegration integration, string sessionDirectory)
    {
        integration.Remove(layout);
        PackageInstaller.TryDelete(sessionDirectory);
        if (!Directory.Exists(layout.Root)) return;

        foreach (var directory in Directory.EnumerateDirectories(layout.Root))
            PackageInstaller.TryDelete(directory);
        var running = Environment.ProcessPath is { } path ? Path.GetFullPath(path) : null;
        foreach (var file in Directory.EnumerateFiles(layout.Root))
        {
            if (string.Equals(Path.GetFullPath(file), running, StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(file); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
