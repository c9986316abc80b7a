/*
 * Installs a signed update package in a fixed order. Check verifies the manifest signature against
 * the trusted keys and matches the parsed manifest to the requested product, version and platform
 * and to the artifact's hash and size. InstallAsync then checks free space, resumes or starts the
 * download into a .part file named by the package hash, checks its length and hash again, and
 * unpacks on a worker thread into a temporary sibling of the target. Only after every entry has
 * passed its checks and the record is written is the target swapped by directory moves.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dalrenia.Launcher.Core.Updates;

/// <summary>
/// Prüft, entpackt und ersetzt ein signiertes Update-Paket.
/// Entpackt wird in ein Arbeitsverzeichnis, jede Datei gegen Größe und Prüfsumme des Manifests
/// geprüft, und erst dann als Ganzes in den vorgesehenen Ordner verschoben. Ein fehlgeschlagener
/// Versuch hinterlässt keine halbe Fassung.
/// </summary>
public sealed class PackageInstaller
{
    private readonly InstallLayout _layout;
    private readonly IUpdateClient _client;
    private readonly IReadOnlyList<byte[]> _keys;
    /// <summary>
    /// Reports free bytes for a path; when the constructor gets null, FreeBytes is used.
    /// </summary>
    private readonly Func<string, long> _freeSpace;

    public PackageInstaller(InstallLayout layout, IUpdateClient client, IReadOnlyList<byte[]> keys,
        Func<string, long>? freeSpace = null)
    {
        _layout = layout;
        _client = client;
        _keys = keys;
        _freeSpace = freeSpace ?? FreeBytes;
    }

    /// <summary>
    /// Prüft das Zusammenspiel aus Signatur, Manifest und Prüfsummen, ohne etwas zu laden.
    /// Liefert bei Erfolg das geprüfte Manifest.
    /// </summary>
    public ReleaseManifest? Check(string product, string version, string platform, UpdateArtifact artifact,
        out string? error)
    {
        // The signature covers the raw manifest bytes, so nothing is parsed before it passes.
        if (!TrustedKeys.Verify(artifact.Manifest, artifact.Signature, _keys))
        {
            error = "signature_invalid";
            return null;
        }

        var manifest = ReleaseManifest.Parse(artifact.Manifest, out var reason);
        // Every field must match exactly; the hash comparison is ordinal, so the manifest and the
        // artifact must use the same hex casing.
        if (manifest is null
            || manifest.Product != product || manifest.Version != version
            || manifest.Platform != platform
            || manifest.PackageSha256 != artifact.Sha256
            || manifest.PackageSize != artifact.Size)
        {
            error = "manifest_invalid";
            return null;
        }

        error = null;
        return manifest;
    }

    /// <summary>
    /// Lädt, prüft und ersetzt. Gibt den Fehlercode zurück (<see cref="UpdateErrors"/>) oder
    /// <c>null</c> bei Erfolg; bei Abbruch vor dem Wechsel bleibt eine frühere Installation unberührt.
    /// </summary>
    public async Task<string?> InstallAsync(string product, string version, string platform,
        UpdateArtifact artifact, string accessToken, string target,
        IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var manifest = Check(product, version, platform, artifact, out var error);
        if (manifest is null) return error;

        Directory.CreateDirectory(_layout.Downloads);
        var part = Path.Combine(_layout.Downloads, artifact.Sha256 + ".part");

        var existing = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // Remaining download plus unpacked size with a 10% margin, truncated. Example: Size 100
        // MB, 40 MB already in the .part file and UnpackedBytes 200 MB give 60 + 220 = 280 MB.
        var needed = artifact.Size - existing + (long)(manifest.UnpackedBytes * 1.1);
        if (_freeSpace(_layout.Root) < needed) return "disk_full";

        // Starts the bar at the share already on disk, so a resumed download does not jump back to
        // zero; the download phase fills 0 to 0.85.
        progress?.Report(new UpdateProgress("Lädt", Fraction(existing, artifact.Size) * 0.85,
            existing, artifact.Size, 0));
        // Relay turns each DownloadProgress into an UpdateProgress on the same 0 to 0.85 scale.
        var downloadError = await _client.DownloadAsync(
            artifact.PackageUrl, accessToken, part, artifact.Size, artifact.Sha256,
            new Relay<DownloadProgress>(p => progress?.Report(new UpdateProgress(
                "Lädt", Fraction(p.Done, p.Total) * 0.85, p.Done, p.Total, p.BytesPerSecond))),
            ct).ConfigureAwait(false);
        if (downloadError is not null) return downloadError;

        progress?.Report(new UpdateProgress("Prüft", 0.86, artifact.Size, artifact.Size, 0));
        // The file is checked here regardless of what the client did; on a mismatch the .part file
        // is deleted, so the next attempt starts from zero.
        if (new FileInfo(part).Length != artifact.Size
            || ReleasePaths.Sha256OfFile(part) != artifact.Sha256)
        {
            File.Delete(part);
            return "hash_mismatch";
        }

        // The temp folder sits in the same parent as the target, so the final Directory.Move is a
        // rename within that parent.
        var temp = target + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // Extract is synchronous and runs on the thread pool; it also checks ct before each
            // entry.
            var record = await Task.Run(() => Extract(part, manifest, artifact, temp, progress, ct),
                ct).ConfigureAwait(false);
            // A null record means an entry failed a check or a manifest file was missing; every
            // such case is reported as hash_mismatch.
            if (record is null)
            {
                TryDelete(temp);
                return "hash_mismatch";
            }

            // Manifestkopie und Verzeichnis liegen neben der Installation und sind nicht Teil
            // der Dateiliste des Pakets.
            await File.WriteAllBytesAsync(Path.Combine(temp, ".dalrenia-manifest.json"),
                artifact.Manifest, ct).ConfigureAwait(false);
            // The record is written last, so a folder from which ReadRecord can read a record has
            // finished unpacking.
            await File.WriteAllTextAsync(Path.Combine(temp, ".dalrenia-install.json"),
                JsonSerializer.Serialize(record, UpdateJsonContext.Default.InstallRecord), ct)
                .ConfigureAwait(false);

            // The old folder is moved aside whole before it is deleted: if it is in use, the move
            // throws, the catch discards the temp copy and the old installation stays untouched.
            var old = target + ".old-" + Guid.NewGuid().ToString("N")[..8];
            if (Directory.Exists(target)) Directory.Move(target, old);
            // On a first install the parent of target may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(temp, target);
            // If deleting the old folder fails, TryDelete ignores the error and the .old- folder
            // stays on disk.
            TryDelete(old);
        }
        catch
        {
            // Cancellation ends up here as well; the temp folder is removed and the exception goes
            // on to the caller.
            TryDelete(temp);
            throw;
        }

        // The .part file is removed only after a successful swap; an earlier exception leaves it
        // on disk, where the next attempt's size check counts it as already downloaded.
        File.Delete(part);
        progress?.Report(new UpdateProgress("Fertig", 1, artifact.Size, artifact.Size, 0));
        return null;
    }

    /// <summary>
    /// Returns null as soon as any entry breaks a rule, leaving cleanup to the caller.
    /// </summary>
    private static InstallRecord? Extract(string zipPath, ReleaseManifest manifest, UpdateArtifact artifact,
        string target, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(target);
        // The trailing separator makes the prefix check reject siblings: for target C:\a\t, the
        // path C:\a\tx\f does not start with C:\a\t\.
        var root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;

        using var zip = System.IO.Compression.ZipFile.OpenRead(zipPath);
        var files = new List<InstalledFile>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var total = Math.Max(1L, manifest.UnpackedBytes);
        var done = 0L;

        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Directory entries carry no data and no manifest entry.
            if (entry.FullName.EndsWith('/') && entry.Length == 0) continue;

            var declared = manifest.Find(entry.FullName);
            // Rejects entries the manifest does not list, names seen before (case-insensitive) and
            // entries whose uncompressed length differs from the declared size.
            if (declared is null || !seen.Add(entry.FullName) || entry.Length != declared.Size)
                return null;

            // The path comes from the manifest's spelling, not from the entry name.
            var path = Path.GetFullPath(
                Path.Combine(target, declared.Path.Replace('/', Path.DirectorySeparatorChar)));
            // Drops any path that leaves the target folder, for example through "..".
            if (!path.StartsWith(root, StringComparison.Ordinal)) return null;

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            using (var input = entry.Open())
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write,
                FileShare.None, 1 << 16))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // Hashing and writing share one 64 KiB buffer, so each file is read only once.
                var buffer = new byte[1 << 16];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }

                // The hex is lowercased before an ordinal comparison, so only a lowercase Sha256
                // in the manifest can match.
                if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != declared.Sha256)
                    return null;
            }

            // Entries made on Unix carry the file mode in the upper 16 bits.
            if (!OperatingSystem.IsWindows() && (entry.ExternalAttributes >> 16 & 0x1FF) is var mode and not 0)
                File.SetUnixFileMode(path, (UnixFileMode)mode);

            files.Add(new InstalledFile(declared.Path, declared.Size, declared.Sha256,
                File.GetLastWriteTimeUtc(path).Ticks));
            done += declared.Size;
            // Example: with total 1000 and done 500 the fraction is 0.86 + 0.065 = 0.925.
            progress?.Report(new UpdateProgress("Entpackt", 0.86 + 0.13 * done / total, done, total, 0));
        }

        // seen holds only names the manifest lists, and Parse rejects duplicate manifest paths, so
        // equal counts mean that no listed file is missing.
        if (seen.Count != manifest.Files.Count) return null;
        return new InstallRecord(manifest.Product, manifest.Version, manifest.Platform,
            artifact.Id, artifact.Signature, files);
    }

    /// <summary>Liest das Verzeichnis einer installierten Version.</summary>
    public static InstallRecord? ReadRecord(string directory)
    {
        try
        {
            var path = Path.Combine(directory, ".dalrenia-install.json");
            // Returns null for a missing file, bad JSON or I/O errors; other exceptions propagate.
            return File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), UpdateJsonContext.Default.InstallRecord)
                : null;
        }
        catch (Exception e) when (e is JsonException or IOException) { return null; }
    }

    public static void TryDelete(string directory)
    {
        try
        {
            // A missing folder is a no-op; I/O and access errors are ignored.
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns 0 for a total of zero or less and clamps the result to 0 to 1; example: 30 of 120
    /// gives 0.25.
    /// </summary>
    private static double Fraction(long done, long total) => total > 0 ? Math.Clamp((double)done / total, 0, 1) : 0;

    // Meldet das Laufwerk keinen freien Platz, wird die Prüfung übersprungen (großzügiger Wert),
    // damit der Installer auch in solchen Umgebungen läuft.
    private static long FreeBytes(string path)
    {
        try
        {
            // The folder is created first so that its full path resolves; Path.GetPathRoot then
            // selects the drive to query.
            Directory.CreateDirectory(path);
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return long.MaxValue;
        }
    }

    /// <summary>
    /// Calls the delegate directly on the reporting thread.
    /// </summary>
    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
