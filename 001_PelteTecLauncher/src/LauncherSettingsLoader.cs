/*
 * Reads launcher settings from a JSON file and enforces release restrictions on what was read.
 * Reading is lenient: property names are case-insensitive, and trailing commas and comments are
 * allowed. Save writes indented JSON with default PascalCase names. The case-insensitive load
 * reads those names back, but loading a saved file still runs the same restrictions.
 */
using System.IO;
using System.Text.Json;
using PelteTec.Contracts.Manifests;

namespace PelteTec.Launcher;

public static class LauncherSettingsLoader
{
    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static readonly JsonSerializerOptions _writeJsonOptions = new()
    {
        WriteIndented = true
    };

    public static LauncherSettings Load(string path)
    {
        // A blank or missing path returns defaults without running ValidateReleaseSecurity.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new LauncherSettings();
        }

        var json = File.ReadAllText(path);
        // A file holding just null also falls back to defaults, and that result is still
        // validated. Properties absent from the JSON keep their initializer values.
        var settings = JsonSerializer.Deserialize<LauncherSettings>(json, _jsonOptions) ?? new LauncherSettings();
        return ValidateReleaseSecurity(settings);
    }

    public static void Save(string path, LauncherSettings settings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(settings);

        // A bare file name has no directory part, so no folder is created and the file goes to the
        // current directory.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(settings, _writeJsonOptions);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Throws InvalidOperationException on the first violated rule in the order shown. Channel
    /// comparisons are ordinal and exact, so "Stable" is rejected just like any other channel. Any
    /// non-blank public key path is rejected, and so is enabling dev signatures.
    /// </summary>
    private static LauncherSettings ValidateReleaseSecurity(LauncherSettings settings)
    {
        if (!ManifestTrustPolicy.IsAllowedApiBaseUrl(settings.ApiBaseUrl))
        {
            throw new InvalidOperationException("ApiBaseUrl is not allowed in release builds.");
        }

        if (!string.Equals(settings.Channel, "stable", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Channel is not allowed in release builds.");
        }

        if (!string.Equals(settings.LauncherUpdateChannel, "launcher-stable", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("LauncherUpdateChannel is not allowed in release builds.");
        }

        if (settings.AllowDevManifestSignature)
        {
            throw new InvalidOperationException("Dev manifest signatures are not allowed in release builds.");
        }

        if (!string.IsNullOrWhiteSpace(settings.ManifestRsaPublicKeyPemPath))
        {
            throw new InvalidOperationException("Manifest public key override is not allowed in release builds.");
        }

        return settings;
    }
}
