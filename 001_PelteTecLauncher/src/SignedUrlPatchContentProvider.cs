/*
 * Fetches patch objects over short-lived signed URLs, either as a stream or straight into a file.
 * Both public entry points pass through SendWithRetriesAsync. It gets a URL from
 * GetSignedUrlAsync, sends the GET and hands a successful response to a consumer chosen by the
 * entry point. All parallel calls share one URL cache: it starts from the batch given to the
 * constructor, and each refresh overwrites the entry for its key. IsRetryable sorts failures into
 * those that wait and loop and those that are logged and rethrown; caller cancellation passes
 * through without a log entry.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using PelteTec.PatchCore;

namespace PelteTec.Launcher;

/// <summary>
/// Asks the patch API for fresh signed URLs of the given object keys.
/// </summary>
public delegate Task<IReadOnlyDictionary<string, SignedUrlBatchItem>> SignedUrlRefresher(
    IReadOnlyCollection<string> objectKeys,
    CancellationToken cancellationToken);

/// <summary>
/// Downloads objects through their signed URLs. Network errors, 5xx, 408 and 429 are retried with
/// exponential backoff; an expired URL or a 403 answer is replaced through the refresher first. A
/// 409 from the refresher means the release is gone and ends the patch with
/// PatchReleaseChangedException. Safe for parallel calls.
/// </summary>
public sealed class SignedUrlPatchContentProvider : IDirectDownloadPatchContentProvider
{
    private readonly HttpClient _http;
    private readonly ConcurrentDictionary<string, SignedUrlBatchItem> _signedUrls;
    private readonly int _retries;
    private readonly int _retryBaseDelayMs;
    private readonly LauncherDiagnostics _diagnostics;
    private readonly SignedUrlRefresher _refresher;

    public SignedUrlPatchContentProvider(
        HttpClient http,
        IReadOnlyDictionary<string, SignedUrlBatchItem> signedUrls,
        int retries,
        int retryBaseDelayMs,
        LauncherDiagnostics diagnostics,
        SignedUrlRefresher refresher)
    {
        _http = http;
        // Copies the starting batch, so refreshes never write into the caller's dictionary. Keys
        // compare ignoring case, so 'Data/Map.mul' and 'data/map.mul' share one entry. Entries are
        // replaced, never removed.
        _signedUrls = new ConcurrentDictionary<string, SignedUrlBatchItem>(signedUrls, StringComparer.OrdinalIgnoreCase);
        // A negative count means no retries. The number of attempts is retries + 1, so 3 allows up
        // to 4 requests.
        _retries = Math.Max(0, retries);
        _retryBaseDelayMs = Math.Max(0, retryBaseDelayMs);
        _diagnostics = diagnostics;
        _refresher = refresher;
    }

    /// <summary>
    /// A plain client with default settings. A request that outlasts HttpClient's default timeout
    /// ends in a TaskCanceledException, which IsRetryable retries as long as the caller has not
    /// cancelled.
    /// </summary>
    public static HttpClient CreateDownloadHttpClient() => new();

    /// <summary>
    /// Only opening is retried here. Once the body stream is returned, read errors on it reach the
    /// caller, not the retry loop.
    /// </summary>
    public Task<Stream> OpenReadAsync(string objectKey, CancellationToken cancellationToken = default) =>
        SendWithRetriesAsync(objectKey, response => response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken);

    public Task DownloadToFileAsync(
        string objectKey,
        string targetPath,
        long expectedSize,
        IProgress<long>? bytesDownloaded,
        CancellationToken cancellationToken) =>
        SendWithRetriesAsync(objectKey, async response =>
        {
            // The consumer owns the response, so it is disposed here when the copy ends, whether
            // or not the copy succeeds.
            using (response)
            {
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                // FileMode.Create truncates, so a retry after a broken body starts the file from
                // zero instead of appending to the partial copy.
                await using var target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    written += read;
                    // Reports the running total for this file, not the chunk size. After a retry
                    // the count starts again from the first chunk, so reported values can drop.
                    bytesDownloaded?.Report(written);
                }

                // InvalidDataException is not an IOException, so a size mismatch is not retried;
                // it is logged as download_failed and thrown.
                if (written != expectedSize)
                {
                    throw new InvalidDataException($"Downloaded {written} bytes of '{objectKey}', expected {expectedSize}.");
                }

                // The value only fills SendWithRetriesAsync's type parameter.
                return true;
            }
        }, cancellationToken);

    /// <summary>
    /// A successful response is handed to consume, which owns it from then on.
    /// </summary>
    private async Task<T> SendWithRetriesAsync<T>(string objectKey, Func<HttpResponseMessage, Task<T>> consume, CancellationToken cancellationToken)
    {
        // Recomputed from each response's status. After a 403, the next attempt fetches a new URL
        // instead of reusing the cached one.
        var refresh = false;
        // The first catch applies only while attempt <= _retries. The last attempt's failure
        // therefore goes to the second catch, or, on caller cancellation, out unhandled.
        for (var attempt = 1; ; attempt++)
        {
            HttpResponseMessage? response = null;
            try
            {
                var item = await GetSignedUrlAsync(objectKey, refresh, cancellationToken).ConfigureAwait(false);
                // ResponseHeadersRead returns as soon as the headers arrive, so consume streams
                // the body instead of it being buffered here.
                response = await _http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                refresh = response.StatusCode == HttpStatusCode.Forbidden;
                if (refresh || IsTransient(response.StatusCode))
                {
                    // Turns 403 and transient statuses into an exception that carries the status,
                    // so the filters below classify them alongside network failures.
                    throw new HttpRequestException($"Download of '{objectKey}' answered {(int)response.StatusCode}.", null, response.StatusCode);
                }

                // Any other non-success status, such as 404, throws with that status. IsRetryable
                // rejects it, so it fails on the first try.
                response.EnsureSuccessStatusCode();
                // Exceptions from consume are caught below as well, so an IOException from a
                // broken body is retried.
                return await consume(response).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt <= _retries && IsRetryable(ex, cancellationToken))
            {
                response?.Dispose();
                _diagnostics.Info("download_retry", LauncherLogPhase.Download, LauncherErrorCode.Download);
                // Waits base × 2^(attempt-1): with a 500 ms base the waits are 500, 1000 and 2000
                // ms, and the exponent stops at 16. A cancel during the wait throws out of the
                // loop.
                await Task.Delay(_retryBaseDelayMs * (1 << Math.Min(attempt - 1, 16)), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                response?.Dispose();
                _diagnostics.Error("download_failed", LauncherErrorCode.Download, LauncherLogPhase.Download);
                throw;
            }
        }
    }

    private async Task<SignedUrlBatchItem> GetSignedUrlAsync(string objectKey, bool refresh, CancellationToken cancellationToken)
    {
        // The cached URL is reused only if it has not expired by the local clock and no refresh
        // was asked for.
        if (!refresh &&
            _signedUrls.TryGetValue(objectKey, out var current) &&
            current.ExpiresAtUtc > DateTimeOffset.UtcNow)
        {
            return current;
        }

        IReadOnlyDictionary<string, SignedUrlBatchItem> fresh;
        try
        {
            // Asks for this one key only. Parallel callers missing the same key can each call the
            // refresher; the last store wins.
            fresh = await _refresher([objectKey], cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
        {
            // Only a 409 becomes PatchReleaseChangedException. Other refresher failures propagate
            // unchanged and may still pass IsRetryable.
            throw new PatchReleaseChangedException($"The release no longer serves '{objectKey}'.", ex);
        }

        // A missing key yields a default pair whose Value is null, which leads to the throw.
        var item = fresh.FirstOrDefault(pair => string.Equals(pair.Key, objectKey, StringComparison.OrdinalIgnoreCase)).Value
                   ?? throw new InvalidDataException($"No signed URL returned for '{objectKey}'.");
        _signedUrls[objectKey] = item;
        return item;
    }

    /// <summary>
    /// Any status from 500 up counts, including 501 and 505.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>
    /// Network failures (no status), transient or 403 answers, broken bodies and HttpClient
    /// timeouts; never the caller's cancellation or a changed release.
    /// </summary>
    private static bool IsRetryable(Exception ex, CancellationToken cancellationToken) => ex switch
    {
        HttpRequestException http => http.StatusCode is null or HttpStatusCode.Forbidden || IsTransient(http.StatusCode.Value),
        IOException => true,
        TaskCanceledException => !cancellationToken.IsCancellationRequested,
        _ => false
    };
}
