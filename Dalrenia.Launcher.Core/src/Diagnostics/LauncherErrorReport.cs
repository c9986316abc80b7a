/*
 * Immutable records that batch launcher errors under one source, version and platform; each item
 * carries its own version, an occurrence count, and FirstSeenMs/LastSeenMs long timestamps.
 */
using System.Collections.Generic;

namespace Dalrenia.Launcher.Core.Diagnostics;

public sealed record LauncherErrorItem(
    string Kind,
    string Type,
    string Message,
    string Stack,
    int Count,
    long FirstSeenMs,
    long LastSeenMs,
    string Version);

public sealed record LauncherErrorReport(
    string Source,
    string Version,
    string Platform,
    IReadOnlyList<LauncherErrorItem> Errors);
