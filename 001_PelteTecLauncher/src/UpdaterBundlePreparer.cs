using System.IO;

namespace PelteTec.Launcher;

public sealed record UpdaterBundle(bool Success, string RunPath, string RunRoot);

/// <summary>
/// Copies the updater out of the launcher folder it is about to replace, into a fresh folder per
/// version under LocalApplicationData/PelteTecLauncher.
/// </summary>
public sealed class UpdaterBundlePreparer
{
    private static readonly UpdaterBundle Failed = new(false, string.Empty, string.Empty);

    public UpdaterBundle Prepare(string launcherRoot, string version)
    {
        try
        {
            var safeVersion = string.Join("_", version.Split(Path.GetInvalidFileNameChars()));
            var runRoot = Path.Combine(LauncherUserStateStore.StateDirectory, "updater", safeVersion);
            if (Directory.Exists(runRoot))
            {
                Directory.Delete(runRoot, recursive: true);
            }

            Directory.CreateDirectory(runRoot);
            // The updater's own files (exe, dll, runtimeconfig, deps) and the patch library it uses.
            var files = Directory.EnumerateFiles(launcherRoot, "updater.*")
                .Append(Path.Combine(launcherRoot, "PelteTec.PatchCore.dll"));
            foreach (var file in files)
            {
                File.Copy(file, Path.Combine(runRoot, Path.GetFileName(file)), overwrite: true);
            }

            var runPath = Path.Combine(runRoot, "updater.exe");
            return File.Exists(runPath) ? new UpdaterBundle(true, runPath, runRoot) : Failed;
        }
        catch
        {
            return Failed;
        }
    }
}
