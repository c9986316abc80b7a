/*
 * Talks to the update backend over the shared HttpClient. GetAsync asks for the released version
 * of one product, channel and platform; DownloadAsync writes a package to a file and resumes from
 * what is already there. Both build requests through Request, which resolves paths against the
 * backend base and adds a bearer token when one is given. Both map 401 and 403 to "unauthorized"
 * through Refused. Results are an error code string that is null on success; GetAsync pairs it
 * with an UpdateInfo that is null whenever the code is set.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dalrenia.Launcher.Core.Updates;

/// <summary>
/// Fragt den Update-Server nach der freigegebenen Version und lädt Pakete, auch fortgesetzt.
/// Fehler kommen als Code aus <see cref="UpdateErrors"/> zurück, oder als Code des Servers.
/// </summary>
public sealed class UpdateClient(HttpClient http, string backendUrl) : IUpdateClient
{
    private readonly Uri _backend = new(backendUrl.TrimEnd('/') + "/");

    /// <summary>Die Antwort des Servers: entweder eine Version mit Paket oder ein Fehlercode.</summary>
    public sealed record RawInfo(
        string? Version,
        string? Id,
        string? PackageUrl,
        long Size,
        string? Sha256,
        byte[]? Manifest,
        string? Signature,
        string? Error = null);

    public async Task<(UpdateInfo, string)> GetAsync(string product, string channel, string platform,
        string? accessToken, CancellationToken ct)
    {
        using var request = Request(
            $"releases/{Uri.EscapeDataString(product)}/{Uri.EscapeDataString(channel)}/{Uri.EscapeDataString(platform)}",
            accessToken);
        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // This check runs before the body is read, so a refused request never turns into a
            // parse error.
            if (Refused(response)) return (null!, "unauthorized");
            RawInfo? raw;
            try { raw = await response.Content.ReadFromJsonAsync(UpdateJsonContext.Default.RawInfo, ct).ConfigureAwait(false); }
            catch (JsonException) { raw = null; }

            // An error code in the body wins over the status code, so a failing response with a
            // JSON error passes the server's own code through. A failing response without one
            // becomes "unreachable".
            if (raw?.Error is { } code) return (null!, code);
            if (!response.IsSuccessStatusCode) return (null!, "unreachable");
            // A successful body that is not JSON leaves raw null and also lands here. Size is not
            // required, so a missing size arrives as 0.
            if (raw is not { Version: not null, Id: not null, PackageUrl: not null, Sha256: not null, Manifest: not null, Signature: not null })
                return (null!, "manifest_invalid");
            return (new UpdateInfo(raw.Version, new UpdateArtifact(
                raw.Id, raw.PackageUrl, raw.Size, raw.Sha256, raw.Manifest, raw.Signature)), null!);
        }
        catch (HttpRequestException) { return (null!, "unreachable"); }
    }

    /// <summary>
    /// Setzt eine vorhandene Teildatei mit einer Range-Anfrage fort; antwortet der Server mit dem
    /// ganzen Paket, beginnt die Datei neu. Größe und Prüfsumme prüft der Aufrufer.
    /// </summary>
    public async Task<string> DownloadAsync(string url, string? accessToken, string target, long expectedSize,
        string sha256, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // Trace with expectedSize 1000: a 400-byte file sends Range bytes=400-, a 1000-byte file
        // returns at once without any request, and a 1200-byte file is treated as empty and
        // fetched whole.
        var existing = File.Exists(target) ? new FileInfo(target).Length : 0L;
        if (existing == expectedSize) return null!;
        if (existing > expectedSize) existing = 0;

        using var request = Request(url, accessToken);
        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
        try
        {
            // ResponseHeadersRead lets the body stream into the file instead of first being
            // buffered in memory.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (Refused(response)) return "unauthorized";
            if (!response.IsSuccessStatusCode) return "unreachable";
            // A 200 answer to a range request carries the whole package, so the offset is dropped
            // and FileMode.Create below truncates the old part.
            if (response.StatusCode != HttpStatusCode.PartialContent) existing = 0;

            await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var output = new FileStream(target, existing > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 1 << 16, useAsync: true);
            var buffer = new byte[1 << 16];
            var done = existing;
            var clock = Stopwatch.StartNew();
            int read;
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                // The speed counts only the bytes of this attempt. The 0.001-second floor keeps
                // the first report from dividing by zero.
                progress?.Report(new DownloadProgress(done, expectedSize,
                    (done - existing) / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));
            }
            // Null means the bytes were written; it does not mean that size or hash match.
            return null!;
        }
        // The part file stays, so the next attempt resumes it.
        catch (Exception exception) when (exception is HttpRequestException or HttpIOException) { return "unreachable"; }
    }

    private HttpRequestMessage Request(string url, string? accessToken)
    {
        // new Uri(base, url) returns an absolute url unchanged, so package urls from the server
        // may be full addresses or paths under the backend.
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_backend, url));
        if (!string.IsNullOrEmpty(accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    private static bool Refused(HttpResponseMessage response) =>
        response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}
