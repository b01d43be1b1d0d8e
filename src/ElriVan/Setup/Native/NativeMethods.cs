/*
 * Imports shell32's SHChangeNotify, letting managed code notify the shell of changes.
 */
using System.Runtime.InteropServices;

namespace ElriVan.Setup.Native;

static class NativeMethods
{
    [DllImport("shell32.dll")]
    public static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
