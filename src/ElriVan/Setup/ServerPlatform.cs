/*
 * Reads the platform manifest from the updates server, downloads the file it names, and checks
 * that file before it is used. FetchAsync turns the JSON into a ServerPlatform record or returns
 * null. DownloadAsync then streams File to disk, reporting progress and retry status. It ends with
 * Verify, which checks the SHA-256 checksum and then an RSA signature over that hash, using the
 * embedded public key.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElriVan.Setup;

sealed record ServerPlatform(
    Version Version, string File, string Sha256, string Signature, long SizeBytes)
{
    /// <summary>
    /// ELRIVAN_UPDATES_URL points the installer at another updates server, such as one on this
    /// machine.
    /// </summary>
    public static string UpdatesBaseUrl =>
        Environment.GetEnvironmentVariable("ELRIVAN_UPDATES_URL") ?? "https://downloads.example/updates";

    /// <summary>
    /// The client has no overall timeout, so long downloads are not cut off; the manifest request
    /// sets its own limit below.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    // RSA public key that verifies the signature of a downloaded platform file.
    const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA2niYUGR5MWLHFo7pM09O\n" +
        "kxBeQP4Xpb0XZOJ+wgktZEPYJT/X2Zjnh8DdV/whEBna6ubb4PqjXXGqs6xl0kYu\n" +
        "Ul9cH7Eo79k6b1/TDmyqjskdOWCPmf+/foxrviyG/hmtYKnsfUnTx3SIlNNaDULT\n" +
        "8mydDAkWQQJFHAJG6cFadJw+4fdB3y2D3ZH0ovFvogrRKOfCdWEdaRR8Z6zrljrW\n" +
        "gfTzlk/gUTbvpqQ+CHmsGIrn9x0kAHpBQ+9zasAVDPHN7ComrhJ3sUAzju9JYoZE\n" +
        "Gs55GwwC+xmAWTg/4LDugZ+xWIGqteUi6iVVb+21jewketOnawqoOtF065ZjTd1Y\n" +
        "l1mltIpiM7DELwo7cjFj6ubL85gOHZkHLDGbghhzB2+qNMUSRyC5DOC2Sf8GlknY\n" +
        "BHr1ztZL/i5Vf14M/jCEG9VVWFCrkSwdH/uEA1BuluLYuNlh7/poV5zYzqXDag7/\n" +
        "qo/H7+KHaiiUXkMt+qWWNaBewk1LxbutwH4CDkH0W7cBAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Reads the platform manifest. Null means the manifest could not be
    /// fetched or is incomplete.
    /// </summary>
    public static async Task<ServerPlatform?> FetchAsync(CancellationToken token)
    {
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source cancels when either the caller's token fires or 20 seconds pass;
            // both surface as TaskCanceledException and end in a null result.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // The ticks query value changes on every call, so each request has a distinct URL.
            byte[] bytes = await Http.GetByteArrayAsync(
                $"{UpdatesBaseUrl}/manifest.json?t={DateTime.UtcNow.Ticks}", timeout.Token);
            using JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
            JsonElement root = doc.RootElement;
            // A property that is missing or not a string reads as an empty string, so later checks
            // only need to test Length.
            string Get(string name) => root.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

            // Both a parseable version and a non-empty file name are required; sha256 and
            // signature may be empty here and are rejected later by Verify.
            if (!Version.TryParse(Get("version"), out Version? v) || Get("file").Length == 0)
                return null;
            long size = root.TryGetProperty("sizeBytes", out JsonElement s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt64(out long n) ? n : 0;
            return new ServerPlatform(new Version(v.Major, v.Minor, Math.Max(0, v.Build)),
                Get("file"), Get("sha256"), Get("signature"), size);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only network, cancellation and JSON errors become null; any other exception still
            // reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// Streams the file to <paramref name="target"/> and refuses anything that
    /// fails the embedded public key or checksum.
    /// </summary>
    public async Task DownloadAsync(string target, Action<double> progress, CancellationToken token,
        Action<string>? status = null)
    {
        // The file name is escaped so it stays a single path segment.
        string url = $"{UpdatesBaseUrl}/files/{Uri.EscapeDataString(File)}";
        try
        {
            await CydeRio.Native.Infrastructure.ResumableDownload.ToFileAsync(Http, url, target,
                (done, total) =>
                {
                    // With an unknown total, no progress is reported; otherwise 50 of 200 bytes
                    // reports 0.25, clamped to the 0 to 1 range.
                    if (total <= 0) return;
                    progress(Math.Clamp(done / (double)total, 0, 1));
                }, token, SizeBytes, 4,
                (attempt, _) => status?.Invoke(
                    $"Связь прервалась — продолжаем скачивание (попытка {attempt + 1})…"));
        }
        catch (Exception ex) when (CydeRio.Native.Infrastructure.ResumableDownload.IsNetworkError(ex))
        {
            // Network failures are rethrown as IOException with a user-facing message, and the
            // original error is kept as the inner exception.
            throw new IOException(
                "Не удалось скачать ElriVan: связь с сервером прерывается. Проверьте интернет и запустите установку ещё раз.",
                ex);
        }

        // Verification runs only after the whole file is on disk, because it hashes the finished
        // file.
        Verify(target);
    }

    void Verify(string path)
    {
        // A manifest without a checksum or signature is refused outright instead of skipping
        // either check.
        if (Sha256.Length == 0 || Signature.Length == 0)
            throw new System.Security.SecurityException(
                "На сервере у программы нет подписи — установка отменена.");

        byte[] expected = Convert.FromHexString(Sha256.Trim());
        byte[] signature = Convert.FromBase64String(Signature.Trim());
        byte[] actual;
        using (FileStream s = System.IO.File.OpenRead(path))
            actual = SHA256.HashData(s);

        // The comparison takes the same time whatever the content; arrays of different lengths
        // compare unequal, so a wrong-length hex value also fails here.
        if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            throw new System.Security.SecurityException(
                "Скачанная программа повреждена (не совпала контрольная сумма).");
        using RSA key = RSA.Create();
        key.ImportFromPem(PublicKeyPem);
        // The signature is checked against the hash already computed, with PSS padding, so the
        // file is not read a second time.
        if (!key.VerifyHash(actual, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new System.Security.SecurityException(
                "Подпись скачанной программы неверна — установка отменена.");
    }
}
