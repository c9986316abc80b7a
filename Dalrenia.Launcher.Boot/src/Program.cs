/*
 * Main handles uninstall first, then hands the arguments to an already running launcher if one
 * answers. Otherwise it runs setup when a setup config is found and the process is outside the
 * install root. Started outside the root with DalreniaLauncher.exe beside it, it takes the install
 * lock and installs that packaged launcher when the installed one is missing or older, then runs
 * Bootstrapper.
 */
using System.Text;
using Dalrenia.Launcher.Core.Instance;
using Dalrenia.Launcher.Core.Setup;
using Dalrenia.Launcher.Core.Updates;
using Dalrenia.Launcher.Core.Versioning;

namespace Dalrenia.Launcher.Boot;

public static class Program
{
	[STAThread]
	public static int Main(string[] args)
	{
		Crash.Install();
		var layout = new InstallLayout(InstallLayout.DefaultRoot(Environment.GetEnvironmentVariable));
		var baseDirectory = AppContext.BaseDirectory;
		var currentLauncher = Path.Combine(baseDirectory, "DalreniaLauncher.exe");
		// True when this executable sits in the install root itself, compared case-insensitively
		// and ignoring a trailing separator.
		var running = string.Equals(Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar), layout.Root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
		if (args.Contains("--uninstall", StringComparer.Ordinal))
		{
			return Setup.Uninstall(layout);
		}

		var launcherArgs = Setup.LauncherArguments(args);
		// Headless and preview runs never hand off to a running instance.
		var single = !args.Contains("--headless", StringComparer.Ordinal) && !args.Contains("--preview", StringComparer.Ordinal);
		if (single && ActivateRunningLauncher(launcherArgs, attempts: 8))
		{
			return 0;
		}

		// The first non-null source wins: config read from the executable, then from its bundle,
		// then from --setup arguments.
		var config = SetupConfig.ReadFrom(Environment.ProcessPath) ?? SetupConfig.ReadFromBundle(Environment.ProcessPath) ?? FromArguments(args);
		if (config is not null && !running)
		{
			// The callback makes one handoff attempt; a null owner ends the process with exit code
			// 0 and no setup.
			using var owner = InstallLock.Wait(layout.Root, () => single && ActivateRunningLauncher(launcherArgs, attempts: 1), null, 1800);
			return owner is null ? 0 : Setup.Run(config, layout, args);
		}

		if (!running && File.Exists(currentLauncher))
		{
			using var owner = InstallLock.Wait(layout.Root, () => single && ActivateRunningLauncher(launcherArgs, attempts: 1), null, 1800);
			if (owner is null)
			{
				return 0;
			}

			var launcherVersion = Bootstrapper.VersionOf(currentLauncher);
			var current = InstallState.Load(layout.Root);
			// Reinstall when no current launcher is recorded, or its entry file is gone, or both
			// versions parse and the packaged one is greater; an unparsable version alone never
			// triggers it.
			if (current?.Launcher.Current is null || !File.Exists(Path.Combine(layout.LauncherDirectory(current.Launcher.Current), ReleasePaths.LauncherEntry(current.Platform))) || (GameVersion.TryParse(launcherVersion, out var packaged) && GameVersion.TryParse(current.Launcher.Current, out var installed) && packaged > installed))
			{
				Bootstrapper.InstallFrom(baseDirectory, layout, launcherVersion);
			}
		}

		return new Bootstrapper(layout, new SystemBootProcessRunner()).Run(args);
	}

	private static bool ActivateRunningLauncher(IReadOnlyList<string> arguments, int attempts)
	{
		var answer = SingleInstance.ActivateRunning(LocalInstancePlatform.ForCurrentUser(), arguments, attempts);
		if (answer is null)
		{
			return false;
		}

		MacActivation.TryActivate(answer.ProcessId);
		return true;
	}

	private static SetupConfig? FromArguments(string[] args)
	{
		var setup = Array.IndexOf(args, "--setup");
		// A --setup with no value after it yields null, as does no --setup at all.
		if (setup < 0 || setup + 1 >= args.Length)
		{
			return null;
		}

		var channelIndex = Array.IndexOf(args, "--channel");
		var channel = channelIndex >= 0 && channelIndex + 1 < args.Length ? args[channelIndex + 1] : "stable";
		// Backslashes are doubled before quotes are escaped, so C:\a"b becomes C:\\a\"b; the
		// reverse order would also double the backslash added for the quote.
		return SetupConfig.Parse(Encoding.UTF8.GetBytes($$"""{"backendUrl":"{{args[setup + 1].Replace("\\", "\\\\").Replace("\"", "\\\"")}}","channel":"{{channel}}","product":"launcher"}"""));
	}
}
