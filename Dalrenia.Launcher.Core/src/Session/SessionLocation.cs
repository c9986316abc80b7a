namespace Dalrenia.Launcher.Core.Session;

/// <summary>Der Ordner pro Benutzer für Sitzungsdaten und Fehlerberichte, außerhalb der Installation.</summary>
public static class SessionLocation
{
    // DoNotVerify: a user folder that does not exist yet still gives its path, not an empty one.
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Dalrenia");
}
