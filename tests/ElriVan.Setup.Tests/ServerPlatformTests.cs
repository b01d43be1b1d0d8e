/*
 * Runs ServerPlatform's manifest fetch and download against a local HTTP server over a temporary
 * folder. InitializeAsync writes a 1 MiB random release under files/, starts the server and points
 * ELRIVAN_UPDATES_URL at it; each test then writes manifest.json through Publish and reads it back
 * with FetchAsync. Downloads here always end in SecurityException, so those tests check the file
 * at the target and the reports. DisposeAsync undoes the setup.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using ElriVan.Setup.Stubs;

namespace ElriVan.Setup.Tests;

/// <summary>The download path of InstallAsync, against the updates server stand-in on this machine.</summary>
public sealed class ServerPlatformTests : IAsyncLifetime
{
    readonly string _folder = Directory.CreateTempSubdirectory("elrivan-updates-").FullName;
    /// <summary>
    /// Only a path: the download keeps its partial data under this name plus .part.
    /// </summary>
    readonly string _target = Path.Combine(Path.GetTempPath(), $"elrivan-app-{Guid.NewGuid():N}.zip");
    /// <summary>
    /// 1024 × 1024 = 1,048,576 random bytes, so the checksum differs on every run.
    /// </summary>
    readonly byte[] _release = RandomNumberGenerator.GetBytes(1024 * 1024);
    UpdatesServer _server = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "files"));
        File.WriteAllBytes(Path.Combine(_folder, "files", "ElriVan-2.4.zip"), _release);
        _server = await UpdatesServer.StartAsync(_folder);
        Environment.SetEnvironmentVariable("ELRIVAN_UPDATES_URL", _server.Url);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("ELRIVAN_UPDATES_URL", null);
        await _server.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
        File.Delete(_target);
        // File.Delete ignores a missing file, so these pass whether or not a test left the files.
        File.Delete(_target + ".part");
    }

    /// <summary>
    /// Uppercase hex, 64 characters.
    /// </summary>
    string Sha256 => Convert.ToHexString(SHA256.HashData(_release));

    /// <summary>
    /// The anonymous type's lowercase property names become the JSON names; sizeBytes is 1,048,576.
    /// </summary>
    object Manifest(string sha256, string signature) =>
        new { version = "2.4", file = "ElriVan-2.4.zip", sha256, signature, sizeBytes = _release.Length };

    /// <summary>Puts the manifest on the server and reads it as InstallAsync does.</summary>
    async Task<ServerPlatform?> Publish(object manifest)
    {
        File.WriteAllText(Path.Combine(_folder, "manifest.json"), JsonSerializer.Serialize(manifest));
        return await ServerPlatform.FetchAsync(CancellationToken.None);
    }

    [Fact]
    public async Task FetchAsync_reads_the_manifest()
    {
        var server = await Publish(Manifest("ab", "cd"));

        // "2.4" alone parses to Version(2, 4), which does not equal 2.4.0, so this holds only if
        // FetchAsync fills in the build number.
        Assert.Equal(new ServerPlatform(new Version(2, 4, 0), "ElriVan-2.4.zip", "ab", "cd", _release.Length), server);
    }

    [Fact]
    public async Task FetchAsync_answers_null_for_a_manifest_without_a_file_and_for_no_server()
    {
        Assert.Null(await Publish(new { version = "2.4", sha256 = Sha256 }));

        // With the server stopped nothing answers, and FetchAsync gives null instead of throwing.
        await _server.DisposeAsync();
        Assert.Null(await ServerPlatform.FetchAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DownloadAsync_continues_a_part_file_with_a_range_request()
    {
        var server = (await Publish(Manifest(Sha256, "c2lnbmF0dXJl")))!;
        // The part file holds the first 512 KiB, exactly half the release.
        File.WriteAllBytes(_target + ".part", _release[..(512 * 1024)]);
        var fractions = new List<double>();

        // No file served here passes the signature check; the download itself is whole at the target.
        await Assert.ThrowsAsync<SecurityException>(() => server.DownloadAsync(_target, fractions.Add, CancellationToken.None));

        Assert.Equal(_release, File.ReadAllBytes(_target));
        // A read takes 128 KiB at most, so a first report past one half counts the part file's bytes.
        Assert.True(fractions[0] > 0.5);
        Assert.Equal(1, fractions[^1]);
    }

    [Fact]
    public async Task DownloadAsync_drops_a_part_file_longer_than_the_release_and_starts_again()
    {
        var server = (await Publish(Manifest(Sha256, "c2lnbmF0dXJl")))!;
        // 1,048,586 bytes, ten more than the release can have.
        File.WriteAllBytes(_target + ".part", new byte[_release.Length + 10]);
        var messages = new List<string>();

        await Assert.ThrowsAsync<SecurityException>(
            () => server.DownloadAsync(_target, _ => { }, CancellationToken.None, messages.Add));

        Assert.Equal(_release, File.ReadAllBytes(_target));
        // One message, for the second attempt after the oversized part file was dropped.
        Assert.Equal(["Связь прервалась — продолжаем скачивание (попытка 2)…"], messages);
    }

    [Fact]
    public async Task Verification_refuses_a_wrong_checksum_a_missing_signature_and_another_key()
    {
        using var otherKey = RSA.Create(3072);
        // A well-formed PSS signature over the release's SHA-256, made with a freshly generated
        // 3072-bit key.
        var otherSignature = Convert.ToBase64String(
            otherKey.SignHash(SHA256.HashData(_release), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        (string Sha256, string Signature, string Message)[] cases =
        [
            (new string('0', 64), otherSignature, "Скачанная программа повреждена (не совпала контрольная сумма)."),
            (Sha256, "", "На сервере у программы нет подписи — установка отменена."),
            (Sha256, otherSignature, "Подпись скачанной программы неверна — установка отменена."),
        ];

        // The first case pairs a wrong checksum with a signature that would also fail and expects
        // the checksum message, so the checksum is checked first.
        foreach (var (sha256, signature, message) in cases)
        {
            var server = (await Publish(Manifest(sha256, signature)))!;

            var error = await Assert.ThrowsAsync<SecurityException>(() => server.DownloadAsync(_target, _ => { }, CancellationToken.None));
            Assert.Equal(message, error.Message);
        }
    }
}
