/*
 * Creates a Windows shortcut (.lnk) by calling the Shell's COM link object directly through
 * source-generated COM interop. Create initialises COM on the calling thread and creates the link
 * object in-process. It wraps the raw pointer with StrategyBasedComWrappers and sets the target,
 * working directory, description and icon through IShellLinkW. It then saves the file through
 * IPersistFile. The interface declarations must mirror the native vtable order exactly.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;

namespace Dalrenia.Launcher.Boot.Windows;

/// <summary>Legt eine Windows-Verknüpfung an – die KOM-Schnittstelle von Hand, ohne Bibliothek.</summary>
[SupportedOSPlatform("windows")]
internal static partial class ShellLink
{
    [LibraryImport("ole32.dll")]
    private static partial int CoInitializeEx(nint reserved, uint flags);

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(
        in Guid clsid, nint outer, uint context, in Guid iid, out nint instance);

    private static readonly Guid ClsidShellLink = new("00021401-0000-0000-C000-000000000046");

    private static readonly Guid IidIUnknown = new("00000000-0000-0000-C000-000000000046");

    /// <summary>Legt die Verknüpfung an und speichert sie.</summary>
    public static void Create(string path, string target, string workingDirectory, string description)
    {
        // Mode 2 requests a single-threaded apartment. The return value is not checked, so a
        // thread that already has COM initialised continues.
        CoInitializeEx(0, 2); // COINIT_APARTMENTTHREADED
        // Context 1 asks for an in-process server. Only IUnknown is requested here, and the
        // wrapper obtains the specific interfaces afterwards.
        var result = CoCreateInstance(ClsidShellLink, 0, 1, IidIUnknown, out var instance);
        if (result != 0)
            throw new InvalidOperationException($"Die Shell-Verknüpfung ließ sich nicht anlegen (HRESULT 0x{result:X8}).");
        try
        {
            // UniqueInstance gives this call its own wrapper. Casting it to IShellLinkW or
            // IPersistFile queries the native object for that interface, and failing HRESULTs
            // surface as exceptions.
            var link = (IShellLinkW)new StrategyBasedComWrappers()
                .GetOrCreateObjectForComInstance(instance, CreateObjectFlags.UniqueInstance);
            link.SetPath(target);
            link.SetWorkingDirectory(workingDirectory);
            link.SetDescription(description);
            // The shortcut shows icon index 0 of the target executable itself.
            link.SetIconLocation(target, 0);
            // IPersistFile.Save fails if the folder does not exist, so the Start Menu folder is
            // created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            ((IPersistFile)link).Save(path, true);
        }
        finally
        {
            // This releases the reference returned by CoCreateInstance. The managed wrapper
            // manages its own references separately.
            Marshal.Release(instance);
        }
    }

    [GeneratedComInterface]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    internal partial interface IShellLinkW
    {
        /// <summary>
        /// Methods are called by vtable slot, so their order must match the native interface
        /// exactly, including members that are never called. Moving or removing one would send
        /// every later call to the wrong native function.
        /// </summary>
        void GetPath(nint file, int length, nint findData, uint flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription(nint name, int length);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(nint directory, int length);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments(nint arguments, int length);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out ushort hotkey);
        void SetHotkey(ushort hotkey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation(nint iconPath, int length, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    [GeneratedComInterface]
    [Guid("0000010b-0000-0000-C000-000000000046")]
    internal partial interface IPersistFile : IPersist
    {
        /// <summary>
        /// IsDirty keeps its raw HRESULT because S_FALSE, meaning "not dirty", is a success code
        /// that must not be turned into an exception.
        /// </summary>
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string fileName, uint mode);

        void Save(
            [MarshalAs(UnmanagedType.LPWStr)] string? fileName,
            [MarshalAs(UnmanagedType.Bool)] bool remember);

        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string? fileName);
        void GetCurFile(out nint fileName);
    }

    [GeneratedComInterface]
    [Guid("0000010c-0000-0000-C000-000000000046")]
    internal partial interface IPersist
    {
        /// <summary>
        /// IPersistFile derives from IPersist, so GetClassID takes the first slot after IUnknown in
        /// IPersistFile's vtable.
        /// </summary>
        void GetClassID(out Guid classId);
    }
}
