namespace Dalrenia.Launcher.Core.Updates;

/// <summary>
/// Fester Ablageplatz für Dalrenia: außerhalb des Spielordners, pro Nutzer, ohne Admin. Die Klasse
/// legt keine Verzeichnisse an, sie liefert nur die Wege.
/// </summary>
public sealed class InstallLayout
{
    /// <summary>
    /// The root is turned into a full path once, so every path derived below is absolute even when
    /// a relative root is passed.
    /// </summary>
    public InstallLayout(string root) => Root = Path.GetFullPath(root);

    public string Root { get; }
    public string Downloads => Path.Combine(Root, "downloads");
    public string Bootstrapper => Path.Combine(Root, "Dalrenia.exe");
    public string LauncherDirectory(string version) => Path.Combine(Root, "launcher", version);

    /// <summary>
    /// Installationswurzel: Umgebungsvariable, sonst <c>%LOCALAPPDATA%\Dalrenia</c>.
    /// </summary>
    public static string DefaultRoot(Func<string, string> environment)
    {
        var overridden = environment("DALRENIA_INSTALL_ROOT");
        // A blank or whitespace-only value counts as unset and falls back to the per-user default.
        if (!string.IsNullOrWhiteSpace(overridden)) return Path.GetFullPath(overridden);
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Dalrenia");
    }
}
