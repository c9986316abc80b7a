/*
 * Records exceptions as deduplicated entries in a JSON file inside the given directory, after
 * scrubbing token- and password-like substrings and truncating the texts. Capture builds an item,
 * then under a lock reads the stored list, merges the item by type and message, and writes the
 * list back through a temporary file. I/O and access errors while reading or writing are
 * swallowed, and an unreadable JSON file is treated as empty and later overwritten.
 */
using System.Text.RegularExpressions;

namespace Dalrenia.Launcher.Core.Diagnostics;

/// <summary>Sammelt offene Launcher-Fehler.</summary>
public sealed partial class LauncherErrorReporter(
    string directory, string version, string platform,
    Func<DateTimeOffset>? now = null)
{
    private readonly string _file = Path.Combine(directory, "fehler-offen.json");
    private readonly string _version = version, _platform = platform;
    /// <summary>
    /// Injectable clock that defaults to the current UTC time.
    /// </summary>
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    /// <summary>
    /// Serializes read-merge-write within this process only; other processes writing the same file
    /// are not coordinated.
    /// </summary>
    private readonly Lock _lock = new();

    public void Capture(Exception exception, string kind = "exception")
    {
        ArgumentNullException.ThrowIfNull(exception);
        var now = _now().ToUnixTimeMilliseconds();
        // Message is capped at 500 characters and the full ToString at 4000; count starts at 1,
        // with first and last seen both set to now.
        var item = new LauncherErrorItem(kind, exception.GetType().FullName ?? exception.GetType().Name,
            Cut(Scrub(exception.Message), 500), Cut(Scrub(exception.ToString()), 4000), 1, now, now, _version);
        lock (_lock)
        {
            var pending = ReadPending();
            // Entries are matched on type plus the scrubbed, cut message, so messages that differ
            // only after character 499 are merged.
            var index = pending.FindIndex(p => p.Type == item.Type && p.Message == item.Message);
            if (index >= 0) pending[index] = pending[index] with { Count = pending[index].Count + 1, LastSeenMs = now };
            else if (pending.Count < 20) pending.Add(item);
            WritePending(pending);
        }
    }

    private List<LauncherErrorItem> ReadPending()
    {
        try
        {
            if (!File.Exists(_file)) return new List<LauncherErrorItem>();
            return System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(_file),
                LauncherErrorJsonContext.Default.ListLauncherErrorItem) ?? new List<LauncherErrorItem>();
        }
        catch (Exception exception) when (exception is IOException
                                       or System.Text.Json.JsonException or UnauthorizedAccessException)
        { return new List<LauncherErrorItem>(); }
    }

    private void WritePending(List<LauncherErrorItem> pending)
    {
        try
        {
            if (pending.Count == 0) { File.Delete(_file); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var temp = _file + ".tmp";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(pending,
                LauncherErrorJsonContext.Default.ListLauncherErrorItem));
            // Writing to a temporary file and then moving it over the target keeps readers from
            // seeing a half-written file.
            File.Move(temp, _file, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    [GeneratedRegex(@"(eyJ[A-Za-z0-9_-]{6,}\.[A-Za-z0-9_-]{6,}\.[A-Za-z0-9_-]{6,})")] private static partial Regex Jwt();
    [GeneratedRegex(@"(?i)bearer\s+([A-Za-z0-9._~+/=-]{8,})")] private static partial Regex Bearer();
    /// <summary>
    /// Matches a keyword, an optional quote, then ':' or '=' and a value of at least 4 characters
    /// that ends at whitespace, a quote or a delimiter.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:password|passwort|passwd|pwd|secret|geheimnis|token|apikey|api_key|ticket|code)[""']?\s*[:=]\s*[""']?([^\s""',;&}]{4,})")]
    private static partial Regex Named();

    public static string Scrub(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        foreach (var regex in new[] { Jwt(), Bearer(), Named() })
            text = regex.Replace(text, m => m.Value.Replace(m.Groups[1].Value, "[geschwaerzt]",
                StringComparison.Ordinal));
        return text;
    }

    /// <summary>
    /// Keeps max-1 characters plus an ellipsis, so the result is exactly max long; a 600-character
    /// text with max 500 becomes 499 characters plus "…".
    /// </summary>
    private static string Cut(string text, int max) =>
        text.Length <= max ? text : text[..(max - 1)] + "…";
}
