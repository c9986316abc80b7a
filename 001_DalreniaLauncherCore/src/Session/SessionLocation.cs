namespace Dalrenia.Launcher.Core.Session;

/// <summary>Der Ordner pro Benutzer für Sitzungsdaten und Fehlerberichte, außerhalb der Installation.</summary>
public static class SessionLocation
{
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dalrenia");
}
