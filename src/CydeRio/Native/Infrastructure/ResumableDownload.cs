using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CydeRio.Native.Infrastructure;

/// <summary>
/// Resumable HTTP download with retry/backoff and stall detection: download into &lt;destination&gt;.part, resume with an HTTP
/// `Range` request when a partial file exists, verify the byte count, and move it into place at the end.
/// </summary>
internal static class ResumableDownload
{
    /// <summary>How long a request may go without download progress before it's considered stalled.</summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Downloads <paramref name="url"/> to <paramref name="destination"/>, resuming an interrupted <c>.part</c> file
    /// via HTTP Range. <paramref name="progress"/> reports (bytesTransferred, totalBytes). <paramref name="expectedBytes"/> is a
    /// known-correct total to report/verify against; 0 when the caller doesn't know it up front.
    ///
    /// Returns normally on success; throws otherwise. <see cref="System.Net.Http.HttpRequestException"/>,
    /// <see cref="System.IO.IOException"/> and <see cref="System.TimeoutException"/> are retried internally up to
    /// <paramref name="attempts"/> times; <see cref="System.OperationCanceledException"/> and other exception types are thrown.
    /// <paramref name="onRetry"/> reports "about to wait before attempt N+1 after this error".
    /// </summary>
    public static async Task ToFileAsync(HttpClient http, string url, string destination,
        Action<long, long>? progress, CancellationToken token, long expectedBytes = 0, int attempts = 4,
        Action<int, Exception>? onRetry = null)
    {
        // Progress lives in <destination>.part, so an interrupted run leaves a file the next call
        // resumes from; the destination only ever appears complete.
        var part = destination + ".part";
        var attempt = 1;
        for (;;)
        {
            token.ThrowIfCancellationRequested();
            // Re-read on every attempt: a failed attempt may have appended bytes or deleted the
            // partial file, so each retry resumes from what is really on disk.
            var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // An open-ended range "bytes=have-" asks for the rest of the file; with no partial
                // file a plain GET is sent.
                if (have > 0)
                    request.Headers.Range = new RangeHeaderValue(have, null);

                using var response = await SendGuardedAsync(http, request, token);

                // 416 on an existing `.part` means it can't be continued: drop it and let the next attempt start over.
                if (have > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    File.Delete(part);
                    throw new IOException("Недокачанный файл не подошёл — качаем заново.");
                }

                // Any other 4xx/5xx throws HttpRequestException here, which the retry filter below
                // treats as transient.
                response.EnsureSuccessStatusCode();

                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    var contentRange = response.Content.Headers.ContentRange;
                    // A 206 is only appended when it starts exactly at our byte count, ends inside
                    // the file, matches a known total, and its body length equals To-From+1; e.g.
                    // have=1000, To=1999 needs a 1000-byte body. Any mismatch would corrupt the
                    // file, so it is discarded.
                    if (contentRange is null || !contentRange.Unit.Equals("bytes", StringComparison.OrdinalIgnoreCase)
                        || contentRange.From != have || contentRange.To is null
                        || contentRange.To < contentRange.From
                        || (contentRange.Length is { } length && contentRange.To >= length)
                        || (expectedBytes > 0 && contentRange.Length != expectedBytes)
                        || (response.Content.Headers.ContentLength is { } partialLength
                            && partialLength != contentRange.To - contentRange.From + 1))
                    {
                        if (File.Exists(part))
                            File.Delete(part);
                        throw new IOException("Сервер вернул неверный диапазон файла — качаем заново.");
                    }
                }

                // A non-206 answer to a resume request restarts the partial file from zero.
                var resumed = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (!resumed)
                    have = 0;
                // Total prefers the caller's known size, then the full length from Content-Range,
                // then have + body length; e.g. a 206 with 500 bytes after 1000 gives 1500. 0
                // means unknown, which skips the final length check.
                var total = expectedBytes > 0
                    ? expectedBytes
                    : response.Content.Headers.ContentRange?.Length
                      ?? (response.Content.Headers.ContentLength is { } responseLength ? have + responseLength : 0L);

                await using var source = await response.Content.ReadAsStreamAsync(token);
                // Append only when the server really continued our bytes; otherwise Create
                // truncates the stale partial file.
                await using var file = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
                var buffer = new byte[128 * 1024];
                int read;
                while ((read = await ReadGuardedAsync(source, buffer, token)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), token);
                    have += read;
                    progress?.Invoke(have, total);
                }
                // Close the part file before the move: it is open unshared, so Windows refuses to move it.
                await file.DisposeAsync();

                // Truncated download: the .part file is only moved into place once the bytes received match the advertised total.
                if (total > 0 && have != total)
                    throw new IOException($"Загрузка оборвалась: {have} из {total} байт.");

                // Overwrites any existing destination; only reached after the length check passed.
                File.Move(part, destination, true);
                return;
            }
            catch (Exception error) when ((error is HttpRequestException or IOException or TimeoutException) && attempt < attempts)
            {
                onRetry?.Invoke(attempt, error);
                // Linear backoff: 2 s, 4 s, 6 s. The delay honours the token, so a cancel during
                // the wait ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), token);
            }
            // Reached only after a caught, retried error.
            attempt++;
        }
    }

    /// <summary>True when <paramref name="error"/> is a transient network failure: an HTTP or timeout error, or an I/O error
    /// other than a full disk.</summary>
    public static bool IsNetworkError(Exception error) =>
        error is HttpRequestException or TimeoutException or IOException { HResult: not unchecked((int)0x80070070) };

    /// <summary>
    /// `SendAsync` with header-read only (no body buffering) and a stall guard, combined with the caller's cancel token so
    /// either cancels the work — but only a stall is converted to <see cref="TimeoutException"/>; a real user cancel propagates as-is.
    /// </summary>
    private static async Task<HttpResponseMessage> SendGuardedAsync(HttpClient http, HttpRequestMessage request, CancellationToken token)
    {
        // A fresh stall timer per call, linked to the caller's token, so a stall and a user cancel
        // both abort the send.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
        stall.CancelAfter(StallTimeout);
        try
        {
            return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("Сервер не отвечает.");
        }
    }

    /// <summary>One stream read with the stall guard.</summary>
    private static async Task<int> ReadGuardedAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        // The 45 s window restarts for every read, so only a read that gets no data for that long
        // counts as a stall, not a slow overall download.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
        stall.CancelAfter(StallTimeout);
        try
        {
            return await stream.ReadAsync(buffer, stall.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("Сервер перестал отвечать во время загрузки.");
        }
    }
}
