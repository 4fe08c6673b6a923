using Microsoft.Win32;

namespace PelteTec.Updater;

/// <summary>
/// Keeps the version shown in the current user's installed programs list in step with the applied
/// launcher update.
/// </summary>
public static class UninstallRegistration
{
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Sets DisplayVersion on the entry whose InstallLocation is installRoot. False off Windows,
    /// when no entry matches, or on any error.
    /// </summary>
    public static bool TryUpdateDisplayVersion(string installRoot, string version)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
            using var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKeyPath);
            foreach (var name in uninstall?.GetSubKeyNames() ?? [])
            {
                using var entry = uninstall!.OpenSubKey(name, writable: true);
                if (entry?.GetValue("InstallLocation") is string location &&
                    !string.IsNullOrWhiteSpace(location) &&
                    string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(location)), root, StringComparison.OrdinalIgnoreCase))
                {
                    entry.SetValue("DisplayVersion", version, RegistryValueKind.String);
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }
}
