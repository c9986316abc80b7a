/*
 * Declares the shell link, file persistence and base persist COM interfaces with source-generated
 * marshalling, so they can be called without runtime-built interop. COM dispatches calls by vtable
 * slot, so member order must match the native interface exactly; IPersistFile inherits IPersist,
 * whose slot comes first.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Dalrenia.Launcher.Boot.Windows.Com;

[GeneratedComInterface]
[Guid("000214F9-0000-0000-C000-000000000046")] // IID_IShellLinkW
internal partial interface IShellLinkW
{
	/// <summary>
	/// Getters take a caller-owned buffer pointer and its capacity in characters.
	/// </summary>
	void GetPath(IntPtr file, int length, IntPtr findData, uint flags);
	void GetIDList(out IntPtr idList);
	void SetIDList(IntPtr idList);
	void GetDescription(IntPtr name, int length);
	void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
	void GetWorkingDirectory(IntPtr directory, int length);
	void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
	void GetArguments(IntPtr arguments, int length);
	void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
	void GetHotkey(out ushort hotkey);
	void SetHotkey(ushort hotkey);
	void GetShowCmd(out int showCommand);
	void SetShowCmd(int showCommand);
	void GetIconLocation(IntPtr iconPath, int length, out int icon);
	void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
	void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
	void Resolve(IntPtr window, uint flags);
	void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
}

[GeneratedComInterface]
[Guid("0000010B-0000-0000-C000-000000000046")] // IID_IPersistFile
internal partial interface IPersistFile : IPersist
{
	/// <summary>
	/// PreserveSig returns the raw HRESULT, so S_FALSE for an unchanged object comes back as a
	/// value instead of being lost.
	/// </summary>
	[PreserveSig]
	int IsDirty();
	void Load([MarshalAs(UnmanagedType.LPWStr)] string fileName, uint mode);
	/// <summary>
	/// Marshalled as a 4-byte Win32 BOOL.
	/// </summary>
	void Save([MarshalAs(UnmanagedType.LPWStr)] string fileName, [MarshalAs(UnmanagedType.Bool)] bool remember);
	void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string fileName);
}

[GeneratedComInterface]
[Guid("0000010C-0000-0000-C000-000000000046")] // IID_IPersist
internal partial interface IPersist
{
	void GetClassID(out Guid classId);
}
