/*
 * Creates and removes a per-user desktop entry and icon for the game under the XDG data directory.
 * DataHome resolves the base directory through a replaceable environment lookup, and both file
 * paths are built from it. Install writes the icon and the entry, and Remove deletes the same two
 * paths.
 */
using System.Linq;

using Dalrenia.Launcher.Core.Updates;

namespace Dalrenia.Launcher.Core.Setup;

public sealed class LinuxIntegration : ISetupIntegration
{
    private byte[] icon;

    /// <summary>
    /// Defaults to the process environment; passing a different lookup changes where DataHome
    /// points.
    /// </summary>
    private readonly Func<string, string?> _environment;

    public LinuxIntegration(byte[] icon, Func<string, string?>? environment = null)
    {
        this.icon = icon;
        this._environment = environment ?? Environment.GetEnvironmentVariable;
    }

    public string DataHome
    {
        get
        {
            string? xdg = _environment("XDG_DATA_HOME");
            // A blank XDG_DATA_HOME counts as unset. Otherwise HOME is used, for example /home/a
            // gives /home/a/.local/share.
            if (!string.IsNullOrWhiteSpace(xdg)) return xdg;
            string home = _environment("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, ".local", "share");
        }
    }

    public string DesktopFile => Path.Combine(DataHome, "applications", "dalrenia.desktop");

    public string IconFile => Path.Combine(DataHome, "icons", "hicolor", "256x256", "apps", "dalrenia.png");

    public void Install(InstallLayout layout, string version)
    {
        const string iconName = "dalrenia";

        // With no icon bytes, no icon file is written, but the entry still names the icon.
        if (icon is not null && icon.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IconFile)!);
            File.WriteAllBytes(IconFile, icon);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(DesktopFile)!);
        // The trailing empty element makes the file end with a newline.
        string entry = string.Join('\n',
            "[Desktop Entry]",
            "Type=Application",
            "Version=1.0",
            "Name=Dalrenia",
            "Comment=Dalrenia starten – der Launcher hält das Spiel aktuell",
            "Exec=" + Quote(layout.Bootstrapper),
            "Path=" + layout.Root,
            "Icon=" + iconName,
            "Terminal=false",
            "Categories=Game;",
            "StartupNotify=true",
            "X-Dalrenia-Version=" + version,
            string.Empty);
        File.WriteAllText(DesktopFile, entry);
        // Sets mode 0755, so the entry is executable.
        File.SetUnixFileMode(DesktopFile,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
            UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    public void Remove(InstallLayout layout)
    {
        foreach (string file in new[] { DesktopFile, IconFile })
        {
            // A missing file or directory is ignored, so Remove can run repeatedly.
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Quotes a path for the <c>.desktop</c> Exec syntax.</summary>
    private static string Quote(string path) =>
        path.Any(c => c is ' ' or '"' or '$' or '`' or '\\')
            ? "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`") + "\""
            : path;
}
