/*
 * Test helpers. Scratch gives each test its own temp folder and paths inside it. Started runs a
 * program from the test output folder and collects its stdout and stderr lines for WaitFor and
 * Output. FreePort picks a loopback port, and ProcessCollection makes the tests that share
 * processes and the instance endpoint run one at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Dalrenia.Tests;

/// <summary>Ein leerer Ordner, der mit dem Test verschwindet.</summary>
public sealed class Scratch : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dalrenia-test-").FullName;

    /// <summary>
    /// The indexer only combines paths and creates nothing, so callers create folders or files
    /// themselves.
    /// </summary>
    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    /// <summary>
    /// The delete is recursive, so everything the test wrote is removed along with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Startet ein Programm aus der Testausgabe (Bootstrapper, Stand-ins) und liest seine Ausgabe mit.</summary>
public sealed class Started : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = [];

    public Started(string program, IEnumerable<string> arguments, IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo(Program(program)) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        _process = Process.Start(start)!;
        // Output events arrive on other threads, so every access to the line list holds its lock.
        // Both streams go into the same list in order of arrival.
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_lines) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public int Id => _process.Id;

    public string Output { get { lock (_lines) return string.Join('\n', _lines); } }

    public static string Program(string name) => System.IO.Path.Combine(AppContext.BaseDirectory, name);

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system choose a free port. The listener is released at the end, so the
        // backend can bind that port.
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Wartet höchstens 20 s auf eine Zeile, die den Text enthält.</summary>
    public void WaitFor(string text)
    {
        // 200 polls of 100 ms give the 20-second limit. The Contains afterwards fails the test and
        // shows the output so far.
        for (var i = 0; i < 200 && !Output.Contains(text); i++) Thread.Sleep(100);
        Assert.Contains(text, Output);
    }

    public int Exit()
    {
        Assert.True(_process.WaitForExit(30_000));
        // The call without a timeout also waits until the redirected output has been read to its
        // end, so Output is complete.
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // The whole process tree is killed, so children of a failed test do not keep running.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

/// <summary>Die Tests, die Prozesse und den Instanz-Endpunkt des Benutzers teilen, laufen nacheinander.</summary>
[CollectionDefinition("Prozesse", DisableParallelization = true)]
public sealed class ProcessCollection;
