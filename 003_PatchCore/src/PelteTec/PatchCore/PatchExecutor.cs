/*
 * Applies a PatchPlan to an install folder in two phases: all Download operations run in parallel
 * through DownloadAsync, then Delete operations run one at a time. Each download streams from the
 * content provider into a temporary sibling while hashing it. Only a copy whose size and SHA-256
 * match the manifest entry is moved over the target. Interlocked.Add merges the byte counts from
 * parallel workers into one running total for progress reports. Sharing and access errors on the
 * final move or delete become PatchFileInUseException.
 */
using System.Security.Cryptography;
using PelteTec.Contracts.Manifests;

namespace PelteTec.PatchCore;

public sealed class PatchExecutionOptions
{
    /// <summary>
    /// ExecuteAsync raises values below 1 to 1.
    /// </summary>
    public int MaxParallelDownloads { get; init; } = 4;
    public IProgress<PatchDownloadProgressUpdate>? Progress { get; init; }
}

public sealed record PatchExecutionResult(int DownloadedCount, int DeletedCount, int SkippedCount);

/// <summary>
/// TotalBytes is the sum of the sizes of all downloads in the plan.
/// </summary>
public readonly record struct PatchDownloadProgressUpdate(
    long FileBytesDownloaded,
    long FileBytesTotal,
    long TotalBytesDownloaded,
    long TotalBytes);

/// <summary>
/// Carries out a plan: downloads go to a temporary sibling, are checked against the manifest's
/// size and SHA-256, then replace the target.
/// </summary>
public sealed class PatchExecutor
{
    public const string TempSuffix = ".peltetec.tmp";

    public async Task<PatchExecutionResult> ExecuteAsync(
        string installRoot,
        PatchPlan plan,
        IPatchContentProvider provider,
        PatchExecutionOptions options,
        CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(installRoot);
        var downloads = plan.Operations.Where(static op => op.Type == PatchOperationType.Download).ToArray();
        // Negative sizes count as zero: sizes 10, 20 and -1 give a total of 30.
        var totalBytes = downloads.Sum(static op => Math.Max(0L, op.File.Size));
        var totalDownloaded = 0L;

        // The first failing download cancels the rest, and its exception leaves ExecuteAsync
        // before any delete runs, so a failed run deletes nothing.
        await Parallel.ForEachAsync(
            downloads,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.MaxParallelDownloads), CancellationToken = cancellationToken },
            async (op, ct) =>
            {
                var target = PatchPathResolver.ResolveLocalPath(root, op.File.Path);
                await DownloadAsync(root, target, op.File, provider, downloaded =>
                {
                    // Reports from several workers can arrive out of order, but each total is the
                    // exact sum at the moment of its own add.
                    var total = Interlocked.Add(ref totalDownloaded, downloaded.Delta);
                    options.Progress?.Report(new PatchDownloadProgressUpdate(downloaded.File, op.File.Size, total, totalBytes));
                }, ct).ConfigureAwait(false);
            }).ConfigureAwait(false);

        var deleted = 0;
        // Runs after all downloads, one at a time, checking for cancellation before each delete.
        foreach (var op in plan.Operations.Where(static op => op.Type == PatchOperationType.Delete))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = PatchPathResolver.ResolveLocalPath(root, op.File.Path);
            // A file that is already gone is not counted, so DeletedCount can be lower than the
            // plan's DeleteCount.
            if (File.Exists(target))
            {
                WhenInUse(target, () => SafeFileSystem.SafeDeleteFile(root, target));
                deleted++;
            }
        }

        // DownloadedCount is the number of planned downloads, all of which finished if this line
        // is reached. The skip count comes from the plan.
        return new PatchExecutionResult(downloads.Length, deleted, plan.SkipCount);
    }

    private static async Task DownloadAsync(
        string root,
        string target,
        PatchManifestFileEntry file,
        IPatchContentProvider provider,
        Action<(long File, long Delta)> onBytes,
        CancellationToken cancellationToken)
    {
        SafeFileSystem.SafeCreateDirectoryForFile(root, target);
        // The temp file sits in the target's own folder, next to the target.
        var tempPath = target + TempSuffix;
        SafeFileSystem.EnsureSafeTarget(root, tempPath);
        try
        {
            long written = 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Errors while reading the returned stream propagate from here and are not retried.
            await using (var source = await provider.OpenReadAsync(file.ObjectKey, cancellationToken).ConfigureAwait(false))
            await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // Hashing the bytes as they are written avoids reading the temp file back.
                    hash.AppendData(buffer, 0, read);
                    written += read;
                    onBytes((written, read));
                }
            }

            var actual = Convert.ToHexString(hash.GetHashAndReset());
            // Convert.ToHexString gives upper case, so the comparison ignores case and accepts a
            // lower-case manifest hash.
            if (written != file.Size || !string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Downloaded file does not match the manifest: '{file.Path}'.");
            }

            // Checks the target again right before it is replaced.
            SafeFileSystem.EnsureSafeTarget(root, target);
            WhenInUse(target, () => File.Move(tempPath, target, overwrite: true));
        }
        finally
        {
            // Gone after a successful move; any failure or cancellation leaves no temp file.
            File.Delete(tempPath);
        }
    }

    private static void WhenInUse(string path, Action action)
    {
        try
        {
            action();
        }
        // ERROR_SHARING_VIOLATION (32) or ERROR_LOCK_VIOLATION (33).
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            throw new PatchFileInUseException(path, ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new PatchFileInUseException(path, ex);
        }
    }
}
