using Microsoft.Win32;

namespace ElriVan.Setup;

/// <summary>
/// The install record (HKCU\Software\ElriVan) and the entry in Windows' list of installed apps, both
/// per user under HKCU.
/// </summary>
static class RegistrySetup
{
    const string InstallKey = @"Software\ElriVan";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElriVan";

    /// <summary>
    /// The recorded install; without the key all three are null, and a missing or unparsable version
    /// reads as null.
    /// </summary>
    public static (string? InstallDir, Version? Version, string? Hash) ReadInstall()
    {
        using var key = Registry.CurrentUser.OpenSubKey(InstallKey);

        if (key is null)
            return (null, null, null);

        var version = Version.TryParse(key.GetValue("Version") as string, out var parsed) ? parsed : null;

        return (key.GetValue("InstallDir") as string, version, key.GetValue("Hash") as string);
    }

    public static void WriteInstall(string installDir, string version, string hash)
    {
        using var key = Registry.CurrentUser.CreateSubKey(InstallKey);

        key.SetValue("InstallDir", installDir);
        key.SetValue("Version", version);
        key.SetValue("Hash", hash);
    }

    /// <summary>Windows' list of installed apps starts the copied uninstaller through these strings.</summary>
    public static void WriteUninstallEntry(string installDir, string version, string uninstallerExe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);

        key.SetValue("DisplayName", "ElriVan");
        key.SetValue("DisplayVersion", version);
        key.SetValue("InstallLocation", installDir);
        key.SetValue("DisplayIcon", InstallPaths.AppExe);
        key.SetValue("UninstallString", $"\"{uninstallerExe}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{uninstallerExe}\" --uninstall --silent");
        // An int is written as a DWORD.
        key.SetValue("NoModify", 1);
        key.SetValue("NoRepair", 1);
    }

    /// <summary>Deletes the install record and the uninstall entry; a missing key is no error.</summary>
    public static void RemoveAll()
    {
        Registry.CurrentUser.DeleteSubKeyTree(InstallKey, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
    }
}
