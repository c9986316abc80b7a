/*
 * Registers and removes the Windows integration for the current user: a Start Menu shortcut to the
 * bootstrapper, and an entry in the HKCU Uninstall key so Windows lists the game under installed
 * apps. Install writes the shortcut through ShellLink and then the registry values, and Remove
 * deletes both while tolerating either one already being gone.
 */
using System.Runtime.Versioning;
using Dalrenia.Launcher.Core.Setup;
using Dalrenia.Launcher.Core.Updates;
using Microsoft.Win32;

namespace Dalrenia.Launcher.Boot.Windows;

/// <summary>
/// Verknüpfung und Uninstall-Eintrag unter Windows – pro Benutzer, ohne Verwaltungsrechte.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsIntegration : ISetupIntegration
{
    /// <summary>
    /// The Programs special folder is the current user's Start Menu programs folder, so no
    /// elevation is needed.
    /// </summary>
    public static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Dalrenia.lnk");

    public void Install(InstallLayout layout, string version)
    {
        ShellLink.Create(ShortcutPath, layout.Bootstrapper, layout.Root,
            "Dalrenia – Launcher und Spiel");

        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dalrenia")!;
        key.SetValue("DisplayName", "Dalrenia");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "Dalrenia");
        key.SetValue("InstallLocation", layout.Root);
        key.SetValue("DisplayIcon", layout.Bootstrapper);
        // Windows runs this command to uninstall, which starts the bootstrapper again with the
        // --uninstall flag.
        key.SetValue("UninstallString", $"\"{layout.Bootstrapper}\" --uninstall");
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture));
        // These values hide the Modify and Repair options, leaving only Uninstall.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // EstimatedSize is stored in kilobytes and clamped to fit a DWORD value. For example,
        // 3,221,225,472 bytes become 3,145,728.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, SizeOf(layout.Root) / 1024),
            RegistryValueKind.DWord);
    }

    public void Remove(InstallLayout layout)
    {
        // File.Delete does not throw for a missing file. Only a locked file or missing rights
        // reach the catch, and those are ignored so the registry entry is still removed.
        try { File.Delete(ShortcutPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Registry.CurrentUser.DeleteSubKeyTree(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dalrenia", throwOnMissingSubKey: false);
    }

    /// <summary>Die Größe für die Anzeige in Windows.</summary>
    private static long SizeOf(string root)
    {
        try
        {
            // This sums every file under the root recursively. Any I/O or access error during
            // enumeration makes the size 0 rather than failing the install.
            return new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(f => f.Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }
}
