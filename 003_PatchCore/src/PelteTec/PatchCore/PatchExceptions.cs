namespace PelteTec.PatchCore;

/// <summary>
/// A file the patch must replace or delete is held open by another process.
/// </summary>
public sealed class PatchFileInUseException(string path, Exception innerException)
    : IOException($"File is in use: '{path}'.", innerException);

/// <summary>
/// The server no longer serves the release being patched; the caller plans again.
/// </summary>
public sealed class PatchReleaseChangedException(string message, Exception? innerException = null)
    : Exception(message, innerException);
