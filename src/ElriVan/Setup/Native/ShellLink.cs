/*
 * Create optionally makes the shortcut's folder, then fills a COM link object with target,
 * arguments, working folder, description and icon, saves it through IPersistFile and releases it
 * in a finally block. Delete removes the file and swallows any failure. The private class and
 * interface only give the runtime the COM object's identity and vtable layout.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ElriVan.Setup.Native;

/// <summary>Writes and removes .lnk shortcuts through the shell's ShellLink COM object.</summary>
static class ShellLink
{
    public static void Create(string path, string target, string? arguments, string workingDirectory,
        string description, string iconPath, bool createFolder)
    {
        // Nothing else creates the Start menu folder.
        if (createFolder)
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Constructing the ComImport class creates the COM object from its class ID, and the cast
        // asks it for IShellLinkW; if either throws, it happens before the try, with nothing yet
        // to release.
        var link = (IShellLinkW)new ShellLinkObject();

        try
        {
            link.SetPath(target);
            if (arguments is not null)
                link.SetArguments(arguments);
            link.SetWorkingDirectory(workingDirectory);
            link.SetDescription(description);
            // Icon index 0 picks the first icon in iconPath.
            link.SetIconLocation(iconPath, 0);

            ((IPersistFile)link).Save(path, true);
        }
        finally
        {
            // Releases the runtime wrapper's references now, even when a setter or Save throws,
            // instead of leaving the COM object to the finalizer.
            Marshal.FinalReleaseComObject(link);
        }
    }

    public static void Delete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best effort, as Installer.DeletePath: a locked shortcut doesn't stop the uninstall.
        }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLinkObject
    {
    }

    /// <summary>All methods in vtable order; only the setters are called.</summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        /// <summary>
        /// Declaration order is the vtable slot order, so the unused getters must stay: dropping or
        /// moving any entry would send every later call to the wrong native method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int size, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
        void Resolve(IntPtr hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
