/*
 * Both methods do nothing off Windows and swallow every exception. Writing also skips a blank
 * install root, and deleting removes the whole launcher key tree under the current user.
 */
using System.IO;
using Microsoft.Win32;

namespace PelteTec.Launcher;

/// <summary>
/// Mirrors the install path to the registry.
/// </summary>
internal static class LauncherRegistryState
{
    public static void TryWriteGameInstallRoot(string installRoot)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(installRoot))
        {
            return;
        }

        try
        {
            // The same key path is removed by TryDelete.
            const string keyPath = @"Software\UO Reckoning\Launcher";
            using var key = Registry.CurrentUser.CreateSubKey(keyPath, writable: true);
            // The value is stored as an absolute path, so a relative input is resolved against the
            // current directory first.
            key.SetValue("GameInstallRoot", Path.GetFullPath(installRoot), RegistryValueKind.String);
        }
        catch
        {
            // Best-effort; JSON under %LocalAppData% is authoritative.
        }
    }

    public static void TryDelete()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // A missing key is not treated as an error, so calling this repeatedly is harmless.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\UO Reckoning\Launcher", throwOnMissingSubKey: false);
        }
        catch
        {
            // Best-effort.
        }
    }
}
