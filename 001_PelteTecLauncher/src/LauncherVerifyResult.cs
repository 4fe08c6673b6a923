/*
 * Holds the outcome of a verification: the latest version, its manifest key, whether the signature
 * was valid, and how many files to download, delete or skip.
 */
namespace PelteTec.Launcher;

public sealed class LauncherVerifyResult
{
    public required string LatestVersion { get; init; }
    public required string ManifestKey { get; init; }
    public required bool SignatureValid { get; init; }
    /// <summary>
    /// The three counts default to zero when not set.
    /// </summary>
    public int DownloadCount { get; init; }
    public int DeleteCount { get; init; }
    public int SkipCount { get; init; }
}
