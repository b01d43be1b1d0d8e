/*
 * Runs Installer against the fresh user TestMachine sets up for each test: a first install from
 * the embedded payload, a repeat with the same version and hash, an upgrade over a recorded older
 * version, a profile that needs a newer ElriVan, and uninstall with and without user data. Results
 * are read from the files at InstallPaths, from the registry through RegistrySetup or the raw
 * keys, and from Progress, which records every report in order.
 */
using Microsoft.Win32;

namespace ElriVan.Setup.Tests;

public sealed class InstallerTests : TestMachine
{
    /// <summary>
    /// These repeat RegistrySetup's private key paths, which the tests read directly; both must
    /// change together.
    /// </summary>
    const string InstallKey = @"Software\ElriVan";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElriVan";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Progress records each report as it is made, so the asserts after the await see them all.
    /// </summary>
    Task Install(SetupConfig config, bool desktopShortcut = true) =>
        new Installer(Progress) { CreateDesktopShortcut = desktopShortcut }.InstallAsync(config, CancellationToken.None);

    static string ProfileFile => Path.Combine(InstallPaths.ProfilesDir, "demo", "profile.json");

    [Fact]
    public async Task Install_from_the_embedded_payload_puts_everything_in_place()
    {
        await Install(SetupConfig.Load(), desktopShortcut: false);

        Assert.Equal("ElriVan 2.0.0\n", File.ReadAllText(InstallPaths.AppExe));
        Assert.True(File.Exists(ProfileFile));

        var (installDir, version, hash) = RegistrySetup.ReadInstall();
        Assert.Equal((InstallPaths.ProgramDir, new Version(2, 0, 0), "test-hash"), (installDir, version, hash));

        using var entry = Registry.CurrentUser.OpenSubKey(UninstallKey)!;
        Assert.Equal($"\"{InstallPaths.UninstallerExe}\" --uninstall", entry.GetValue("UninstallString"));
        Assert.Equal($"\"{InstallPaths.UninstallerExe}\" --uninstall --silent", entry.GetValue("QuietUninstallString"));
        Assert.Equal("2.0.0", entry.GetValue("DisplayVersion"));
        Assert.True(File.Exists(InstallPaths.UninstallerExe));

        // Shortcuts here are text files whose first line is the target and second the arguments.
        Assert.Equal(InstallPaths.AppExe, File.ReadLines(InstallPaths.StartMenuShortcut).First());
        Assert.Equal([InstallPaths.UninstallerExe, "--uninstall"], File.ReadLines(InstallPaths.StartMenuUninstallShortcut).Take(2));
        Assert.False(File.Exists(InstallPaths.DesktopShortcut));

        Assert.Equal((100, "Готово."), Progress.All[^1]);
    }

    [Fact]
    public async Task The_same_version_and_hash_keeps_the_program_and_installs_the_profile_only()
    {
        await Install(SetupConfig.Load());
        // A file outside the payload survives only if the program folder is left alone.
        var kept = Path.Combine(InstallPaths.ProgramDir, "kept.txt");
        File.WriteAllText(kept, "");
        // Deleting the profile shows that the second run still installs it.
        File.Delete(ProfileFile);

        await Install(SetupConfig.Load());

        Assert.True(File.Exists(kept));
        Assert.True(File.Exists(ProfileFile));
        // The 4% report names the branch the installer took.
        Assert.Contains((4, "ElriVan 2.0.0 уже установлена — ставим только профиль игры."), Progress.All);
        Assert.True(File.Exists(InstallPaths.DesktopShortcut));

        // A rebuilt release under the same number has another hash, and replaces the files.
        await Install(SetupConfig.Load() with { AppHash = "rebuilt" });

        // With a new hash the folder was replaced, taking the extra file with it.
        Assert.False(File.Exists(kept));
        Assert.Equal("rebuilt", RegistrySetup.ReadInstall().Hash);
    }

    [Fact]
    public async Task A_newer_bundled_version_replaces_the_program_files()
    {
        Directory.CreateDirectory(InstallPaths.ProgramDir);
        var oldFile = Path.Combine(InstallPaths.ProgramDir, "old.dll");
        File.WriteAllText(oldFile, "");
        // Fakes an older install: a stray file in the program folder and a record of version
        // 1.5.0.
        RegistrySetup.WriteInstall(InstallPaths.ProgramDir, "1.5.0", "old-hash");

        await Install(SetupConfig.Load());

        Assert.False(File.Exists(oldFile));
        Assert.True(File.Exists(InstallPaths.AppExe));
        Assert.Contains((4, "ElriVan уже установлена — обновляем."), Progress.All);
        Assert.Equal(new Version(2, 0, 0), RegistrySetup.ReadInstall().Version);
    }

    [Fact]
    public async Task A_profile_that_needs_a_newer_ElriVan_is_refused_before_anything_changes()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Install(SetupConfig.Load() with { ElrivanMinVersion = "3.0" }));

        Assert.StartsWith("Для этого профиля нужна ElriVan 3.0 или новее. Доступная версия: 2.0.0.", error.Message);
        // None of the folders or the record exist, so the version check runs before any write.
        Assert.False(Directory.Exists(InstallPaths.ProgramDir));
        Assert.False(Directory.Exists(InstallPaths.ProfilesDir));
        Assert.Null(RegistrySetup.ReadInstall().InstallDir);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Uninstall_removes_the_program_and_keeps_the_data_unless_asked(bool removeData)
    {
        await Install(SetupConfig.Load());
        // The Run value is written by the test itself, so uninstall must delete it whoever made
        // it.
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            run.SetValue("ElriVan", InstallPaths.AppExe);

        new Installer(Progress).Uninstall(removeData);

        Assert.False(File.Exists(InstallPaths.StartMenuShortcut));
        Assert.False(File.Exists(InstallPaths.StartMenuUninstallShortcut));
        Assert.False(File.Exists(InstallPaths.DesktopShortcut));
        Assert.Null(Registry.CurrentUser.OpenSubKey(InstallKey));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        // The Run key remains, so OpenSubKey is not null; only the ElriVan value is gone.
        Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey)!.GetValue("ElriVan"));
        Assert.False(Directory.Exists(InstallPaths.ProgramDir));
        // The profile survives exactly when removeData is false.
        Assert.Equal(!removeData, File.Exists(ProfileFile));
    }
}
