/*
 * Builds a PatchPlan by checking each manifest entry against the file at its resolved local path,
 * giving one operation per entry in manifest order. PatchPlan's counts are recounted from
 * Operations on every read.
 */
using PelteTec.Contracts.Manifests;

namespace PelteTec.PatchCore;

public enum PatchOperationType
{
    Download,
    Delete,
    Skip
}

public sealed record PatchOperation(PatchOperationType Type, PatchManifestFileEntry File);

public sealed class PatchPlan
{
    public required IReadOnlyList<PatchOperation> Operations { get; init; }
    public int DownloadCount => Operations.Count(static op => op.Type == PatchOperationType.Download);
    public int DeleteCount => Operations.Count(static op => op.Type == PatchOperationType.Delete);
    public int SkipCount => Operations.Count(static op => op.Type == PatchOperationType.Skip);
}

/// <summary>
/// Compares the manifest with the install root: one operation for each manifest entry.
/// </summary>
public sealed class PatchPlanner
{
    public PatchPlan CreatePlan(string installRoot, PatchManifest manifest)
    {
        var operations = manifest.Files
            .Select(file => new PatchOperation(Decide(PatchPathResolver.ResolveLocalPath(installRoot, file.Path), file), file))
            .ToArray();
        return new PatchPlan { Operations = operations };
    }

    private static PatchOperationType Decide(string localPath, PatchManifestFileEntry file)
    {
        var exists = File.Exists(localPath);
        // Delete removes only files that exist, and PreserveUserEdited never overwrites an
        // existing file. Every other policy downloads unless the local copy matches both size and
        // hash.
        return file.Policy switch
        {
            PatchFilePolicy.Delete => exists ? PatchOperationType.Delete : PatchOperationType.Skip,
            PatchFilePolicy.PreserveUserEdited => exists ? PatchOperationType.Skip : PatchOperationType.Download,
            _ => exists && Matches(localPath, file) ? PatchOperationType.Skip : PatchOperationType.Download
        };
    }

    private static bool Matches(string localPath, PatchManifestFileEntry file)
    {
        // The cheap size check comes first, so a file of the wrong length is never hashed.
        if (new FileInfo(localPath).Length != file.Size)
        {
            return false;
        }

        using var stream = File.OpenRead(localPath);
        var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        // Compared ignoring case, as in PatchExecutor.
        return string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
