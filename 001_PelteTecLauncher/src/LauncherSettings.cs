/*
 * Holds the launcher configuration as loaded from JSON, with defaults for every property a file
 * omits. Defaults are a 120-second request timeout, 4 parallel downloads, 6 retries and a 1000 ms
 * retry base delay. Most properties are init-only. InstallRoot alone is settable, so a stored user
 * choice can replace it after loading.
 */
using System.IO;
using PelteTec.Contracts.Manifests;

namespace PelteTec.Launcher;

public sealed class LauncherSettings
{
    public string ApiBaseUrl { get; init; } = "https://patcher.fentatec.com/api/v1";
    public string Channel { get; init; } = "stable";
    /// <summary>
    /// The default install root is a folder under the user's local application data, already made
    /// absolute.
    /// </summary>
    public string InstallRoot { get; set; } = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UO Reckoning"));
    public string? ManifestRsaPublicKeyPemPath { get; init; }
    public bool AllowDevManifestSignature { get; init; }
    public bool AutoLaunch { get; init; } = true;
    public int RequestTimeoutSeconds { get; init; } = 120;
    public int MaxParallelDownloads { get; init; } = 4;
    public int DownloadRetries { get; init; } = 6;
    public int RetryBaseDelayMs { get; init; } = 1000;
    public string? WebsiteUrl { get; init; }
    public string? DiscordUrl { get; init; }
    public bool LauncherUpdateEnabled { get; init; } = true;
    public string LauncherUpdateChannel { get; init; } = "launcher-stable";
    public string? LogDirectory { get; init; }

    public static string DefaultLogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelteTecLauncher",
        "logs");

    /// <summary>
    /// A blank LogDirectory falls back to the default folder. Any other value is made absolute, so
    /// a relative value resolves against the current working directory.
    /// </summary>
    public string EffectiveLogDirectory => !string.IsNullOrWhiteSpace(LogDirectory)
        ? Path.GetFullPath(LogDirectory)
        : DefaultLogDirectory;
}
