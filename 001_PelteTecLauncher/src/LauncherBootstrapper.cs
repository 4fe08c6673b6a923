/*
 * Drives one update-and-launch cycle. It reads the channel's latest pointer, downloads the
 * manifest, verifies its signature, plans and applies file changes under the install root, caches
 * the verified manifest, and optionally starts the game. RunAsync and VerifyAsync both go through
 * PatchAsync, which repeats the whole pass when the release changes mid-patch. TryPlay and CanPlay
 * skip the network and rely on the manifest cached by the last successful pass. That cached file
 * under .peltetec is the shared state: it is written only after the executor finishes, and its
 * presence is what the play checks and the uninstall code look for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelteTec.Contracts.Manifests;
using PelteTec.PatchCore;

namespace PelteTec.Launcher;

public sealed class LauncherBootstrapper
{
    private const string LocalStateDirectoryName = ".peltetec";
    private const string CachedManifestFileName = "latest-manifest.json";
    /// <summary>
    /// Total passes allowed when the release changes during patching, meaning two retries after the
    /// first attempt.
    /// </summary>
    private const int MaxPatchPlans = 3;

    private readonly LauncherApiClient _apiClient;
    private readonly ManifestSignatureVerifier _signatureVerifier;
    private readonly PatchPlanner _planner = new();
    private readonly PatchExecutor _executor = new();
    private readonly LaunchService _launchService;
    private readonly LauncherDiagnostics _diagnostics;
    private readonly Func<HttpClient> _downloadHttpClientFactory;
    /// <summary>
    /// When set, this factory replaces the default signed-URL provider; the public constructor
    /// leaves it null.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, SignedUrlBatchItem>, LauncherSettings, IPatchContentProvider>? _contentProviderFactory;

    /// <summary>
    /// The public entry uses the default download HttpClient factory and no provider override.
    /// </summary>
    public LauncherBootstrapper(
        LauncherApiClient apiClient,
        ManifestSignatureVerifier signatureVerifier,
        LaunchService launchService,
        LauncherDiagnostics diagnostics)
        : this(
            apiClient,
            signatureVerifier,
            launchService,
            diagnostics,
            SignedUrlPatchContentProvider.CreateDownloadHttpClient)
    {
    }

    internal LauncherBootstrapper(
        LauncherApiClient apiClient,
        ManifestSignatureVerifier signatureVerifier,
        LaunchService launchService,
        LauncherDiagnostics diagnostics,
        Func<HttpClient> downloadHttpClientFactory)
        : this(
            apiClient,
            signatureVerifier,
            launchService,
            diagnostics,
            downloadHttpClientFactory,
            null)
    {
    }

    internal LauncherBootstrapper(
        LauncherApiClient apiClient,
        ManifestSignatureVerifier signatureVerifier,
        LaunchService launchService,
        LauncherDiagnostics diagnostics,
        Func<HttpClient> downloadHttpClientFactory,
        Func<IReadOnlyDictionary<string, SignedUrlBatchItem>, LauncherSettings, IPatchContentProvider>? contentProviderFactory)
    {
        _apiClient = apiClient;
        _signatureVerifier = signatureVerifier;
        _launchService = launchService;
        _diagnostics = diagnostics;
        _downloadHttpClientFactory = downloadHttpClientFactory;
        _contentProviderFactory = contentProviderFactory;
    }

    /// <summary>
    /// A nonzero patch exit code is returned as is and no launch is tried; with AutoLaunch off, a
    /// successful patch returns 0.
    /// </summary>
    public async Task<int> RunAsync(
        LauncherSettings settings,
        CancellationToken cancellationToken = default,
        IProgress<LauncherProgressUpdate>? progress = null)
    {
        var patchResult = await PatchAsync(settings, cancellationToken, progress).ConfigureAwait(false);
        if (patchResult.ExitCode != 0)
        {
            return patchResult.ExitCode;
        }

        if (!settings.AutoLaunch)
        {
            return 0;
        }

        return Play(settings, patchResult.Manifest, progress)
            ? (int)LauncherExitCode.Completed
            : (int)LauncherExitCode.LaunchFailed;
    }

    /// <summary>
    /// Runs the same full patch pass as RunAsync, so files are downloaded and deleted, but it never
    /// launches; the result carries counts instead of an exit code.
    /// </summary>
    public async Task<LauncherVerifyResult> VerifyAsync(
        LauncherSettings settings,
        CancellationToken cancellationToken = default,
        IProgress<LauncherProgressUpdate>? progress = null)
    {
        var patchResult = await PatchAsync(settings, cancellationToken, progress).ConfigureAwait(false);
        return new LauncherVerifyResult
        {
            LatestVersion = patchResult.LatestVersion,
            ManifestKey = patchResult.ManifestKey,
            SignatureValid = patchResult.SignatureValid,
            DownloadCount = patchResult.DownloadedCount,
            DeleteCount = patchResult.DeletedCount,
            SkipCount = patchResult.SkippedCount,
        };
    }

    public bool TryPlay(
        LauncherSettings settings,
        IProgress<LauncherProgressUpdate>? progress,
        out string error)
    {
        error = string.Empty;
        // The cached manifest stands for a completed install; when it is missing or unreadable,
        // its message becomes error and no launch is tried.
        var manifest = TryLoadCachedManifest(settings.InstallRoot, out error);
        return manifest is not null && Play(settings, manifest, progress, out error);
    }

    public bool CanPlay(LauncherSettings settings)
    {
        // Needs both a readable cached manifest and the client executable; the executable's
        // '/'-separated path is converted to the OS separator before joining.
        return TryLoadCachedManifest(settings.InstallRoot, out _) is not null &&
               File.Exists(Path.GetFullPath(Path.Combine(settings.InstallRoot, LaunchService.ClassicUoExecutablePath.Replace('/', Path.DirectorySeparatorChar))));
    }

    private async Task<LauncherPatchResult> PatchAsync(
        LauncherSettings settings,
        CancellationToken cancellationToken,
        IProgress<LauncherProgressUpdate>? progress)
    {
        // Attempts 1 and 2 catch PatchReleaseChangedException and start a fresh pass from a new
        // latest pointer. On attempt 3 the filter is false, so the exception propagates. Any other
        // exception propagates at once.
        for (var plan = 1; ; plan++)
        {
            try
            {
                return await PatchOnceAsync(settings, cancellationToken, progress).ConfigureAwait(false);
            }
            catch (PatchReleaseChangedException)
                when (plan < MaxPatchPlans)
            {
                _diagnostics.Info("patch_release_changed_replanning", phase: LauncherLogPhase.Patch);
            }
        }
    }

    private async Task<LauncherPatchResult> PatchOnceAsync(
        LauncherSettings settings,
        CancellationToken cancellationToken,
        IProgress<LauncherProgressUpdate>? progress)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Seven ReportStatus calls run on the success path (initializing, fetching, manifest,
        // verifying, plan, applying, complete), so the counter ends at 7/7; Math.Min keeps it from
        // going past 7.
        var totalSteps = 7;
        var currentStep = 0;
        void ReportStatus(string status)
        {
            currentStep = Math.Min(currentStep + 1, totalSteps);
            progress?.Report(new LauncherProgressUpdate(currentStep, totalSteps, status));
        }

        ReportStatus("Initializing launcher...");
        // The install root must exist before the planner and executor work in it.
        Directory.CreateDirectory(settings.InstallRoot);
        _diagnostics.Info("launcher_start", phase: LauncherLogPhase.Startup);
        ReportStatus("Fetching latest release...");
        var latest = await _apiClient.GetLatestAsync(settings.Channel, cancellationToken);
        _diagnostics.Info("update_check_started", phase: LauncherLogPhase.UpdateCheck);

        ReportStatus("Downloading manifest...");
        var manifestRaw = await _apiClient.GetManifestRawAsync(latest.ManifestKey, cancellationToken);
        // The signature is checked over the UTF-8 bytes of the text as received, before any
        // parsing.
        var manifestBytes = Encoding.UTF8.GetBytes(manifestRaw);
        ReportStatus("Verifying manifest...");
        var signatureValid = _signatureVerifier.Verify(
            manifestBytes,
            latest.ManifestSha256,
            latest.ManifestSignature.Algorithm,
            latest.ManifestSignature.SignatureBase64,
            latest.ManifestSignature.KeyId);

        // On failure no plan is made and nothing on disk changes; the failure status becomes step
        // 5 of 7.
        if (!signatureValid)
        {
            _diagnostics.Error(
                "verify_failed",
                LauncherErrorCode.Verification,
                LauncherLogPhase.ManifestVerification);
            ReportStatus("Manifest verification failed.");
            return new LauncherPatchResult
            {
                ExitCode = (int)LauncherExitCode.VerificationFailed,
                LatestVersion = latest.LatestVersion,
                ManifestKey = latest.ManifestKey,
                SignatureValid = false,
            };
        }

        _diagnostics.Info("manifest_verified", phase: LauncherLogPhase.ManifestVerification);
        var manifest = ManifestJsonSerializer.DeserializeManifest(manifestRaw);
        // A correctly signed manifest for another channel gets the same verification exit code and
        // also reports SignatureValid false. In this case no status step is reported.
        if (!string.Equals(manifest.Channel, settings.Channel, StringComparison.Ordinal))
        {
            _diagnostics.Error(
                "verify_failed",
                LauncherErrorCode.Verification,
                LauncherLogPhase.ManifestVerification);
            return new LauncherPatchResult
            {
                ExitCode = (int)LauncherExitCode.VerificationFailed,
                LatestVersion = latest.LatestVersion,
                ManifestKey = latest.ManifestKey,
                SignatureValid = false,
            };
        }

        // The planner works from the install root and the manifest; its download, delete and skip
        // counts feed the status text and decide whether URLs are needed.
        var plan = _planner.CreatePlan(settings.InstallRoot, manifest);
        ReportStatus($"Patch plan ready (download {plan.DownloadCount}, delete {plan.DeleteCount}, skip {plan.SkipCount}).");
        _diagnostics.Info("patch_plan", phase: LauncherLogPhase.Patch);

        HttpClient? downloadHttpClient = null;
        IPatchContentProvider contentProvider;
        // Signed URLs are requested only when something must be downloaded; otherwise the empty
        // provider is used, and any read from it would throw.
        if (plan.DownloadCount > 0)
        {
            // Keys are deduplicated ignoring case, so each object is requested once, matching the
            // case-insensitive dictionary the API returns.
            var downloadKeys = plan.Operations
                .Where(static op => op.Type == PatchOperationType.Download)
                .Select(static op => op.File.ObjectKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var signedUrls = await _apiClient.GetSignedUrlsAsync(
                settings.Channel,
                latest.LatestVersion,
                downloadKeys,
                cancellationToken);
            _diagnostics.Info("download_urls_loaded", phase: LauncherLogPhase.Download);

            if (_contentProviderFactory is not null)
            {
                contentProvider = _contentProviderFactory(signedUrls, settings);
            }
            else
            {
                // Only this branch creates an HttpClient here; the finally block below disposes it
                // after execution, including when execution throws.
                downloadHttpClient = _downloadHttpClientFactory();
                // The last argument lets the provider ask the API for new signed URLs for given
                // keys, always for the same channel and version as this pass.
                contentProvider = new SignedUrlPatchContentProvider(
                    downloadHttpClient,
                    signedUrls,
                    settings.DownloadRetries,
                    settings.RetryBaseDelayMs,
                    _diagnostics,
                    async (keys, ct) =>
                        await _apiClient.GetSignedUrlsAsync(settings.Channel, latest.LatestVersion, keys, ct));
            }
        }
        else
        {
            contentProvider = EmptyPatchContentProvider.Instance;
        }

        PatchExecutionResult executionResult;
        try
        {
            ReportStatus("Applying patch files...");
            // At least one parallel download is used even when settings give 0 or less.
            executionResult = await _executor.ExecuteAsync(
                settings.InstallRoot,
                plan,
                contentProvider,
                new PatchExecutionOptions
                {
                    MaxParallelDownloads = Math.Max(1, settings.MaxParallelDownloads),
                    Progress = new Progress<PatchDownloadProgressUpdate>(patchProgress =>
                    {
                        // Each fraction is 0 when its total is not positive, which avoids dividing
                        // by zero; e.g. 512 of 2048 bytes gives 0.25. Download updates reuse the
                        // current step (6) instead of advancing it.
                        var currentCompleted = patchProgress.FileBytesTotal <= 0
                            ? 0d
                            : (double)patchProgress.FileBytesDownloaded / patchProgress.FileBytesTotal;
                        var totalCompleted = patchProgress.TotalBytes <= 0
                            ? 0d
                            : (double)patchProgress.TotalBytesDownloaded / patchProgress.TotalBytes;
                        progress?.Report(new LauncherProgressUpdate(
                            currentStep,
                            totalSteps,
                            "Downloading files...",
                            currentCompleted,
                            totalCompleted));
                    }),
                },
                cancellationToken);
        }
        finally
        {
            downloadHttpClient?.Dispose();
        }

        _diagnostics.Info("patch_applied", phase: LauncherLogPhase.Patch);

        // The manifest is cached only after execution returns, so a pass that throws earlier
        // leaves any previously cached manifest in place.
        CacheManifest(settings.InstallRoot, manifestRaw);
        ReportStatus("Patch complete.");

        return new LauncherPatchResult
        {
            ExitCode = (int)LauncherExitCode.Completed,
            LatestVersion = latest.LatestVersion,
            ManifestKey = latest.ManifestKey,
            SignatureValid = true,
            DownloadedCount = executionResult.DownloadedCount,
            DeletedCount = executionResult.DeletedCount,
            SkippedCount = executionResult.SkippedCount,
            Manifest = manifest,
        };
    }

    private bool Play(
        LauncherSettings settings,
        PatchManifest manifest,
        IProgress<LauncherProgressUpdate>? progress)
    {
        return Play(settings, manifest, progress, out _);
    }

    /// <summary>
    /// Launch progress uses its own 1-of-1 scale, separate from the seven patch steps; the launch
    /// service fills error.
    /// </summary>
    private bool Play(
        LauncherSettings settings,
        PatchManifest manifest,
        IProgress<LauncherProgressUpdate>? progress,
        out string error)
    {
        progress?.Report(new LauncherProgressUpdate(1, 1, "Launching game client..."));
        if (!_launchService.TryLaunch(settings.InstallRoot, out error))
        {
            _diagnostics.Error("launch_failed", LauncherErrorCode.Launch, LauncherLogPhase.Launch);
            progress?.Report(new LauncherProgressUpdate(1, 1, "Launch failed."));
            return false;
        }

        _diagnostics.Info("completed", phase: LauncherLogPhase.Launch);
        progress?.Report(new LauncherProgressUpdate(1, 1, "Launched: ClassicUO"));
        return true;
    }

    /// <summary>
    /// Manifest defaults to an empty one so failure results never carry null; only the Completed
    /// result holds the parsed manifest.
    /// </summary>
    private sealed class LauncherPatchResult
    {
        public int ExitCode { get; init; }
        public string LatestVersion { get; init; } = string.Empty;
        public string ManifestKey { get; init; } = string.Empty;
        public bool SignatureValid { get; init; }
        public int DownloadedCount { get; init; }
        public int DeletedCount { get; init; }
        public int SkippedCount { get; init; }
        public PatchManifest Manifest { get; init; } = new()
        {
            Channel = string.Empty,
            Version = string.Empty,
        };
    }

    /// <summary>
    /// Overwrites any earlier cached manifest with the raw verified text rather than a
    /// re-serialized copy.
    /// </summary>
    private static void CacheManifest(string installRoot, string manifestRaw)
    {
        var stateDirectory = Path.Combine(installRoot, LocalStateDirectoryName);
        Directory.CreateDirectory(stateDirectory);
        File.WriteAllText(Path.Combine(stateDirectory, CachedManifestFileName), manifestRaw, Encoding.UTF8);
    }

    /// <summary>
    /// Tells a missing file apart from one that cannot be read or parsed; every exception in the
    /// second case maps to the same message.
    /// </summary>
    private static PatchManifest? TryLoadCachedManifest(string installRoot, out string error)
    {
        error = string.Empty;
        var manifestPath = Path.Combine(installRoot, LocalStateDirectoryName, CachedManifestFileName);
        if (!File.Exists(manifestPath))
        {
            error = "No verified installation found. Run Verify first.";
            return null;
        }

        try
        {
            return ManifestJsonSerializer.DeserializeManifest(File.ReadAllText(manifestPath, Encoding.UTF8));
        }
        catch
        {
            error = "Cannot read local installation state. Run Verify first.";
            return null;
        }
    }
}
