/*
 * Checks small rules on their own. These are version parsing and ordering, reading the setup
 * config from an executable's trailer or an app bundle, and filtering the bootstrapper's own
 * command-line options. They also cover the error reporter's grouping and scrubbing, the install
 * lock's waiting and fallback, and the Linux desktop entry. Each test uses its own scratch folder,
 * and time and sleeping are passed in as delegates, so no test really waits.
 */
using System.Text;
using Dalrenia.Launcher.Core.Diagnostics;
using Dalrenia.Launcher.Core.Setup;
using Dalrenia.Launcher.Core.Updates;
using Dalrenia.Launcher.Core.Versioning;

namespace Dalrenia.Tests;

public sealed class RulesTests : IDisposable
{
    private readonly Scratch _scratch = new();

    public void Dispose() => _scratch.Dispose();

    [Fact]
    public void GameVersion_ParsesCoreAndSuffix_OrdersByCoreAlone_AndRejectsTheRest()
    {
        Assert.True(GameVersion.TryParse("1.4.2-beta.2", out var beta));
        Assert.Equal("1.4.2-beta.2", beta.ToString());
        Assert.True(GameVersion.TryParse("1.10.0", out var later));
        // Each part is compared as a number, so 1.10.0 is later than 1.4.2.
        Assert.True(later > beta);
        Assert.True(GameVersion.TryParse("1.4.2", out var release));
        // The suffix is ignored for ordering and equality, so 1.4.2-beta.2 equals 1.4.2, while
        // ToString still keeps the suffix.
        Assert.Equal(release, beta);

        // Rejected inputs: fewer or more than three parts, a non-digit, a sign or prefix, an empty
        // suffix, a trailing space, and anything after a plus.
        foreach (var bad in new[] { null, "", "1.4", "1.4.2.1", "1.4.x", "-1.4.2", "1.4.2-", "1.4.2 ", "v1.4.2", "1.4.2+abc" })
            Assert.False(GameVersion.TryParse(bad, out _), bad);
    }

    [Fact]
    public void SetupConfig_ReadsTheExecutableTrailerAndTheBundle_AndNothingElse()
    {
        var json = Encoding.UTF8.GetBytes("""{"backendUrl":"http://127.0.0.1:1","product":"launcher"}""");
        var executable = _scratch["Dalrenia.exe"];
        // The trailer layout: program bytes, then the JSON, then its length as four bytes from
        // BitConverter, then the eight-byte marker at the very end.
        File.WriteAllBytes(executable, [.. "MZ programm"u8, .. json, .. BitConverter.GetBytes(json.Length), .. "DALRCFG1"u8]);
        var config = SetupConfig.ReadFrom(executable)!;
        // The JSON names no channel, so the channel falls back to stable.
        Assert.Equal(("http://127.0.0.1:1", "stable"), (config.BackendUrl, config.Channel));

        var bundle = Directory.CreateDirectory(_scratch["Dalrenia.app/Contents/MacOS"]).FullName;
        Directory.CreateDirectory(_scratch["Dalrenia.app/Contents/Resources"]);
        File.WriteAllText(_scratch["Dalrenia.app/Contents/Resources/setup.json"], """{"backendUrl":"http://b","channel":"beta"}""");
        File.WriteAllText(Path.Combine(bundle, "Dalrenia"), "programm");
        // For an executable in Contents/MacOS, the config comes from setup.json in the sibling
        // Resources folder.
        Assert.Equal("beta", SetupConfig.ReadFromBundle(Path.Combine(bundle, "Dalrenia"))!.Channel);

        File.WriteAllText(executable, "MZ nur ein Programm ohne Anhang");
        // Without the marker at the end there is no config, and a file outside a bundle has no
        // setup.json either.
        Assert.Null(SetupConfig.ReadFrom(executable));
        Assert.Null(SetupConfig.ReadFromBundle(executable));
        // A config without backendUrl is rejected.
        Assert.Null(SetupConfig.Parse("""{"channel":"beta"}"""u8.ToArray()));
    }

    [Fact]
    public void LauncherArguments_DropsTheBootstrappersOwnOptionsAndTheirValues()
    {
        // --setup and --channel take the following value with them, --console stands alone, and
        // everything else passes through in order.
        Assert.Equal(["--preview", "spiel starten"], Dalrenia.Launcher.Boot.Setup.LauncherArguments(
            ["--setup", "http://x", "--preview", "--channel", "beta", "--console", "spiel starten"]));
        // A trailing --setup without a value is dropped as well.
        Assert.Empty(Dalrenia.Launcher.Boot.Setup.LauncherArguments(["--console", "--setup"]));
    }

