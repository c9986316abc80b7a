using System.Reflection;
using Dalrenia.Launcher.Core.Diagnostics;
using Dalrenia.Launcher.Core.Session;

namespace Dalrenia.Launcher.Boot;

internal static class Crash
{
	/// <summary>
	/// Three fields, such as "1.4.2"; "0.0.0" when the assembly has no version.
	/// </summary>
	private static readonly string Version = typeof(Crash).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

	public static void Install() => AppDomain.CurrentDomain.UnhandledException += (_, e) =>
	{
		// Non-Exception throw objects are neither recorded nor shown.
		if (e.ExceptionObject is Exception exception)
		{
			Record(exception);
			Setup.MacDialog("Dalrenia ist auf einen Fehler gestoßen und wurde beendet.\n\n" + Describe(exception), true);
		}
	};

	public static void Record(Exception exception)
	{
		// Each step is guarded separately so a console failure does not skip the report.
		try
		{
			Console.Error.WriteLine(exception);
		}
		catch (Exception)
		{
			// Console writing is optional, especially when Finder gives macOS a nil standard handle.
		}

		try
		{
			new LauncherErrorReporter(SessionLocation.DefaultDirectory, Version, "win-x64").Capture(exception, "crash");
		}
		catch (Exception)
		{
			// Crashing while reporting a crash would replace the original diagnostic.
		}
	}

	public static string Describe(Exception exception) => $"{exception.GetType().Name}: {exception.Message}";
}
