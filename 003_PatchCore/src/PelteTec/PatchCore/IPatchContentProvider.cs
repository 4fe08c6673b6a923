namespace PelteTec.PatchCore;

/// <summary>
/// Supplies the bytes of a manifest object.
/// </summary>
public interface IPatchContentProvider
{
    Task<Stream> OpenReadAsync(string objectKey, CancellationToken cancellationToken = default);
}

/// <summary>
/// A provider that can also write an object straight to a file, reporting the bytes written so far.
/// </summary>
public interface IDirectDownloadPatchContentProvider : IPatchContentProvider
{
    Task DownloadToFileAsync(
        string objectKey,
        string targetPath,
        long expectedSize,
        IProgress<long>? bytesDownloaded,
        CancellationToken cancellationToken);
}
