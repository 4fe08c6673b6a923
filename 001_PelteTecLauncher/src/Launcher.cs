/*
 * Starts the WPF launcher and also provides a command-line uninstall path. OnStartup does one of
 * three things: it exits on a non-Windows system, runs GameFilesRemover when the
 * --remove-game-files argument is given, or creates a session and the main window. OnExit disposes
 * whatever startup created. GameFilesRemover deletes only the managed files named in the manifest
 * cached under the install root's .peltetec folder, prunes directories left empty, and reports
 * counts through GameFilesRemovalResult. EmptyPatchContentProvider stands in when a patch plan has
 * no downloads, and it throws if a stream is ever requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelteTec.Contracts.Manifests;
using PelteTec.PatchCore;

namespace PelteTec.Launcher;

/// <summary>Launcher application entry point.</summary>
public partial class App : Application
{
    private LauncherSession? _session;
    private Mutex? _runningMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The OS check comes first so that neither the removal mode nor the window runs elsewhere;
        // exit code 2 keeps this case apart from the remover's 0 and 1.
        if (!OperatingSystem.IsWindows())
        {
            MessageBox.Show(
                "Launcher target users Windows. Current OS not supported.",
                "DORTEVEL Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        // The flag is matched case-insensitively anywhere in the arguments. In this mode no mutex,
        // session or window is created, and the process exit code is the remover's result.
        if (e.Args.Contains("--remove-game-files", StringComparer.OrdinalIgnoreCase))
        {
            Shutdown(GameFilesRemover.RemoveConfiguredGameFiles());
            return;
        }

        // The mutex is opened without taking ownership (first argument false) and is kept in a
        // field so it lives until OnExit disposes it.
        _runningMutex = new Mutex(false, "BraroRio.Running");
        _session = LauncherSession.Create(e.Args);
        var window = new MainWindow(_session);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Both fields stay null when startup ended early (non-Windows or removal mode), hence the
        // null-conditional calls.
        _session?.Dispose();
        _runningMutex?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>Patch content provider used when no operations require downloads.</summary>
public sealed class EmptyPatchContentProvider : IPatchContentProvider
{
    /// <summary>Gets the shared instance.</summary>
    public static EmptyPatchContentProvider Instance { get; } = new();

    /// <summary>
    /// Private so that Instance is the only object of this type.
    /// </summary>
    private EmptyPatchContentProvider()
    {
    }

    /// <inheritdoc />
    public Task<Stream> OpenReadAsync(string objectKey, CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException("No download expected but download stream requested.");
}

/// <summary>Removes game files owned by the latest verified launcher release.</summary>
public static class GameFilesRemover
{
    /// <summary>Successful command-line result.</summary>
    public const int Completed = 0;

    /// <summary>Command-line result when at least one file could not be removed.</summary>
    public const int CompletedWithErrors = 1;

    private const string LocalStateDirectoryName = ".peltetec";
    private const string CachedManifestFileName = "latest-manifest.json";
    private const string TempSuffix = ".peltetec.tmp";

    /// <summary>Removes the install described by user state created by the WPF launcher.</summary>
    public static int RemoveConfiguredGameFiles()
    {
        // A null install root means no saved install; the result is then Nothing, but the user
        // state and registry cleanup below still run.
        var installRoot = LauncherUserStateStore.LoadInstallRoot();
        var result = installRoot is null
            ? GameFilesRemovalResult.Nothing
            : RemoveGameFiles(installRoot);
        var removedUserState = TryDeleteDirectory(LauncherUserStateStore.StateDirectory);
        LauncherRegistryState.TryDelete();
        // Returns 0 only when no manifest file failed and the user state directory is gone or
        // never existed; the registry deletion does not affect the code. Example: 12 removed and 1
        // failed gives 1.
        return result.Failed == 0 && removedUserState ? Completed : CompletedWithErrors;
    }

    /// <summary>Removes only paths listed by the cached verified manifest.</summary>
    public static GameFilesRemovalResult RemoveGameFiles(string installRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installRoot);

        // Every path below is built from the full root, and every delete goes through
        // SafeFileSystem with this root as the boundary.
        var root = Path.GetFullPath(installRoot);
        var stateDirectory = Path.Combine(root, LocalStateDirectoryName);
        var manifestPath = Path.Combine(stateDirectory, CachedManifestFileName);
        // Without a cached manifest there is no record of owned files, so nothing is touched and
        // (0, 0) is returned.
        if (!File.Exists(manifestPath))
        {
            return GameFilesRemovalResult.Nothing;
        }

        PatchManifest manifest;
        try
        {
            SafeFileSystem.EnsureSafeTarget(root, manifestPath);
            manifest = ManifestJsonSerializer.DeserializeManifest(File.ReadAllText(manifestPath));
        }
        catch
        {
            // An unsafe, unreadable or unparsable manifest counts as one failure with no removals,
            // and no file is deleted, since the list of owned paths is unknown.
            return new GameFilesRemovalResult(0, 1);
        }

        var removed = 0;
        var failed = 0;
        var parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Files)
        {
            // Only Managed entries are removed; entries with any other policy stay on disk.
            if (entry.Policy != PatchFilePolicy.Managed)
            {
                continue;
            }

            string path;
            try
            {
                path = PatchPathResolver.ResolveLocalPath(root, entry.Path);
            }
            catch
            {
                // An entry whose path cannot be resolved under the root counts as one failure and
                // is skipped.
                failed++;
                continue;
            }

            // Each managed file and its leftover temporary sibling (path + ".peltetec.tmp") are
            // both tried. A file that is already absent counts as neither removed nor failed.
            foreach (var candidate in new[] { path, path + TempSuffix })
            {
                try
                {
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }

                    SafeFileSystem.SafeDeleteFile(root, candidate);
                    removed++;
                    // Directories that held removed files are remembered for pruning once empty;
                    // the set ignores case, so each directory is kept once.
                    parents.Add(Path.GetDirectoryName(candidate) ?? root);
                }
                catch
                {
                    failed++;
                }
            }
        }

        // The cached manifest is removed only after every listed file was tried, and its state
        // directory joins the prune list.
        try
        {
            SafeFileSystem.SafeDeleteFile(root, manifestPath);
            parents.Add(stateDirectory);
        }
        catch
        {
            failed++;
        }

        // Longest paths first, so nested directories are emptied before their parents are checked,
        // e.g. root\a\b before root\a.
        foreach (var parent in parents.OrderByDescending(static d => d.Length))
        {
            RemoveEmptyDirectoriesUpTo(root, parent);
        }

        // The install root itself is removed only when nothing else remains in it.
        RemoveDirectoryIfEmpty(root, root);
        return new GameFilesRemovalResult(removed, failed);
    }

    /// <summary>
    /// Walks from directory up toward root, removing each level while it is empty. Example: with
    /// root C:\Game and directory C:\Game\data\maps, it removes maps, then data, and stops at
    /// C:\Game without deleting it. The walk stops at the first non-empty or undeletable directory.
    /// </summary>
    private static void RemoveEmptyDirectoriesUpTo(string root, string directory)
    {
        var current = Path.GetFullPath(directory);
        // Trailing separators are trimmed and case is ignored, so C:\Game\ and c:\game count as
        // the root.
        while (!string.Equals(
            current.TrimEnd(Path.DirectorySeparatorChar),
            root.TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase))
        {
            if (!RemoveDirectoryIfEmpty(root, current))
            {
                return;
            }

            var parent = Path.GetDirectoryName(current);
            if (parent is null)
            {
                return;
            }

            current = parent;
        }
    }

    /// <summary>
    /// Returns true when the directory is absent afterwards, including when it never existed.
    /// Returns false when it still has entries or any step throws, which tells the caller to stop
    /// climbing.
    /// </summary>
    private static bool RemoveDirectoryIfEmpty(string root, string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return true;
            }

            SafeFileSystem.EnsureSafeTarget(root, directory);
            if (Directory.EnumerateFileSystemEntries(directory).Any())
            {
                return false;
            }

            Directory.Delete(directory);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the whole tree; an absent directory counts as success and any exception as failure.
    /// </summary>
    private static bool TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>Summary of a cache-owned file removal operation.</summary>
public readonly record struct GameFilesRemovalResult(int Removed, int Failed)
{
    /// <summary>Gets a result indicating that no local installation state was found.</summary>
    public static GameFilesRemovalResult Nothing => new(0, 0);
}
