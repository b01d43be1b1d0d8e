using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using ElriVan.Setup.Native;

namespace ElriVan.Setup;

/// <summary>
/// Performs the whole installation: takes the program from the embedded payload or downloads the platform release
/// from the server, installs a wanted profile into the profiles folder, writes the install/uninstall
/// registry entries, shortcuts and the uninstaller.
/// </summary>
internal sealed class Installer
{
    private readonly IProgress<(int Percent, string Message)> _progress;

    public Installer(IProgress<(int Percent, string Message)> progress)
    {
        _progress = progress;
    }

    public bool CreateDesktopShortcut { get; set; } = true;

    /// <summary>The `ElriVan.dll` (or `ElriVan.exe`) version baked into an existing install's files, for when the registry's
    /// version is stale — see InstallAsync.</summary>
    internal static Version? InstalledFileVersion(string installDir)
    {
        // The dll is checked first; the exe is only consulted when the dll is missing or has no
        // parsable file version.
        foreach (var name in new[] { "ElriVan.dll", "ElriVan.exe" })
        {
            var path = Path.Combine(installDir, name);
            if (!File.Exists(path) || !Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out var fileVersion))
                continue;
            // Trimmed to three parts so it compares equal to versions stored as Major.Minor.Build;
            // a missing build (-1) becomes 0.
            return new Version(fileVersion.Major, fileVersion.Minor, Math.Max(0, fileVersion.Build));
        }