    [Fact]
    public void ErrorReporter_CountsRepeats_AndScrubsSecrets()
    {
        var now = DateTimeOffset.FromUnixTimeMilliseconds(1000);
        // Time comes from the delegate, so changing now changes what the reporter records.
        var reporter = new LauncherErrorReporter(_scratch.Path, "1.0.0", "linux-x64", () => now);
        reporter.Capture(new InvalidOperationException("Anmeldung mit password=hunter22 und Bearer abcdefgh12345 fehlgeschlagen"));
        now = now.AddSeconds(5);
        // The same exception type and message five seconds later gives one entry with count 2,
        // first seen at 1000 ms and last seen at 6000 ms.
        reporter.Capture(new InvalidOperationException("Anmeldung mit password=hunter22 und Bearer abcdefgh12345 fehlgeschlagen"));
        // A different exception with kind crash gets its own entry.
        reporter.Capture(new IOException("anderer Fehler"), "crash");

        var text = File.ReadAllText(_scratch["fehler-offen.json"]);
        Assert.DoesNotContain("hunter22", text);
        Assert.DoesNotContain("abcdefgh12345", text);
        var items = System.Text.Json.JsonSerializer.Deserialize<List<System.Text.Json.Nodes.JsonObject>>(text)!;
        Assert.Equal(2, items.Count);
        Assert.Equal((2, 1000L, 6000L), ((int)items[0]["count"]!, (long)items[0]["firstSeenMs"]!, (long)items[0]["lastSeenMs"]!));
        Assert.Equal("crash", (string?)items[1]["kind"]);
        // The key=value secret becomes [redacted] and the bearer value becomes [token].
        Assert.Equal("token=[redacted] Bearer [token]", Redactor.Redact("token=geheim99 Bearer abcdefgh12345"));
    }

    [Fact]
    public void InstallLock_IsExclusive_GivesUpWhenTheLauncherOpens_AndProceedsAfterTheAttempts()
    {
        var root = _scratch["root"];
        // While no one holds the lock, the first caller gets it as a FileStream.
        using var first = InstallLock.Wait(root, () => false);
        Assert.IsType<FileStream>(first);

        var sleeps = 0;
        // The lock is taken, and the check reports an open launcher after one sleep, so waiting
        // stops with null.
        Assert.Null(InstallLock.Wait(root, () => sleeps == 1, _ => sleeps++));
        // With the check never true, two sleeps use up both attempts. Wait then returns a
        // disposable that is not the file, so the caller goes on without the lock, and sleeps ends
        // at 1 + 2 = 3.
        using var fallback = InstallLock.Wait(root, () => false, _ => sleeps++, maxAttempts: 2);
        Assert.NotNull(fallback);
        Assert.IsNotType<FileStream>(fallback);
        Assert.Equal(3, sleeps);

        first!.Dispose();
        // Once the first holder is disposed, the file lock can be taken again.
        using var again = InstallLock.Wait(root, () => false);
        Assert.IsType<FileStream>(again);
    }

    [Fact]
    public void LinuxIntegration_WritesAQuotedDesktopEntry_AndRemovesIt()
    {
        var integration = new LinuxIntegration([], name => name == "XDG_DATA_HOME" ? _scratch["share"] : null);
        // A root with a space shows how Exec is quoted.
        var layout = new InstallLayout(_scratch["mein Spiel"]);

        integration.Install(layout, "1.2.0");

        var entry = File.ReadAllText(integration.DesktopFile);
        Assert.Equal(_scratch["share/applications/dalrenia.desktop"], integration.DesktopFile);
        // Exec puts quotes around the bootstrapper path, while Path is written without them.
        Assert.Contains($"Exec=\"{layout.Bootstrapper}\"\n", entry);
        Assert.Contains($"Path={layout.Root}\n", entry);
        Assert.Contains("X-Dalrenia-Version=1.2.0\n", entry);
        // With an empty first argument, no icon file is written.
        Assert.False(File.Exists(integration.IconFile));
        integration.Remove(layout);
        Assert.False(File.Exists(integration.DesktopFile));
    }
}
