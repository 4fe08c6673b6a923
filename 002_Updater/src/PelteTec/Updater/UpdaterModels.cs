/*
 * Holds the inputs for one update run and the progress reports sent back to the window.
 */
namespace PelteTec.Updater;

public sealed class UpdaterRunOptions
{
    public required string SourceRoot { get; init; }

    public required string TargetRoot { get; init; }

    public required int ProcessId { get; init; }

    public string? RestartPath { get; init; }

    /// <summary>
    /// This is already a single quoted command-line string and is passed to the restarted launcher
    /// as is.
    /// </summary>
    public string RestartArguments { get; init; } = string.Empty;

    public string? ManifestPath { get; init; }

    public string? ManifestSha256 { get; init; }

    public string? ManifestSignatureAlgorithm { get; init; }

    public string? ManifestSignatureKeyId { get; init; }

    public string? ManifestSignatureBase64 { get; init; }

    /// <summary>
    /// When null, the key compiled into LauncherUpdater is used.
    /// </summary>
    public string? ManifestRsaPublicKeyPem { get; init; }

    public string ExpectedChannel { get; init; } = "launcher-stable";

    /// <summary>
    /// How long RunAsync waits for the old launcher to exit before going on anyway.
    /// </summary>
    public TimeSpan WaitForExitTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public IProgress<UpdaterProgressUpdate>? Progress { get; init; }
}

public readonly record struct UpdaterProgressUpdate(
    string Status,
    int Step,
    int TotalSteps,
    bool IsIndeterminate = false);
