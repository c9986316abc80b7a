namespace Dalrenia.Launcher.Core.Updates;

/// <summary>Ein Dateieintrag aus der Dateiliste des Manifests.</summary>
public sealed record ReleaseFile(string Path, long Size, string Sha256);

/// <summary>Eine installierte Datei mit Größe, Prüfsumme und Schreibzeit.</summary>
public sealed record InstalledFile(string Path, long Size, string Sha256, long WriteTicks);

/// <summary>Verzeichnis einer installierten Version.</summary>
public sealed record InstallRecord(
    string Product,
    string Version,
    string Platform,
    string ArtifactId,
    string Signature,
    List<InstalledFile> Files);
