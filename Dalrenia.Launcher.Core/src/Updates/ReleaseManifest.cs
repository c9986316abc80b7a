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

/// <summary>Das signierte Manifest eines Pakets (JSON, Web-Schreibweise).</summary>
public sealed record ReleaseManifest(
    string Product,
    string Version,
    string Platform,
    string PackageSha256,
    long PackageSize,
    long UnpackedBytes,
    List<ReleaseFile> Files)
{
    /// <summary>Liefert das Manifest, oder null und den Grund, wenn die Bytes keines sind.</summary>
    public static ReleaseManifest? Parse(byte[] bytes, out string? reason)
    {
        ReleaseManifest? manifest;
        try
        {
            manifest = System.Text.Json.JsonSerializer.Deserialize(bytes, UpdateJsonContext.Default.ReleaseManifest);
        }
        catch (System.Text.Json.JsonException exception)
        {
            reason = exception.Message;
            return null;
        }

        reason = manifest is null || string.IsNullOrEmpty(manifest.Product) || string.IsNullOrEmpty(manifest.Version)
                 || string.IsNullOrEmpty(manifest.Platform) || string.IsNullOrEmpty(manifest.PackageSha256)
                 || manifest.Files is null ? "Pflichtangaben fehlen"
            : manifest.PackageSize < 0 || manifest.UnpackedBytes < 0 ? "negative Größe"
            : manifest.Files.Any(f => string.IsNullOrEmpty(f?.Path) || f.Size < 0 || string.IsNullOrEmpty(f.Sha256))
                ? "ungültiger Dateieintrag"
            : manifest.Files.DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count
                ? "doppelter Dateieintrag"
            : null;
        return reason is null ? manifest : null;
    }

    /// <summary>Der Eintrag zu einem Pfad im Paket, ohne Rücksicht auf Groß- und Kleinschreibung.</summary>
    public ReleaseFile? Find(string path) =>
        Files.Find(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
}
