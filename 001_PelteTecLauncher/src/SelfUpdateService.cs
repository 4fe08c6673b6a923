/*
 * Runs one launcher self-update attempt. It asks the API for the latest version, verifies the
 * signed manifest, plans file changes against the install root and downloads the needed files into
 * a per-version staging folder, checking each SHA-256. It then starts a separate updater process
 * with the staging path, install path, process id, restart command and manifest signature data.
 * The only state kept between runs is a per-version marker file, whose age blocks repeat attempts
 * for 15 minutes. Any failure is logged and reported as false, and true means only that the
 * updater process was launched.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using PelteTec.PatchCore;

namespace PelteTec.Launcher;

public sealed class SelfUpdateService
{
    /// <summary>
    /// A marker younger than this makes the same version's update be skipped.
    /// </summary>
    private static readonly TimeSpan RecentUpdateAttemptCooldown = TimeSpan.FromMinutes(15);
    private readonly LauncherApiClient _apiClient;
    private readonly ManifestSignatureVerifier _signatureVerifier;
    private readonly LauncherDiagnostics _diagnostics;
    private readonly UpdaterBundlePreparer _updaterBundlePreparer;
    private readonly PatchPlanner _planner = new();
    private readonly Func<string> _currentVersionProvider;
    private readonly Func<string> _targetRootProvider;
    private readonly Func<string, string> _stagingRootProvider;
    private readonly Func<HttpClient> _downloadHttpClientFactory;
    /// <summary>
    /// When null, the default SignedUrlPatchContentProvider is built over a client from
    /// _downloadHttpClientFactory.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, SignedUrlBatchItem>, LauncherSettings, IDirectDownloadPatchContentProvider>? _contentProviderFactory;
    /// <summary>
    /// Returns whether the updater counts as started; the default is StartUpdaterProcess.
    /// </summary>
    private readonly Func<ProcessStartInfo, bool> _startUpdaterProcess;

    public SelfUpdateService(LauncherApiClient apiClient, ManifestSignatureVerifier signatureVerifier, LauncherDiagnostics diagnostics)
        : this(apiClient, signatureVerifier, diagnostics, new UpdaterBundlePreparer())
    {
    }

    public SelfUpdateService(LauncherApiClient apiClient, ManifestSignatureVerifier signatureVerifier, LauncherDiagnostics diagnostics, UpdaterBundlePreparer updaterBundlePreparer)
        : this(
            apiClient,
            signatureVerifier,
            diagnostics,
            updaterBundlePreparer,
            GetCurrentVersion,
            () => AppContext.BaseDirectory,
            GetStagingRoot,
            SignedUrlPatchContentProvider.CreateDownloadHttpClient,
            null,
            StartUpdaterProcess)
    {
    }

    /// <summary>
    /// Takes every environment-dependent step as a delegate (version, paths, HTTP client, content
    /// provider, process start), so these can be replaced without touching disk, network or
    /// processes.
    /// </summary>
    internal SelfUpdateService(
        LauncherApiClient apiClient,
        ManifestSignatureVerifier signatureVerifier,
        LauncherDiagnostics diagnostics,
        UpdaterBundlePreparer updaterBundlePreparer,
        Func<string> currentVersionProvider,
        Func<string> targetRootProvider,
        Func<string, string> stagingRootProvider,
        Func<HttpClient> downloadHttpClientFactory,
        Func<IReadOnlyDictionary<string, SignedUrlBatchItem>, LauncherSettings, IDirectDownloadPatchContentProvider>? contentProviderFactory,
        Func<ProcessStartInfo, bool> startUpdaterProcess)
    {
        _apiClient = apiClient;
        _signatureVerifier = signatureVerifier;
        _diagnostics = diagnostics;
        _updaterBundlePreparer = updaterBundlePreparer;
        _currentVersionProvider = currentVersionProvider;
        _targetRootProvider = targetRootProvider;
        _stagingRootProvider = stagingRootProvider;
        _downloadHttpClientFactory = downloadHttpClientFactory;
        _contentProviderFactory = contentProviderFactory;
        _startUpdaterProcess = startUpdaterProcess;
    }

    /// <summary>
    /// Returns false when updates are disabled, when the launcher is already current, when an
    /// attempt is being suppressed, or on any failure. Progress reports step numbers 1 to 6.
    /// </summary>
    public async Task<bool> TryStartUpdateAsync(
        LauncherSettings settings,
        string[] originalArgs,
        IProgress<LauncherProgressUpdate>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!settings.LauncherUpdateEnabled)
        {
            return false;
        }

        try
        {
            progress?.Report(new LauncherProgressUpdate(1, 6, "Checking launcher update...", null, null));
            var latest = await _apiClient.GetLatestAsync(settings.LauncherUpdateChannel, cancellationToken).ConfigureAwait(false);
            // IsNewer is false if either string fails Version parsing, so an unparsable version
            // means no update.
            if (!IsNewer(latest.LatestVersion, _currentVersionProvider()))
            {
                _diagnostics.Info("completed", LauncherLogPhase.SelfUpdate);
                progress?.Report(new LauncherProgressUpdate(6, 6, "Launcher is up to date.", 1d, 1d));
                return false;
            }

            if (ShouldSuppressRecentAttempt(latest.LatestVersion))
            {
                _diagnostics.Info("self_update_recent_attempt_skipped", LauncherLogPhase.SelfUpdate);
                return false;
            }

            progress?.Report(new LauncherProgressUpdate(2, 6, $"New launcher patch found: v{latest.LatestVersion}.", null, null));
            var manifestRaw = await _apiClient.GetManifestRawAsync(latest.ManifestKey, cancellationToken).ConfigureAwait(false);
            // The signature is checked over the exact UTF-8 bytes of the raw text, before it is
            // deserialized.
            var manifestBytes = Encoding.UTF8.GetBytes(manifestRaw);

            progress?.Report(new LauncherProgressUpdate(3, 6, "Verifying launcher patch...", null, null));
            if (!_signatureVerifier.Verify(manifestBytes, latest.ManifestSha256, latest.ManifestSignature.Algorithm, latest.ManifestSignature.SignatureBase64, latest.ManifestSignature.KeyId))
            {
                _diagnostics.Error("verify_failed", LauncherErrorCode.Verification, LauncherLogPhase.SelfUpdate);
                return false;
            }

            var manifest = PelteTec.Contracts.Manifests.ManifestJsonSerializer.DeserializeManifest(manifestRaw);
            // An ordinal, case-sensitive match, so a validly signed manifest for another channel
            // is rejected.
            if (!string.Equals(manifest.Channel, settings.LauncherUpdateChannel, StringComparison.Ordinal))
            {
                _diagnostics.Error("verify_failed", LauncherErrorCode.Verification, LauncherLogPhase.SelfUpdate);
                return false;
            }

            var targetRoot = _targetRootProvider();
            // The plan compares the manifest with files already in the install root; an empty plan
            // ends here without touching staging.
            var plan = _planner.CreatePlan(targetRoot, manifest);
            if (plan.DownloadCount == 0 && plan.DeleteCount == 0)
            {
                _diagnostics.Info("completed", LauncherLogPhase.SelfUpdate);
                progress?.Report(new LauncherProgressUpdate(6, 6, "Launcher is up to date.", 1d, 1d));
                return false;
            }

            var stagingRoot = _stagingRootProvider(latest.LatestVersion);
            // Removes leftovers from earlier attempts. With the default staging root, the attempt
            // marker lives in this same folder and is deleted too; it is written again just before
            // the updater starts.
            PrepareCleanDirectory(stagingRoot);

            var downloadOperations = plan.Operations.Where(operation => operation.Type == PatchOperationType.Download).ToArray();
            // Keys are deduplicated case-insensitively, so files sharing an object key are
            // requested once; a delete-only plan yields none and skips the API call.
            var selfUpdateFileKeys = downloadOperations.Select(operation => operation.File.ObjectKey).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            IReadOnlyDictionary<string, SignedUrlBatchItem> signedUrls = new Dictionary<string, SignedUrlBatchItem>(StringComparer.OrdinalIgnoreCase);
            if (selfUpdateFileKeys.Length > 0)
            {
                signedUrls = await _apiClient.GetSignedUrlsAsync(settings.LauncherUpdateChannel, latest.LatestVersion, selfUpdateFileKeys, cancellationToken).ConfigureAwait(false);
            }

            // The client exists only when the default provider is used; `using` on a null value is
            // allowed and disposes nothing.
            using var downloadHttpClient = _contentProviderFactory is null ? _downloadHttpClientFactory() : null;
            // The default provider gets a refresher that asks for new signed URLs for the same
            // channel and version.
            var provider = _contentProviderFactory?.Invoke(signedUrls, settings)
                ?? new SignedUrlPatchContentProvider(downloadHttpClient!, signedUrls, settings.DownloadRetries, settings.RetryBaseDelayMs, _diagnostics,
                    new SignedUrlRefresher((keys, ct) => _apiClient.GetSignedUrlsAsync(settings.LauncherUpdateChannel, latest.LatestVersion, keys, ct)));

            var totalFiles = downloadOperations.Length;
            var completedFiles = 0;
            // Negative sizes count as zero so they cannot shrink the total.
            var totalBytes = downloadOperations.Sum(operation => Math.Max(0L, operation.File.Size));
            var completedBytes = 0L;

            foreach (var operation in downloadOperations)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = operation.File;
                var targetPath = PatchPathResolver.ResolveLocalPath(stagingRoot, file.Path);
                SafeFileSystem.SafeCreateDirectoryForFile(stagingRoot, targetPath);

                // Built once per file and reused by the per-chunk callback below.
                var status = $"Downloading launcher patch ({completedFiles + 1}/{totalFiles}): {file.Path}";
                var fileSize = Math.Max(0L, file.Size);
                // A copy taken before the download, because the callback must not see
                // completedBytes after it is increased for this file.
                var bytesBeforeFile = completedBytes;
                progress?.Report(new LauncherProgressUpdate(4, 6, status, 0d,
                    ByteRatio(bytesBeforeFile, totalBytes, completedFiles, totalFiles)));

                IProgress<long>? downloadProgress = progress is null
                    ? null
                    : new InlineProgress<long>(downloaded =>
                    {
                        // Example: fileSize 1000, bytesBeforeFile 2000, totalBytes 4000,
                        // downloaded 1200 → clamped 1000, file fraction 1.0, overall
                        // (2000+1000)/4000 = 0.75.
                        var clamped = Math.Clamp(downloaded, 0L, fileSize);
                        progress.Report(new LauncherProgressUpdate(4, 6, status,
                            fileSize > 0L ? (double)clamped / fileSize : null,
                            ByteRatio(bytesBeforeFile + clamped, totalBytes, completedFiles, totalFiles)));
                    });

                await provider.DownloadToFileAsync(file.ObjectKey, targetPath, file.Size, downloadProgress, cancellationToken).ConfigureAwait(false);

                // Lower-case hex compared without regard to case; a mismatch throws, the catch
                // below turns it into false, and later files are not downloaded.
                var actualHash = ComputeFileSha256(targetPath);
                if (!string.Equals(actualHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Self-update hash mismatch for '{file.Path}'.");
                }

                completedFiles++;
                completedBytes += fileSize;
                progress?.Report(new LauncherProgressUpdate(4, 6, $"Downloaded launcher patch: {completedFiles}/{totalFiles}", 1d,
                    ByteRatio(completedBytes, totalBytes, completedFiles, totalFiles)));
            }

            progress?.Report(new LauncherProgressUpdate(5, 6, "Preparing launcher updater...", null, null));
            // The raw text is saved so the updater can check it again against the SHA-256 and
            // signature passed on its command line.
            await File.WriteAllTextAsync(Path.Combine(stagingRoot, "manifest.json"), manifestRaw, cancellationToken).ConfigureAwait(false);

            // Checked before preparing the bundle, so a missing updater stops the attempt without
            // starting anything.
            var updaterPath = ResolveUpdaterPath(targetRoot);
            if (!File.Exists(updaterPath))
            {
                _diagnostics.Error("self_update_failed", LauncherErrorCode.Updater, LauncherLogPhase.SelfUpdate);
                return false;
            }

            // The bundle's RunPath and RunRoot become the executable and working directory of the
            // updater process.
            var bundle = _updaterBundlePreparer.Prepare(targetRoot, latest.LatestVersion);
            if (!bundle.Success)
            {
                _diagnostics.Error("self_update_failed", LauncherErrorCode.Updater, LauncherLogPhase.SelfUpdate);
                return false;
            }

            // Environment.ProcessPath can be null; the assembly location is used then.
            var currentExePath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
            // The arguments are joined with newlines and Base64-encoded into one safe token, e.g.
            // ["--config","a b.json"] → "--config\na b.json" → Base64.
            var args64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join('\n', originalArgs)));
            var psi = new ProcessStartInfo
            {
                FileName = bundle.RunPath,
                WorkingDirectory = bundle.RunRoot,
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // ArgumentList quotes each element on its own, so paths containing spaces stay intact.
            psi.ArgumentList.Add("--source"); psi.ArgumentList.Add(stagingRoot);
            psi.ArgumentList.Add("--target"); psi.ArgumentList.Add(targetRoot);
            psi.ArgumentList.Add("--pid"); psi.ArgumentList.Add(Environment.ProcessId.ToString());
            psi.ArgumentList.Add("--restart"); psi.ArgumentList.Add(currentExePath);
            psi.ArgumentList.Add("--args64"); psi.ArgumentList.Add(args64);
            psi.ArgumentList.Add("--manifest"); psi.ArgumentList.Add(Path.Combine(stagingRoot, "manifest.json"));
            psi.ArgumentList.Add("--manifest-sha256"); psi.ArgumentList.Add(latest.ManifestSha256);
            psi.ArgumentList.Add("--manifest-signature-algorithm"); psi.ArgumentList.Add(latest.ManifestSignature.Algorithm);
            psi.ArgumentList.Add("--manifest-signature-key-id"); psi.ArgumentList.Add(latest.ManifestSignature.KeyId);
            psi.ArgumentList.Add("--manifest-signature-base64"); psi.ArgumentList.Add(latest.ManifestSignature.SignatureBase64);
            psi.ArgumentList.Add("--channel"); psi.ArgumentList.Add(settings.LauncherUpdateChannel);
            // Written before the launch, so a failed start still blocks retries of this version
            // for the cooldown.
            MarkUpdateAttemptStarted(latest.LatestVersion);

            if (!_startUpdaterProcess(psi))
            { _diagnostics.Error("self_update_failed", LauncherErrorCode.Updater, LauncherLogPhase.SelfUpdate); return false; }

            progress?.Report(new LauncherProgressUpdate(6, 6, "Starting launcher updater...", 1d, 1d));
            _diagnostics.Info("self_update_started", LauncherLogPhase.SelfUpdate);
            return true;
        }
        catch
        {
            // Every exception, cancellation included, ends here as a logged failure and false.
            _diagnostics.Error("self_update_failed", LauncherErrorCode.Unknown, LauncherLogPhase.SelfUpdate);
            return false;
        }
    }

    /// <summary>
    /// Fraction of total bytes processed, combining fully completed files with progress
    /// within the file currently downloading. Falls back to a file-count ratio when the
    /// total size is unknown.
    /// </summary>
    private static double ByteRatio(long doneBytes, long totalBytes, int doneFiles, int totalFiles)
    {
        if (totalBytes > 0L)
        {
            return Math.Clamp((double)doneBytes / totalBytes, 0d, 1d);
        }

        // With no known size it falls back to file counts, e.g. 1 of 4 files → 0.25; no files at
        // all → 1.
        return totalFiles > 0 ? (double)doneFiles / totalFiles : 1d;
    }

    private static string GetCurrentVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
    }

    private static bool StartUpdaterProcess(ProcessStartInfo psi)
    {
        var process = Process.Start(psi);
        if (process is null)
        {
            return false;
        }

        // Detect immediate startup failures (missing runtime, crash in Main) without
        // blocking for the updater's full run.
        process.WaitForExit(TimeSpan.FromMilliseconds(750));
        // An updater that exits within 750 ms, even with success, counts as not started.
        var started = !process.HasExited;
        // Disposing only releases the handle; the updater keeps running.
        process.Dispose();
        return started;
    }

    /// <summary>
    /// Versions compare field by field as numbers, so "1.2.10" is newer than "1.2.9".
    /// </summary>
    private static bool IsNewer(string candidate, string current)
    {
        return Version.TryParse(candidate, out var c) && Version.TryParse(current, out var cur) && c > cur;
    }

    private static string GetStagingRoot(string version)
    {
        // Characters invalid in file names become "_", e.g. "1.2/3" → "1.2_3", so the version
        // stays a single folder name.
        var safeVersion = string.Join("_", version.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelteTecLauncher", "updates", safeVersion);
    }

    private static bool ShouldSuppressRecentAttempt(string version)
    {
        var markerPath = GetAttemptMarkerPath(version);
        if (!File.Exists(markerPath))
        {
            return false;
        }

        // Only the file's last-write time is used; the timestamp text written into it is not read
        // back.
        var lastAttemptUtc = File.GetLastWriteTimeUtc(markerPath);
        return DateTime.UtcNow - lastAttemptUtc < RecentUpdateAttemptCooldown;
    }

    private static void MarkUpdateAttemptStarted(string version)
    {
        var markerPath = GetAttemptMarkerPath(version);
        // Never null, because the path is built from combined segments.
        var markerDirectory = Path.GetDirectoryName(markerPath)!;
        Directory.CreateDirectory(markerDirectory);
        File.WriteAllText(markerPath, DateTimeOffset.UtcNow.ToString("O"));
    }

    private static string GetAttemptMarkerPath(string version)
    {
        var safeVersion = string.Join("_", version.Split(Path.GetInvalidFileNameChars()));
        // Uses the same sanitizing as GetStagingRoot, so the marker sits inside the default
        // staging folder for that version.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelteTecLauncher", "updates", safeVersion, ".attempt-started");
    }

    /// <summary>
    /// Files are removed first, then nested directories longest path first, so children go before
    /// their parents; each non-recursive Directory.Delete then finds an empty folder.
    /// </summary>
    private static void PrepareCleanDirectory(string directory)
    {
        if (Directory.Exists(directory))
        {
            foreach (var file in SafeFileSystem.EnumerateFilesNoReparse(directory))
            {
                SafeFileSystem.SafeDeleteFile(directory, file);
            }

            foreach (var nested in SafeFileSystem.EnumerateDirectoriesNoReparse(directory).OrderByDescending(d => d.Length))
            {
                Directory.Delete(nested);
            }

            Directory.Delete(directory);
        }

        Directory.CreateDirectory(directory);
    }

    private static string ResolveUpdaterPath(string launcherRoot)
    {
        // The updater ships next to the launcher executable alongside every other
        // patch-managed file.
        return Path.Combine(launcherRoot, "updater.exe");
    }

    private static string ComputeFileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Lower-case hex, the same form the manifest hashes are compared against.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Minimal inline <see cref="IProgress{T}"/> (handlers let outer locals be captured).</summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        /// <summary>
        /// Report calls the handler directly on the reporting thread, unlike Progress&lt;T&gt;,
        /// which posts through the SynchronizationContext it captured.
        /// </summary>
        private readonly Action<T> _handler;
        public InlineProgress(Action<T> handler) => _handler = handler;
        public void Report(T value) => _handler(value);
    }
}
