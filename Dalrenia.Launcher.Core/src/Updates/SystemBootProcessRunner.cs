using System.Diagnostics;

namespace Dalrenia.Launcher.Core.Updates;

/// <summary>
/// Launcher-Prozess vom aktuellen Host aus starten. Blockierend mit Exit-Code.
/// </summary>
public sealed class SystemBootProcessRunner : IBootProcessRunner
{
	public int Run(string executable, IReadOnlyList<string> arguments, IReadOnlyDictionary<string, string> environment)
	{
		var psi = new ProcessStartInfo(executable)
		{
			UseShellExecute = false,
			// Nicht das Arbeitsverzeichnis des Aufrufers erben — der Launcher muss
			// sein Layout unabhängig vom cwd finden.
			WorkingDirectory = Path.GetDirectoryName(executable),
		};

		// Argumente je einzeln — keine Zeichenkette, die die Shell auswerten
		// würde, nur fertige Zeichenketten.
		foreach (var argument in arguments)
			psi.ArgumentList.Add(argument);

		// Umgebung additiv über die geerbte Umgebung legen, damit PATH/TEMP usw.
		// für den Launcher erhalten bleiben.
		foreach (var (name, value) in environment)
			psi.Environment[name] = value;

		using var process = Process.Start(psi)
			?? throw new InvalidOperationException("Der Launcher ließ sich nicht starten.");

		process.WaitForExit();
		return process.ExitCode;
	}
}
