namespace PelteTec.Contracts.Manifests;

/// <summary>
/// One release of a channel: the files that make it up and how each is treated on disk.
/// </summary>
public sealed class PatchManifest
{
    public required string Channel { get; init; }
    public required string Version { get; init; }
    public IReadOnlyList<PatchManifestFileEntry> Files { get; init; } = [];
}

public sealed class PatchManifestFileEntry
{
    /// <summary>
    /// Relative to the install root, with '/' separators.
    /// </summary>
    public required string Path { get; init; }
    public string ObjectKey { get; init; } = string.Empty;
    public long Size { get; init; }
    /// <summary>
    /// Hex; compared case-insensitively.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;
    public PatchFilePolicy Policy { get; init; }
}

public enum PatchFilePolicy
{
    Managed,
    Optional,
    PreserveUserEdited,
    Delete
}

public sealed class ManifestSignature
{
    public string Algorithm { get; init; } = string.Empty;
    public string KeyId { get; init; } = string.Empty;
    public string SignatureBase64 { get; init; } = string.Empty;
}

/// <summary>
/// The body of GET {api}/channels/{channel}/latest.
/// </summary>
public sealed class LatestManifestPointer
{
    public string LatestVersion { get; init; } = string.Empty;
    public string ManifestKey { get; init; } = string.Empty;
    public string ManifestSha256 { get; init; } = string.Empty;
    public ManifestSignature ManifestSignature { get; init; } = new();
}
