/*
 * Lists the three operating systems that the launcher tells apart.
 */
namespace Dalrenia.Launcher.Core;
public enum LauncherPlatform { Windows, Linux, MacOS }
