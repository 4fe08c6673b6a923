namespace PelteTec.PatchCore;

/// <summary>
/// Maps manifest paths to local paths without ever leaving the install root.
/// </summary>
public static class PatchPathResolver
{
    /// <summary>
    /// Returns the relative path with '/' separators. Blank, rooted or drive-qualified paths and
    /// empty, "." or ".." segments throw.
    /// </summary>
    public static string NormalizeManifestPath(string manifestPath)
    {
        if (string.IsNullOrWhiteSpace(manifestPath))
        {
            throw new InvalidDataException("Manifest path is empty.");
        }

        var normalized = manifestPath.Replace('\\', '/');
        if (normalized.StartsWith('/') || Path.IsPathRooted(manifestPath) || normalized.Contains(':'))
        {
            throw new InvalidDataException($"Manifest path must be relative: '{manifestPath}'.");
        }

        if (normalized.Split('/').Any(static segment => segment is "" or "." or ".."))
        {
            throw new InvalidDataException($"Manifest path has an invalid segment: '{manifestPath}'.");
        }

        return normalized;
    }

    public static string ResolveLocalPath(string root, string manifestPath)
    {
        var fullRoot = Path.GetFullPath(root);
        var relative = NormalizeManifestPath(manifestPath).Replace('/', Path.DirectorySeparatorChar);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!IsWithinRoot(fullRoot, fullPath))
        {
            throw new InvalidDataException($"Manifest path leaves the install root: '{manifestPath}'.");
        }

        return fullPath;
    }

    /// <summary>
    /// True for the root itself and anything below it. Both paths must be full paths.
    /// </summary>
    internal static bool IsWithinRoot(string fullRoot, string fullPath)
    {
        var relative = Path.GetRelativePath(fullRoot, fullPath);
        return relative == "." ||
               (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal));
    }
}
