/*
 * Parses the command line into an uninstall flag and a silent flag. The silent uninstall path runs
 * without any window and returns its result as an exit code; every other combination opens the
 * setup window and returns that window's exit code.
 */
using System.Windows;

namespace ElriVan.Setup;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Each flag matches a whole argument, ignoring case, and order does not matter; --silent
        // on its own still opens the window.
        bool uninstall = args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase));
        bool silent    = args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase));

        // Silent uninstall runs headless: no UI, no message box, just an exit code.
        if (uninstall && silent)
        {
            try
            {
                // The Progress instance has no handler, so the installer's progress reports are
                // dropped; user data is kept, and any exception becomes exit code 1 with its
                // message on standard error.
                new Installer(new Progress<(int, string)>()).Uninstall(removeData: false);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        SetupWindow window = new(uninstall);
        // Run blocks until the window closes, because ShutdownMode ends the application with the
        // main window; only then is ExitCode read.
        app.Run(window);
        return window.ExitCode;
    }
}