        return null;
    }

    /// <summary>Installs with live progress.</summary>
    public async Task InstallAsync(SetupConfig config, CancellationToken token)
    {
        // Yield so the rest, including the blocking registry and file reads, does not run
        // synchronously inside the caller's call.
        await Task.Yield();
        token.ThrowIfCancellationRequested();

        var (installedDir, registryVersion, registryHash) = RegistrySetup.ReadInstall();
        var alreadyInstalled = installedDir is not null && Directory.Exists(installedDir);

        // The version found in the installed files wins over a stale registry version.
        var bundledAppVersion = Version.TryParse(config.AppVersion, out var parsedBundled) ? parsedBundled : new Version(1, 0, 0);
        var fileVersion = alreadyInstalled ? InstalledFileVersion(installedDir!) : null;
        // The file version wins when the registry has none or an older one.
        var installedVersion = fileVersion is not null && (registryVersion is null
                                                           || fileVersion > registryVersion)
            ? fileVersion
            : registryVersion;
        var upgradeAvailable = installedVersion is null || installedVersion < bundledAppVersion;
        // Same version but a different package hash still reinstalls, so a rebuilt release with an
        // unchanged number replaces the old files.
        var sameVersionLegacyUpgrade = installedVersion is not null && installedVersion == bundledAppVersion
            && !string.IsNullOrEmpty(config.AppHash) && !string.Equals(registryHash, config.AppHash, StringComparison.OrdinalIgnoreCase);

        // The embedded payload takes priority; the server is only contacted when no app.zip is
        // bundled.
        var appSourceIsEmbedded = EmbeddedPayload.Has("app.zip");
        // Resolve the server only once, up front: the wanted profile's minimum-version gate below needs it too.
        ServerPlatform? server = null;
        bool needsAppInstall;

        // When the build embedded the program as an app.zip resource, the install works offline — no server involved.
        if (appSourceIsEmbedded)
        {
            needsAppInstall = !alreadyInstalled || upgradeAvailable || sameVersionLegacyUpgrade;
        }
        else
        {
            Report(3, "Проверяем последнюю версию ElriVan на сервере…");
            server = await ServerPlatform.FetchAsync(token);
            if (server is null)
            {
                // No server to check against: keep an already-installed copy as-is — only a missing install has to refuse.
                if (!alreadyInstalled)
                    throw new InvalidOperationException(
                        "Не удалось связаться с сервером, чтобы скачать ElriVan. Проверьте интернет и запустите установку ещё раз (или сначала поставьте основной установщик ElriVan-Setup.exe).");
                needsAppInstall = false;
            }
            else
            {
                // Only a strictly newer server version triggers a download; an equal version keeps
                // the existing files.
                needsAppInstall = !alreadyInstalled || installedVersion is null || installedVersion < server.Version;
            }
            // From here bundledAppVersion means the version this run ends up with: the server's,
            // else the installed one.
            bundledAppVersion = server?.Version ?? installedVersion ?? bundledAppVersion;
        }

        // Version and hash written to the registry at the end of this run.
        var resolvedVersion = needsAppInstall ? bundledAppVersion.ToString(3) : installedVersion is null ? bundledAppVersion.ToString(3) : installedVersion.ToString(3);
        // Keep the recorded hash when the program files are left untouched, so the record still
        // describes what is on disk.
        var resolvedHash = needsAppInstall
            ? (server?.Sha256 ?? config.AppHash ?? "")
            : (registryHash ?? "");

        // An install whose resulting version is older than the wanted profile's declared minimum is refused.
        // Judged against the version that will actually be installed once this run finishes.
        var resultAppVersion = needsAppInstall ? bundledAppVersion : installedVersion;
        // Checked before any files change, so a refused profile leaves the existing install
        // intact.
        if (!string.IsNullOrEmpty(config.ProfileId)
            && Version.TryParse(config.ElrivanMinVersion, out var requiredMinimum)
            && (resultAppVersion is null || resultAppVersion < requiredMinimum))
        {
            var current = resultAppVersion?.ToString() ?? "не определена";

            throw new InvalidOperationException(
                $"Для этого профиля нужна ElriVan {requiredMinimum} или новее. Доступная версия: {current}. "
                + "Сначала обновите платформу ElriVan.");
        }

        Report(4, !alreadyInstalled
            ? "Устанавливаем ElriVan."
            : needsAppInstall
                ? "ElriVan уже установлена — обновляем."
                : server is null && !appSourceIsEmbedded
                    ? "Сервер недоступен — ElriVan " + installedVersion?.ToString(3) + " оставляем, ставим только профиль игры."
                    : "ElriVan " + installedVersion?.ToString(3) + " уже установлена — ставим только профиль игры.");
        // Replacing files of a running program fails, so this blocks until the user closes it or
        // cancels.
        if (needsAppInstall)
            await WaitForRunningAppToExitAsync(token);

        if (needsAppInstall && appSourceIsEmbedded)
        {
            Report(10, alreadyInstalled ? "Обновление программы…" : "Установка программы…");

            await Task.Run(() => ExtractEmbedded("app.zip", ReplaceProgramFiles), token);
        }
        else if (needsAppInstall && server is not null)
        {
            // A unique temp name per run so a leftover file from another run is never reused.
            var download = Path.Combine(Path.GetTempPath(), $"elrivan-app-{Guid.NewGuid():N}.zip");

            try
            {
                // Captured by both callbacks so retry messages keep the last download percentage
                // instead of jumping back.
                var percent = 10;
                await server.DownloadAsync(
                    download,
                    fraction =>
                    {
                        // The download occupies the 10–55% band of the overall progress.
                        percent = 10 + (int)(fraction * 45);
                        Report(percent,
                            $"Скачиваем ElriVan {server.Version.ToString(3)}… {fraction:P0}");
                    },
                    token,
                    message => Report(percent, message));

                Report(58, alreadyInstalled ? "Обновление программы…" : "Установка программы…");

                await Task.Run(() => ReplaceProgramFiles(download), token);
            }
            finally
            {
                // Both the finished archive and any partial .part left by a failed download are
                // removed.
                DeletePath(download);
                DeletePath(download + ".part");
            }
        }

        if (!string.IsNullOrEmpty(config.ProfileId))
        {
            Report(70, "Установка профиля «" + config.ProfileDisplayName + "»…");

            await Task.Run(() => ExtractEmbedded("profile.zip", zip => InstallProfilePackage(zip, config.ProfileId)), token);
        }

        Report(88, "Регистрация…");

        // Written only after files and profile are in place, so a failed run never records a
        // version it did not install.
        RegistrySetup.WriteInstall(InstallPaths.ProgramDir, resolvedVersion, resolvedHash);

        RegistrySetup.WriteUninstallEntry(InstallPaths.ProgramDir, resolvedVersion, InstallPaths.UninstallerExe);
        // After the uninstall entry, which already points at the uninstaller path this call fills.
        EnsureUninstaller();

        Report(94, "Создание ярлыков…");

        CreateShortcuts();
        Report(100, "Готово.");
    }

    private static void ExtractEmbedded(string resource, Action<string> use)
    {
        using var stream = EmbeddedPayload.Open(resource)
            ?? throw new InvalidDataException(
                "Установщик собран без payload/" + resource + ".");

        // The resource is copied to disk because the extraction step works on a file path.
        var copy = Path.Combine(Path.GetTempPath(),
            $"elrivan-{Path.GetFileNameWithoutExtension(resource)}-{Guid.NewGuid():N}.zip");

        try
        {
            using (var file = new FileStream(copy, FileMode.Create, FileAccess.Write, FileShare.None))
                stream.CopyTo(file);

            use(copy);
        }
        finally
        {
            DeletePath(copy);
        }
    }

    /// <summary>Removes the program: shortcuts, registry, autostart, program files, optionally the user's data
    /// (<paramref name="removeData"/>).</summary>
    public void Uninstall(bool removeData)
    {
        // Running program files are locked, so the app is closed before anything is deleted.
        StopRunningApp();

        ShellLink.Delete(InstallPaths.StartMenuShortcut);
        ShellLink.Delete(InstallPaths.StartMenuUninstallShortcut);
        ShellLink.Delete(InstallPaths.DesktopShortcut);

        DeletePath(InstallPaths.StartMenuDir);

        RegistrySetup.RemoveAll();
        RemoveStartupEntry();

        // Deletion is best effort; whatever stays locked is handled by the deferred cleanup below.
        WipeDirectory(InstallPaths.ProgramDir, keepRunningExe: false);

        if (removeData)
            WipeDirectory(InstallPaths.DataRoot, keepRunningExe: false);

        // Whatever is still locked (e.g. the running uninstaller itself) is removed by a detached command after we exit.
        ScheduleDeferredCleanup(InstallPaths.ProgramDir, InstallPaths.UninstallDir);
    }

    private static void ReplaceProgramFiles(string zipPath)
    {
        // Extract into a temp folder, then clear the program folder and copy the new files in.
        var stage = Path.Combine(Path.GetTempPath(), "elrivan-app-" + Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(stage);

        try
        {
            // Extracting into a staging folder first means a corrupt or unsafe archive throws
            // before the program folder is cleared.
            ExtractSafely(zipPath, stage);

            var sourceRoot = ResolvePackageRoot(stage, "ElriVan.exe");

            Directory.CreateDirectory(InstallPaths.ProgramDir);

            // Old files are cleared rather than overwritten so files dropped from the new release
            // don't linger.
            foreach (var existing in Directory.EnumerateFileSystemEntries(InstallPaths.ProgramDir))
                DeletePath(existing);

            CopyDirectory(sourceRoot, InstallPaths.ProgramDir);
        }
        finally
        {
            DeletePath(stage);
        }
    }

    private static void InstallProfilePackage(string zipPath, string profileId)
    {
        var stage = Path.Combine(Path.GetTempPath(), "elrivan-profile-" + Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(stage);

        try
        {
            ExtractSafely(zipPath, stage);

            var sourceRoot = ResolvePackageRoot(stage, "profile.json");
            var target = Path.Combine(InstallPaths.ProfilesDir, profileId);

            Directory.CreateDirectory(InstallPaths.ProfilesDir);
            // The profile folder is replaced as a whole, so a reinstall never mixes files from two
            // versions.
            DeletePath(target);

            CopyDirectory(sourceRoot, target);
        }
        finally
        {
            DeletePath(stage);
        }
    }

    /// <summary>Some release archives wrap everything into a single top-level folder; if the
    /// marker file isn't at the archive root, descend into the subfolder that has it.</summary>
    private static string ResolvePackageRoot(string extractedRoot, string marker)
    {
        if (File.Exists(Path.Combine(extractedRoot, marker)))
            return extractedRoot;

        foreach (var sub in Directory.GetDirectories(extractedRoot))
        {
            if (File.Exists(Path.Combine(sub, marker)))
                return sub;
        }

        // Without a match the root is used as is; the copy then proceeds without the marker.
        return extractedRoot;
    }

    private void CreateShortcuts()
    {
        // The release's own icon beside the app, with the app exe as the fallback when the icon file is missing.
        var icon = File.Exists(InstallPaths.IconFile) ? InstallPaths.IconFile : InstallPaths.AppExe;

        ShellLink.Create(InstallPaths.StartMenuShortcut, InstallPaths.AppExe, null, InstallPaths.ProgramDir,
            "Озвучка русских субтитров в играх", icon, true);

        ShellLink.Create(InstallPaths.StartMenuUninstallShortcut, InstallPaths.UninstallerExe, "--uninstall",
            InstallPaths.UninstallDir, "Удалить ElriVan", icon, true);

        if (CreateDesktopShortcut)
        {
            ShellLink.Create(InstallPaths.DesktopShortcut, InstallPaths.AppExe, null, InstallPaths.ProgramDir,
                "Озвучка русских субтитров в играх", icon, true);
        }

        // Explorer caches shortcut icons; ask it to re-resolve them.
        RefreshIconCache();
    }

    /// <summary>Best-effort icon cache refresh: `ie4uinit.exe -show` and `-ClearIconCache`, then a shell-wide
    /// association-changed notification.</summary>
    private static void RefreshIconCache()
    {
        foreach (var args in new[] { "-show", "-ClearIconCache" })
        {
            try
            {
                var psi = new ProcessStartInfo("ie4uinit.exe", args) { CreateNoWindow = true, UseShellExecute = false };

                using var process = Process.Start(psi);
                process?.WaitForExit(3000);
            }
            catch
            {
                // Cosmetic only — shortcuts already exist regardless.
            }
        }

        try
        {
            // SHCNE_ASSOCCHANGED, SHCNF_IDLIST
            NativeMethods.SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            // Cosmetic only.
        }
    }

    /// <summary>Copies the running setup executable into the uninstall folder, which the uninstall entry and shortcut point at.</summary>
    private static void EnsureUninstaller()
    {
        var self = Environment.ProcessPath ?? string.Empty;

        if (self.Length == 0)
            return;

        var uninstaller = InstallPaths.UninstallerExe;

        // When run from the uninstall folder itself, copying onto the running file would fail, so
        // it is skipped.
        if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(uninstaller), StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            Directory.CreateDirectory(InstallPaths.UninstallDir);
            File.Copy(self, uninstaller, overwrite: true);
        }
        catch
        {
            // No permission or file in use — the existing copy remains.
        }
    }

    private void Report(int percent, string message) => _progress.Report((Math.Clamp(percent, 0, 100), message));

    /// <summary>If ElriVan is running, replacing its files would fail — we wait for it to exit, asking the user
    /// through the progress reports to close it.</summary>
    private async Task WaitForRunningAppToExitAsync(CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();

            var running = Process.GetProcessesByName("ElriVan");
            var anyRunning = false;

            foreach (var process in running)
            {
                try
                {
                    anyRunning |= !process.HasExited;
                }
                catch
                {
                    // A process could exit between GetProcesses and HasExited. Not important.
                }
                finally
                {
                    process.Dispose();
                }
            }

            if (!anyRunning)
                return;

            Report(5, "Закройте ElriVan, чтобы обновить файлы программы…");

            await Task.Delay(500, token);
        }
    }

    private static void StopRunningApp()
    {
        foreach (var process in Process.GetProcessesByName("ElriVan"))
        {
            try
            {
                // Ask politely first; kill the tree if there is no window to close or it doesn't
                // exit within 4 s.
                if (!process.CloseMainWindow() || !process.WaitForExit(4000))
                    process.Kill(entireProcessTree: true);

                process.WaitForExit(4000);
            }
            catch
            {
                // Already gone or not accessible.
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>Extracts an archive with a path check against ZipSlip: no entry is written outside
    /// <paramref name="destination"/>.</summary>
    private static void ExtractSafely(string zipPath, string destination)
    {
        using var zip = ZipFile.OpenRead(zipPath);

        // The trailing separator stops a sibling such as "<dest>-evil" from passing the prefix
        // check.
        var destinationRoot = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;

        foreach (var entry in zip.Entries)
        {
            // Backslashes are normalised so entries written with Windows separators still get the
            // path check and directory handling.
            var normalizedName = entry.FullName.Replace('\\', '/');

            var target = Path.GetFullPath(Path.Combine(destination, normalizedName));

            if (!target.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Небезопасный путь в архиве: " + entry.FullName);

            // Directory entries end with a slash and have an empty Name; they only create the
            // folder.
            if (normalizedName.EndsWith('/') || entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }
    }

    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);

        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            var target = Path.Combine(targetDir, relative);

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static void DeletePath(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            else if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Best effort: continue with the remainder rather than stop the operation.
        }
    }

    /// <summary>Removes the content of the folder and then the folder itself; with <paramref name="keepRunningExe"/> the
    /// running executable and the folder are left in place.</summary>
    private static void WipeDirectory(string path, bool keepRunningExe)
    {
        if (!Directory.Exists(path))
            return;

        var running = keepRunningExe ? Path.GetFullPath(Environment.ProcessPath ?? string.Empty) : null;

        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            if (running is not null
                && string.Equals(Path.GetFullPath(file), running, StringComparison.OrdinalIgnoreCase))
                continue;

            DeletePath(file);
        }

        // Reverse order deletes later-listed folders first; DeletePath is recursive, so nesting
        // order doesn't matter for success.
        foreach (var dir in Directory.EnumerateDirectories(path).Reverse())
            DeletePath(dir);

        // With keepRunningExe the folder itself must stay, since the running executable is still
        // inside it.
        if (running is null)
            DeletePath(path);
    }

    /// <summary>Removes the "launch at logon" entries: the value under the Run key and the scheduled task.
    /// Either may be absent — then nothing happens.</summary>
    private static void RemoveStartupEntry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);

            key?.DeleteValue("ElriVan", throwOnMissingValue: false);
        }
        catch
        {
            // A leftover autostart entry doesn't stop the uninstall.
        }

        try
        {
            var psi = new ProcessStartInfo("schtasks.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };

            psi.ArgumentList.Add("/delete");
            psi.ArgumentList.Add("/tn"); psi.ArgumentList.Add("ElriVan Autostart");
            psi.ArgumentList.Add("/f");

            using var process = Process.Start(psi)!;
            // Both redirected streams are drained so a full pipe buffer cannot block schtasks
            // before exit.
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();

            process.WaitForExit(5000);
        }
        catch
        {
            // Even if the scheduled task is absent we never give up uninstalling because of it.
        }
    }

    /// <summary>Starts a detached command that keeps trying to delete the listed folders after our process exits.</summary>
    private static void ScheduleDeferredCleanup(params string[] directories)
    {
        // Folders already removed are skipped; if none remain, no command is started.
        var existing = directories.Where(Directory.Exists).ToArray();

        if (existing.Length == 0)
            return;

        // 2>nul hides the errors from folders that are still locked or already gone on each pass.
        var commands = string.Join(" & ", existing.Select(dir => $"rmdir /s /q \"{dir}\" 2>nul"));

        // Retry once a second for 30 seconds.
        var arguments = "/c for /l %i in (1,1,30) do ( " + commands + " & timeout /t 1 /nobreak >nul )";

        try
        {
            Process.Start(new ProcessStartInfo("cmd.exe", arguments) { CreateNoWindow = true, UseShellExecute = false });
        }
        catch
        {
            // Optional cleanup: the folders are left if it can't be started.
        }
    }
}
