/*
 * Checks the Bootstrapper against a scratch install. Install writes launcher folders and an
 * install state, Runner records each start and answers with an exit code from its delegate, and
 * Clock lets a test move time. The tests cover restarting, falling back after crashes, the exit
 * codes for a missing installation and for a missing entry executable, and InstallFrom copying a
 * new version in.
 */
using System.Text.Json.Nodes;
using Dalrenia.Launcher.Core.Updates;

namespace Dalrenia.Tests;

public sealed class BootstrapperTests : IDisposable
{
    private readonly Scratch _scratch = new();
    private readonly InstallLayout _layout;

    public BootstrapperTests() => _layout = new InstallLayout(_scratch["root"]);

    public void Dispose() => _scratch.Dispose();

    /// <summary>
    /// Each version folder gets a file with the entry name whose text is the version, and the state
    /// names current and previous. OfType drops a null previous.
    /// </summary>
    private void Install(string current, string? previous = null)
    {
        foreach (var version in new[] { current, previous }.OfType<string>())
        {
            Directory.CreateDirectory(_layout.LauncherDirectory(version));
            File.WriteAllText(Path.Combine(_layout.LauncherDirectory(version), "DalreniaLauncher.exe"), version);
        }
        var state = new InstallState();
        state.Launcher.Current = current;
        state.Launcher.Previous = previous;
        state.Save(_layout.Root);
    }

    [Fact]
    public void Run_HandsOnArgumentsAndEnvironment_RestartsOn75_AndReturnsTheExitCode()
    {
        Install("1.0.0");
        var clock = new Clock();
        // Each run moves the clock forward one minute from a start whose minute is zero. The first
        // call sees minute 1 and returns 75, the second sees minute 2 and returns 7, so Run must
        // start again after 75 and return 7.
        var runner = new Runner(_ =>
        {
            clock.Now += TimeSpan.FromMinutes(1);
            return clock.Now.Minute == 1 ? 75 : 7;
        });

        Assert.Equal(7, new Bootstrapper(_layout, runner, clock).Run(["--x", "a b"]));

        Assert.Equal(2, runner.Calls.Count);
        // The second call must carry the same arguments, including the one with a space, and both
        // environment variables.
        var (executable, arguments, environment) = runner.Calls[1];
        Assert.Equal(Path.Combine(_layout.LauncherDirectory("1.0.0"), "DalreniaLauncher.exe"), executable);
        Assert.Equal(["--x", "a b"], arguments);
        Assert.Equal("1", environment["DALRENIA_BOOTSTRAPPER"]);
        Assert.Equal(_layout.Root, environment["DALRENIA_INSTALL_ROOT"]);
        // The run that returned 75 must leave no crash entry.
        Assert.Empty(InstallState.Load(_layout.Root)!.LauncherCrashes);
    }

    [Fact]
    public void Run_TwoQuickCrashes_FallBackToPreviousAndBlockTheFailedVersion()
    {
        Install("1.1.0", previous: "1.0.0");
        // 1.1.0 fails every time and 1.0.0 succeeds, so three calls are expected: two on 1.1.0,
        // then one on 1.0.0.
        var runner = new Runner(executable => executable.Contains("1.1.0") ? 1 : 0);
        var bootstrapper = new Bootstrapper(_layout, runner);

        Assert.Equal(0, bootstrapper.Run([]));

        Assert.Equal(3, runner.Calls.Count);
        var state = InstallState.Load(_layout.Root)!;
        Assert.Equal("1.0.0", state.Launcher.Current);
        Assert.Null(state.Launcher.Previous);
        // After the fallback, the failed version is blocked and previous is cleared, so nothing is
        // left to fall back to.
        Assert.Equal(["1.1.0"], state.Launcher.Blocked);
        Assert.Contains(bootstrapper.Notes, note => note.Contains("zurück auf 1.0.0"));
    }

    [Fact]
    public void Run_WithoutInstallationGives2_AndAMissingEntryWithoutPreviousGives3()
    {
        var runner = new Runner(_ => 0);
        // With no state saved yet, Run returns 2.
        Assert.Equal(2, new Bootstrapper(_layout, runner).Run([]));

        Install("1.0.0");
        // The state names 1.0.0, but its entry file is gone and there is no previous, so Run
        // returns 3 without starting anything.
        File.Delete(Path.Combine(_layout.LauncherDirectory("1.0.0"), "DalreniaLauncher.exe"));
        Assert.Equal(3, new Bootstrapper(_layout, runner).Run([]));
        Assert.Empty(runner.Calls);
    }

    [Fact]
    public void InstallFrom_CopiesTheFolder_DropsTheGamePath_CopiesTheBootstrapper_AndKeepsThePrevious()
    {
        Install("1.0.0");
        // Creating source/sub also creates source, whose path Parent then gives.
        var source = Directory.CreateDirectory(_scratch["source/sub"]).Parent!.FullName;
        File.WriteAllText(Path.Combine(source, "DalreniaLauncher.exe"), "neu");
        File.WriteAllText(Path.Combine(source, "Dalrenia.exe"), "bootstrapper");
        File.WriteAllText(Path.Combine(source, "sub", "data.txt"), "daten");
        // The config holds a gameExecutable that must not reach the installed copy, next to a
        // language setting that must.
        File.WriteAllText(Path.Combine(source, "launcher.config.json"), """{"gameExecutable":"C:\\dev\\game.exe","language":"de"}""");

        Bootstrapper.InstallFrom(source, _layout, "1.2.0");

        var installed = _layout.LauncherDirectory("1.2.0");
        Assert.Equal("daten", File.ReadAllText(Path.Combine(installed, "sub", "data.txt")));
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(installed, "launcher.config.json")))!.AsObject();
        Assert.False(settings.ContainsKey("gameExecutable"));
        Assert.Equal("de", (string?)settings["language"]);
        Assert.Equal("bootstrapper", File.ReadAllText(_layout.Bootstrapper));
        var state = InstallState.Load(_layout.Root)!;
        // The version installed before becomes previous.
        Assert.Equal(("1.2.0", "1.0.0"), (state.Launcher.Current, state.Launcher.Previous));
    }

    private sealed class Runner(Func<string, int> run) : IBootProcessRunner
    {
        /// <summary>
        /// Arguments and environment are stored as passed, so the assertions see exactly what Run
        /// handed over.
        /// </summary>
        public List<(string, IReadOnlyList<string>, IReadOnlyDictionary<string, string>)> Calls { get; } = [];

        public int Run(string executable, IReadOnlyList<string> arguments, IReadOnlyDictionary<string, string> environment)
        {
            Calls.Add((executable, arguments, environment));
            return run(executable);
        }
    }

    /// <summary>
    /// GetUtcNow reads a settable value, so time moves only when a test changes Now.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
