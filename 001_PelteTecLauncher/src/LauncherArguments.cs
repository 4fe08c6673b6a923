/*
 * Picks the settings path: the argument after a leading "--config" (any case), otherwise
 * launcher.settings.json in the application's base directory.
 */
using System.IO;

namespace PelteTec.Launcher;

internal static class LauncherArguments
{
    public static string ResolveSettingsPath(string[] args)
    {
        if (args.Length >= 2 && string.Equals(args[0], "--config", StringComparison.OrdinalIgnoreCase))
        {
            return args[1];
        }

        return Path.Combine(AppContext.BaseDirectory, "launcher.settings.json");
    }
}
