/*
 * Starts the game client executable found under an install root. It first checks that it is
 * running on Windows and that the file exists, and reports either failure as a false return with a
 * message in error. It then starts the file directly, with its own folder as the working
 * directory.
 */
using System.Diagnostics;
using System.IO;

namespace PelteTec.Launcher;

public sealed class LaunchService
{
    public const string ClassicUoExecutablePath = "ClassicUO/ClassicUO.exe";
    public const string ClassicUoWorkingDirectory = "ClassicUO";

    public bool TryLaunch(string installRoot, out string error)
    {
        // Error is set to empty on entry, so a true return always comes with an empty message.
        error = string.Empty;
        if (!OperatingSystem.IsWindows())
        {
            error = "Launcher runtime is Windows-only.";
            return false;
        }

        var exe = ResolvePath(installRoot, ClassicUoExecutablePath);
        if (!File.Exists(exe))
        {
            error = $"Executable not found: {exe}";
            return false;
        }

        var workingDirectory = ResolvePath(installRoot, ClassicUoWorkingDirectory);
        var startInfo = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = string.Empty,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false
        };

        // Disposing the Process object releases only this side's handle; the started program keeps
        // running, and TryLaunch returns without waiting for it.
        using var process = Process.Start(startInfo);
        return true;
    }

    private static string ResolvePath(string root, string relative)
    {
        // Example: root C:\Games with ClassicUoExecutablePath becomes
        // C:\Games\ClassicUO\ClassicUO.exe after the slash swap, Combine and GetFullPath.
        var normalized = relative.Replace('/', Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.Combine(root, normalized));
    }
}
