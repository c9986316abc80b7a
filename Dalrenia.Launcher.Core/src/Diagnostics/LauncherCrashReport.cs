/*
 * Immutable records for one launcher crash report: source, version, platform, consent, exception
 * details, and host details held in a nested LauncherCrashSystem.
 */
namespace Dalrenia.Launcher.Core.Diagnostics;

public sealed record LauncherCrashSystem(
    string Os,
    int Cores,
    int RamMb);

public sealed record LauncherCrashReport(
    string Source,
    string Version,
    string Platform,
    string Consent,
    LauncherCrashSystem System,
    string Type,
    string Message,
    string Stack);
