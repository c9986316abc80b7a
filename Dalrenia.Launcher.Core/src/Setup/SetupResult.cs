namespace Dalrenia.Launcher.Core.Setup;

/// <summary>Ergebnis der Einrichtung: Fehlercode oder Version, ob die Systemeinbindung gelang, und die zu startende Datei.</summary>
public sealed record SetupResult(bool Ok, string? Error, string? Version, bool Integrated)
{
    public string? Executable { get; init; }
}
