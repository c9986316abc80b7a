/*
 * Holds the progress snapshot that PackageInstaller reports and turns update error codes into
 * German texts for the user.
 */
namespace Dalrenia.Launcher.Core.Updates;

/// <summary>Fortschritt eines Updates: Phase, Anteil von 0 bis 1, Bytes und Geschwindigkeit.</summary>
public sealed record UpdateProgress(string Phase, double Fraction, long Done, long Total, double BytesPerSecond);

/// <summary>Nutzertexte zu den Fehlercodes des Updates.</summary>
public static class UpdateErrors
{
    /// <summary>
    /// Codes match ordinally and case-sensitively; any code not listed, including one returned by
    /// the download client, gets the generic retry message.
    /// </summary>
    public static string Message(string code) => code switch
    {
        "signature_invalid" =>
            "Die Signatur des Updates ist ungültig. Das Update wurde verworfen, die bisherige Version bleibt.",
        "manifest_invalid" => "Die Angaben zum Update passen nicht zusammen. Das Update wurde verworfen.",
        "hash_mismatch" =>
            "Das geladene Update ist beschädigt (Prüfsumme falsch) und wurde verworfen. Bitte erneut versuchen.",
        "disk_full" => "Für das Update ist nicht genug Speicherplatz frei.",
        "unreachable" => "Der Update-Server ist gerade nicht erreichbar.",
        "repair_failed" => "Beschädigte Spieldateien ließen sich nicht reparieren.",
        "unauthorized" => "Die Anmeldung ist abgelaufen. Bitte erneut anmelden.",
        _ => "Das Update ist fehlgeschlagen. Bitte erneut versuchen.",
    };
}
