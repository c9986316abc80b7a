/*
 * Checks PackageInstaller with packages built on the spot. Package zips two files and writes a
 * manifest that lists their sizes and SHA-256 hashes along with the zip's own hash and size. It
 * then signs the manifest with a key made for each test. Install hands the artifact to an
 * installer that trusts only that key's public part, and whose download step, CopyClient, copies
 * the local zip. The tests expect a good package to be unpacked with file modes and an install
 * record, and four kinds of bad package to be refused without leaving files behind.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Dalrenia.Launcher.Core.Updates;

namespace Dalrenia.Tests;

public sealed class PackageInstallerTests : IDisposable
{
    private readonly Scratch _scratch = new();
    private readonly InstallLayout _layout;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public PackageInstallerTests() => _layout = new InstallLayout(_scratch["root"]);

    public void Dispose()
    {
        _key.Dispose();
        _scratch.Dispose();
    }

    private string Target => _layout.LauncherDirectory("1.0.0");

    /// <summary>Ein Paket mit zwei Dateien; <paramref name="undeclared"/> kommt ins Zip, nicht ins Manifest.</summary>
    private UpdateArtifact Package(string product = "launcher", string? undeclared = null)
    {
        var zipPath = _scratch["package.zip"];
        // Every call reuses the same path, and zip creation fails on an existing file, so the old
        // one is deleted first.
        File.Delete(zipPath);
        var contents = new Dictionary<string, string> { ["DalreniaLauncher"] = "#!/bin/sh\n", ["data/Info.txt"] = "Hallo" };
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // Without undeclared, the appended pair has an empty name and is filtered out, so only
            // the two declared files are zipped.
            foreach (var (name, text) in contents.Append(new(undeclared ?? "", "")).Where(c => c.Key != ""))
            {
                var entry = zip.CreateEntry(name);
                // Octal 755 in the upper 16 bits of the external attributes is the Unix mode
                // rwxr-xr-x.
                entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(text);
            }
        }
        // Length counts characters, which equals the byte count here only because both texts are
        // ASCII.
        var files = contents.Select(c => new ReleaseFile(c.Key, c.Value.Length,
            Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(c.Value))))).ToList();
        var sha = ReleasePaths.Sha256OfFile(zipPath);
        var size = new FileInfo(zipPath).Length;
        // The manifest ties itself to the zip by its hash and size. The total is the sum of the
        // declared file sizes, 10 + 5 = 15.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(
            new ReleaseManifest(product, "1.0.0", "linux-x64", sha, size, files.Sum(f => f.Size), files),
            UpdateJsonContext.Default.ReleaseManifest);
        return new UpdateArtifact("a1", zipPath, size, sha, manifest,
            Convert.ToBase64String(_key.SignData(manifest, HashAlgorithmName.SHA256)));
    }

    private Task<string?> Install(UpdateArtifact artifact) =>
        new PackageInstaller(_layout, new CopyClient(), [_key.ExportSubjectPublicKeyInfo()])
            .InstallAsync("launcher", "1.0.0", "linux-x64", artifact, string.Empty, Target, null, CancellationToken.None);

    [Fact]
    public async Task InstallAsync_UnpacksAGoodPackage_WithModesAndRecord()
    {
        var artifact = Package();

        Assert.Null(await Install(artifact));

        Assert.Equal("Hallo", File.ReadAllText(Path.Combine(Target, "data", "Info.txt")));
        // Unix modes exist only outside Windows, so the execute bit is checked only there.
        if (!OperatingSystem.IsWindows())
            Assert.True(File.GetUnixFileMode(Path.Combine(Target, "DalreniaLauncher")).HasFlag(UnixFileMode.UserExecute));
        var record = PackageInstaller.ReadRecord(Target)!;
        Assert.Equal(("launcher", "1.0.0", "a1"), (record.Product, record.Version, record.ArtifactId));
        Assert.Equal(2, record.Files.Count);
        // The downloaded zip must be gone from the downloads folder after a successful install.
        Assert.Empty(Directory.GetFiles(_layout.Downloads));
    }

    [Fact]
    public async Task InstallAsync_RejectsBadSignatureOtherProductWrongHashAndUndeclaredEntries_WithoutAFolder()
    {
        // This signature has the right form, but the key never made it.
        var forged = Package() with { Signature = Convert.ToBase64String(new byte[64]) };
        Assert.Equal("signature_invalid", await Install(forged));

        // The signature is valid, but the manifest names a different product from the one being
        // installed.
        Assert.Equal("manifest_invalid", await Install(Package(product: "game")));

        var tampered = Package();
        // One extra byte moves the zip's hash away from the manifest's value, and the download
        // must not be kept.
        File.AppendAllText(tampered.PackageUrl, "x");
        Assert.Equal("hash_mismatch", await Install(tampered));
        Assert.Empty(Directory.GetFiles(_layout.Downloads));

        // The extra entry is not in the manifest, so installing fails with hash_mismatch, and no
        // version folder, finished or partial, may remain.
        Assert.Equal("hash_mismatch", await Install(Package(undeclared: "evil.sh")));
        Assert.False(Directory.Exists(Target));
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(Target)!));
    }

    /// <summary>Der Download ist hier eine Kopie der lokalen Paketdatei.</summary>
    private sealed class CopyClient : IUpdateClient
    {
        public Task<(UpdateInfo, string)> GetAsync(string product, string channel, string platform,
            string? accessToken, CancellationToken ct) => throw new NotSupportedException();

        public Task<string> DownloadAsync(string url, string? accessToken, string target, long expectedSize,
            string sha256, IProgress<DownloadProgress>? progress, CancellationToken ct)
        {
            // The url is a local path here. overwrite matters because the same target can be
            // copied to again.
            File.Copy(url, target, overwrite: true);
            return Task.FromResult<string>(null!);
        }
    }
}
