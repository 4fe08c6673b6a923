using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteTec.Contracts.Manifests;

/// <summary>
/// camelCase JSON with the file policy written as its name.
/// </summary>
public static class ManifestJsonSerializer
{
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Malformed JSON, a null document or one without channel or version throws.
    /// </summary>
    public static PatchManifest DeserializeManifest(string json)
    {
        var manifest = JsonSerializer.Deserialize<PatchManifest>(json, _json);
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Channel) || string.IsNullOrWhiteSpace(manifest.Version))
        {
            throw new InvalidDataException("Manifest channel and version are required.");
        }

        return manifest;
    }

    public static string SerializeManifest(PatchManifest manifest) => JsonSerializer.Serialize(manifest, _json);
}
