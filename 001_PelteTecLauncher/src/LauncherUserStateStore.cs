/*
 * Keeps the user's chosen install root in a small JSON file under local application data, separate
 * from the settings file. Loading treats a missing file, blank value, unreadable file or malformed
 * JSON alike and returns null. Saving validates both arguments, creates the folder, overwrites the
 * file and then mirrors the value to the registry. The internal overloads take an explicit file
 * path instead of the fixed one.
 */
using System.IO;
using System.Text.Json;

namespace PelteTec.Launcher;

/// <summary>
/// Persists launcher state outside the bundled launcher.settings.json.
/// </summary>
public static class LauncherUserStateStore
{
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static string StateDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelteTecLauncher");

    private static string StatePath => Path.Combine(StateDirectory, "user.settings.json");

    public static string? LoadInstallRoot() => LoadInstallRoot(StatePath);

    internal static string? LoadInstallRoot(string statePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(statePath) || !File.Exists(statePath))
            {
                return null;
            }

            var json = File.ReadAllText(statePath);
            var state = JsonSerializer.Deserialize<LauncherUserState>(json, _json);
            // An empty or whitespace-only stored root is reported as null, not as a value.
            return string.IsNullOrWhiteSpace(state?.InstallRoot) ? null : state.InstallRoot;
        }
        catch
        {
            // Every exception, including I/O and JSON errors, ends up as null here.
            return null;
        }
    }

    public static void SaveInstallRoot(string installRoot)
    {
        SaveInstallRoot(StatePath, installRoot);
        // The registry is written only after the file write succeeds; if the file write throws,
        // the registry is left unchanged.
        LauncherRegistryState.TryWriteGameInstallRoot(installRoot);
    }

    internal static void SaveInstallRoot(string statePath, string installRoot)
    {
        // The root is checked before the path, and it is stored exactly as given, without making
        // it absolute.
        ArgumentException.ThrowIfNullOrWhiteSpace(installRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(statePath);

        var directory = Path.GetDirectoryName(statePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var state = new LauncherUserState
        {
            InstallRoot = installRoot
        };
        var json = JsonSerializer.Serialize(state, _json);
        File.WriteAllText(statePath, json);
    }

    /// <summary>
    /// Web defaults write this property as installRoot, and reading it back is case-insensitive.
    /// </summary>
    private sealed class LauncherUserState
    {
        public string? InstallRoot { get; init; }
    }
}
