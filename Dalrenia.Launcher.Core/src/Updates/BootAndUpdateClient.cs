/*
 * Contracts for running an external process with arguments and environment variables, and for
 * querying update information and downloading files per product, channel and platform, with an
 * optional access token.
 */
namespace Dalrenia.Launcher.Core.Updates;

public interface IBootProcessRunner
{
    int Run(string executable, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment);
}

public interface IUpdateClient
{
    Task<(UpdateInfo, string)> GetAsync(string product, string channel, string platform,
        string? accessToken, CancellationToken ct);

    Task<string> DownloadAsync(string url, string? accessToken, string target, long expectedSize,
        string sha256, IProgress<DownloadProgress>? progress, CancellationToken ct);
}
