/*
 * Runs the setup, download, bootstrapper and single-instance paths against real processes. These
 * are a backend program started on a free port that serves the files folder, and launcher builds
 * copied from the test output. The constructor fills that folder and points the Linux integration
 * at a scratch data folder. Backend starts the server and waits for it, and Setup wires a
 * SetupRunner with an UpdateClient for one backend url. The tests in this collection run one after
 * another, since they share processes and the user's instance endpoint.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Dalrenia.Launcher.Core.Instance;
using Dalrenia.Launcher.Core.Setup;
using Dalrenia.Launcher.Core.Updates;

namespace Dalrenia.Tests;

/// <summary>Die Jobs gegen die Stand-ins in stubs/: Backend und Launcher laufen als eigene Prozesse.</summary>
[Collection("Prozesse")]
public sealed class EndToEndTests : IDisposable
{
    private readonly Scratch _scratch = new();
    private readonly InstallLayout _layout;
    private readonly LinuxIntegration _integration;
    private readonly HttpClient _http = new();

    public EndToEndTests()
    {
        _layout = new InstallLayout(_scratch["root"]);
        // Only XDG_DATA_HOME gets an answer, a scratch folder, so the desktop entries are written
        // below the scratch folder.
        _integration = new LinuxIntegration([], name => name == "XDG_DATA_HOME" ? _scratch["share"] : null);
        // The launcher stand-in's build output plus a bootstrapper file, as a launcher package holds them.
        var files = Directory.CreateDirectory(_scratch["files"]).FullName;
        foreach (var name in new[] { "DalreniaLauncher", "DalreniaLauncher.dll", "DalreniaLauncher.deps.json",
                     "DalreniaLauncher.runtimeconfig.json", "Dalrenia.Launcher.Core.dll" })
            File.Copy(Started.Program(name), Path.Combine(files, name));
        // The bootstrapper file holds only a short text, which the tests compare after installing.
        File.WriteAllText(Path.Combine(files, "Dalrenia.exe"), "bootstrapper");
    }

    public void Dispose()
    {
        _http.Dispose();
        _scratch.Dispose();
    }

    private (Started Process, string Url) Backend(params string[] options)
    {
        var port = Started.FreePort();
        // Every backend serves version 1.0.0 from the files folder; extra options such as --key
        // are appended.
        var backend = new Started("Backend", ["--port", $"{port}", "--files", _scratch["files"], "--version", "1.0.0", .. options]);
        // Blocks until the ready line appears, at most about 20 seconds, so no request goes to a
        // port that is not yet listening.
        backend.WaitFor("Backend bereit");
        return (backend, $"http://127.0.0.1:{port}");
    }

    private Task<SetupResult> Setup(string url, string channel = "stable") =>
        new SetupRunner(_layout, new UpdateClient(_http, url), TrustedKeys.Load(null), _integration)
            .RunAsync(new SetupConfig { BackendUrl = url, Channel = channel }, null, CancellationToken.None);

    [Fact]
    public async Task Setup_InstallsTheBackendsRelease_AndItsExecutableStarts()
    {
        var (backend, url) = Backend();
        using var _ = backend;

        var result = await Setup(url);

        // The error text is the assertion message, so a failing setup shows its code.
        Assert.True(result.Ok, result.Error);
        Assert.Equal(("1.0.0", true), (result.Version, result.Integrated));
        Assert.Equal("1.0.0", InstallState.Load(_layout.Root)!.Launcher.Current);
        Assert.Equal("bootstrapper", File.ReadAllText(_layout.Bootstrapper));
        Assert.Contains(_layout.Root, File.ReadAllText(_integration.DesktopFile));
        // The executable that setup reports must run and echo its argument, which shows the
        // installed files start.
        using var launcher = new Started(result.Executable!, ["eins"]);
        Assert.Equal(0, launcher.Exit());
        Assert.Contains("Launcher gestartet: [eins]", launcher.Output);
    }

    [Fact]
    public async Task Download_ResumesAPartFileWithARangeRequest()
    {
        var (backend, url) = Backend();
        using var _ = backend;
        var client = new UpdateClient(_http, url);
        var (info, error) = await client.GetAsync("launcher", "stable", RuntimeInformation.RuntimeIdentifier, null, CancellationToken.None);
        Assert.Null(error);
        var whole = _scratch["whole.zip"];
        // Null means success; the whole download serves as the reference copy.
        Assert.Null(await client.DownloadAsync(info.Artifact.PackageUrl, null, whole, info.Artifact.Size, info.Artifact.Sha256, null, CancellationToken.None));

        // A prefix the package does not hold shows that only the rest was fetched.
        var half = (int)(info.Artifact.Size / 2);
        var part = _scratch["part"];
        // Trace: for a package of 1000 bytes, half is 500, so the part file holds 500 zero bytes
        // and the resume asks for bytes=500-.
        File.WriteAllBytes(part, new byte[half]);
        Assert.Null(await client.DownloadAsync(info.Artifact.PackageUrl, null, part, info.Artifact.Size, info.Artifact.Sha256, null, CancellationToken.None));

        var resumed = File.ReadAllBytes(part);
        Assert.Equal(new byte[half], resumed[..half]);
        Assert.Equal(File.ReadAllBytes(whole)[half..], resumed[half..]);
    }

    [Fact]
    public async Task Setup_RefusesAForeignSignature_AndNamesAnUnknownChannel()
    {
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(_scratch["foreign.pem"], foreign.ExportPkcs8PrivateKeyPem());
        // The backend signs with a newly made key that the trusted keys do not contain.
        var (backend, url) = Backend("--key", _scratch["foreign.pem"]);
        using var _ = backend;

        Assert.Equal("signature_invalid", (await Setup(url)).Error);
        // A rejected signature leaves no version folder behind.
        Assert.False(Directory.Exists(_layout.LauncherDirectory("1.0.0")));
        // The channel error is the backend's own code, which GetAsync passes through.
        Assert.Equal("unknown_channel", (await Setup(url, "nightly")).Error);
    }

    [Fact]
    public void Program_StartsTheInstalledLauncher_WithArgumentsAndVariables_AndReturnsItsExitCode()
    {
        Bootstrapper.InstallFrom(_scratch["files"], _layout, "1.0.0");
        // As setup writes it; InstallFrom keeps the state's default platform.
        var state = InstallState.Load(_layout.Root)!;
        // The state is saved again so that the started program finds this machine's runtime
        // identifier in it.
        state.Platform = RuntimeInformation.RuntimeIdentifier;
        state.Save(_layout.Root);

        // DALRENIA_STUB_EXIT makes the launcher end with 5, which the program must return as its
        // own exit code.
        using var program = new Started("Dalrenia", ["eins", "zwei drei"],
            new Dictionary<string, string> { ["DALRENIA_INSTALL_ROOT"] = _layout.Root, ["DALRENIA_STUB_EXIT"] = "5" });

        Assert.Equal(5, program.Exit());
        Assert.Contains("Launcher gestartet: [eins] [zwei drei]", program.Output);
        Assert.Contains("DALRENIA_BOOTSTRAPPER=1", program.Output);
        Assert.Contains("DALRENIA_INSTALL_ROOT=" + _layout.Root, program.Output);
    }

    [Fact]
    public void ActivateRunning_IsNullAtOnceWithoutALauncher_AndHandsTheArgumentsToAStayingOne()
    {
        var platform = LocalInstancePlatform.ForCurrentUser();
        var clock = Stopwatch.StartNew();
        // With no launcher running, the call must return null within a second.
        Assert.Null(SingleInstance.ActivateRunning(platform, ["eins"], 8));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(1));

        // DALRENIA_STUB_STAY keeps this launcher running, so it can receive the handover before it
        // is killed on dispose.
        using var launcher = new Started("DalreniaLauncher", [], new Dictionary<string, string> { ["DALRENIA_STUB_STAY"] = "1" });
        launcher.WaitFor("Launcher wartet");

        // The answer carries the running launcher's process ID. The launcher then prints the
        // arguments it received, with the argument containing a space kept whole.
        Assert.Equal(launcher.Id, SingleInstance.ActivateRunning(platform, ["eins", "zwei drei"], 3)?.ProcessId);
        launcher.WaitFor("Übergeben: [eins] [zwei drei]");
    }

    [Fact]
    public void Uninstall_RemovesIntegrationInstallFilesAndSession()
    {
        Bootstrapper.InstallFrom(_scratch["files"], _layout, "1.0.0");
        _integration.Install(_layout, "1.0.0");
        var session = Directory.CreateDirectory(_scratch["session"]).FullName;
        // An open error file sits in the session folder; uninstall must delete the whole folder.
        File.WriteAllText(Path.Combine(session, "fehler-offen.json"), "[]");

        SetupRunner.Uninstall(_layout, _integration, session);

        Assert.False(File.Exists(_integration.DesktopFile));
        Assert.False(Directory.Exists(session));
        // The install root must still exist and be empty afterwards.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_layout.Root));
    }
}
