namespace ElriVan.Setup;

/// <summary>
/// Where an installed instance lives, in one place: the install, the uninstaller, the preserved data directory,
/// and the shortcuts.
/// </summary>
internal sealed record InstallPaths
{
    /// <summary>
    /// Per-user location, so installing needs no elevation.
    /// </summary>
    private static string ProgramsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");

    /// <summary>The program folder (`ElriVan.exe`, `ElriVan.dll`).</summary>
    public static string ProgramDir => Path.Combine(ProgramsRoot, "ElriVan");

    /// <summary>The folder holding the copy of the installer used for uninstalling.</summary>
    public static string UninstallDir => Path.Combine(ProgramsRoot, "ElriVan.Uninstall");

    /// <summary>Preserved user data root (`%LOCALAPPDATA%\ElriVan`) — kept on uninstall unless asked.</summary>
    public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElriVan");

    /// <summary>
    /// Profiles live under the data root, so they survive uninstall unless data removal is asked
    /// for.
    /// </summary>
    public static string ProfilesDir => Path.Combine(DataRoot, "profiles");

    /// <summary>Start menu folder (`%APPDATA%\Microsoft\Windows\Start Menu\Programs\ElriVan`).</summary>
    public static string StartMenuDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ElriVan");

    public static string StartMenuShortcut => Path.Combine(StartMenuDir, "ElriVan.lnk");
    public static string StartMenuUninstallShortcut => Path.Combine(StartMenuDir, "Удалить ElriVan.lnk");

    public static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ElriVan.lnk");

    /// <summary>Path of the main exe — the target of the shortcuts.</summary>
    public static string AppExe => Path.Combine(ProgramDir, "ElriVan.exe");

    /// <summary>
    /// Installer.EnsureUninstaller copies the running setup here; the uninstall entry and shortcut
    /// launch it with --uninstall.
    /// </summary>
    public static string UninstallerExe => Path.Combine(UninstallDir, "ElriVan.Setup.exe");

    /// <summary>The release's own icon file shipped beside the app, used by the shortcuts.</summary>
    public static string IconFile => Path.Combine(ProgramDir, "Assets", "icons", "game_icon.ico");
}
