namespace PelteTec.PatchCore;

/// <summary>
/// File operations confined to a root that refuse to go through symlinks or other reparse points.
/// </summary>
public static class SafeFileSystem
{
    /// <summary>
    /// Throws unless path is root or below it and no existing directory between them, nor the
    /// target itself, is a reparse point. The root itself is the caller's choice and not checked.
    /// </summary>
    public static void EnsureSafeTarget(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(path);
        if (!PatchPathResolver.IsWithinRoot(fullRoot, fullPath))
        {
            throw new InvalidDataException($"Path leaves the root: '{path}'.");
        }

        var relative = Path.GetRelativePath(fullRoot, fullPath);
        if (relative == ".")
        {
            return;
        }

        var current = fullRoot;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, segment);
            if (IsReparsePoint(current))
            {
                throw new InvalidDataException($"Path goes through a link: '{current}'.");
            }
        }
    }

    public static void SafeDeleteFile(string root, string path)
    {
        EnsureSafeTarget(root, path);
        File.Delete(path);
    }

    public static void SafeCreateDirectoryForFile(string root, string filePath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
        EnsureSafeTarget(root, directory);
        Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Every file below directory, not descending into reparse points.
    /// </summary>
    public static IEnumerable<string> EnumerateFilesNoReparse(string directory) =>
        EnumerateDirectoriesNoReparse(directory).Prepend(directory).SelectMany(Directory.EnumerateFiles);

    /// <summary>
    /// Every directory below directory; reparse points are neither returned nor entered.
    /// </summary>
    public static IEnumerable<string> EnumerateDirectoriesNoReparse(string directory) =>
        Directory.EnumerateDirectories(directory)
            .Where(static nested => !IsReparsePoint(nested))
            .SelectMany(static nested => EnumerateDirectoriesNoReparse(nested).Prepend(nested));

    private static bool IsReparsePoint(string path)
    {
        var info = new FileInfo(path);
        return info.LinkTarget is not null ||
               ((info.Exists || Directory.Exists(path)) && info.Attributes.HasFlag(FileAttributes.ReparsePoint));
    }
}
