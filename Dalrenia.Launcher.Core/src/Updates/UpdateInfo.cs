namespace Dalrenia.Launcher.Core.Updates;

/// <summary>Ein Paket zum Herunterladen: Manifest als genau die signierten Bytes, Signatur als Text.</summary>
public sealed record UpdateArtifact(string Id, string PackageUrl, long Size, string Sha256, byte[] Manifest, string Signature);

/// <summary>Die Antwort des Update-Servers: die freigegebene Version und ihr Paket.</summary>
public sealed record UpdateInfo(string Version, UpdateArtifact Artifact);

/// <summary>Fortschritt eines Downloads in Bytes.</summary>
public sealed record DownloadProgress(long Done, long Total, double BytesPerSecond);

/// <summary>Bericht einer Dateiprüfung; bisher ohne Inhalt.</summary>
public sealed class IntegrityReport;
