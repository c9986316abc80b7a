using System.Security.Cryptography;

namespace Dalrenia.Launcher.Core.Updates;

/// <summary>Öffentliche Schlüssel (ECDSA P-256, SubjectPublicKeyInfo), denen Update-Manifeste vertrauen.</summary>
public static class TrustedKeys
{
    /// <summary>Entwicklungsschlüssel; die private Hälfte liegt beim Ersatz-Backend in <c>stubs/Backend</c>.</summary>
    private const string Development =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELdmnA2RTcoGqlWpJUkZY6+hNGaaXjKLBWuAX1rKGfger6pWI50qr/kuYbqyGWAiWIVTt/Jwi+ezIP1fLu6NhiA==";

    /// <summary>Ohne Datei die eingebauten Schlüssel, sonst die der Datei (Base64, einer je Zeile).</summary>
    public static IReadOnlyList<byte[]> Load(string? file) =>
        (file is null ? [Development] : File.ReadAllLines(file))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => Convert.FromBase64String(line.Trim()))
            .ToList();

    /// <summary>Wahr, wenn einer der Schlüssel die Signatur (Base64, IEEE P1363) über die Bytes bestätigt.</summary>
    public static bool Verify(byte[] data, string signature, IReadOnlyList<byte[]> keys)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(signature); }
        catch (FormatException) { return false; }

        foreach (var key in keys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(key, out _);
                if (ecdsa.VerifyData(data, raw, HashAlgorithmName.SHA256)) return true;
            }
            catch (CryptographicException) { }
        }
        return false;
    }
}
