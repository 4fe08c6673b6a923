/*
 * Wraps the launcher's HTTP API with three calls: the latest release pointer for a channel, the
 * raw manifest text for a key, and a batch of signed download URLs for object keys. Every URL is
 * built from one base URL, with the variable parts escaped. JSON uses web defaults. The request
 * and response shapes for the URL batch are defined alongside the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelteTec.Contracts.Manifests;

namespace PelteTec.Launcher;

public sealed class LauncherApiClient
{
    /// <summary>
    /// Web defaults let camelCase JSON bind to the PascalCase properties below; the options are
    /// static, so they are built once and shared.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _apiBaseUrl;

    public LauncherApiClient(HttpClient http, string apiBaseUrl)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Trailing slashes are trimmed so that appending "/channels/..." never produces a double
        // slash; a blank value throws at construction.
        _apiBaseUrl = string.IsNullOrWhiteSpace(apiBaseUrl)
            ? throw new ArgumentException("ApiBaseUrl required.")
            : apiBaseUrl.TrimEnd('/');
    }

    public async Task<LatestManifestPointer> GetLatestAsync(
        string channel,
        CancellationToken cancellationToken = default)
    {
        var url = $"{_apiBaseUrl}/channels/{Uri.EscapeDataString(channel)}/latest";
        // A non-success status throws from GetFromJsonAsync, and a JSON null body becomes
        // InvalidDataException.
        return await _http.GetFromJsonAsync<LatestManifestPointer>(url, _json, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("Latest response is null.");
    }

    public async Task<string> GetManifestRawAsync(
        string manifestKey,
        CancellationToken cancellationToken = default)
    {
        var url = $"{_apiBaseUrl}/manifests/by-key?key={Uri.EscapeDataString(manifestKey)}";
        using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The body is returned as unparsed text so the caller can check the signature over exactly
        // what the server sent before deserializing.
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<string, SignedUrlBatchItem>> GetSignedUrlsAsync(
        string channel,
        string version,
        IReadOnlyCollection<string> objectKeys,
        CancellationToken cancellationToken = default)
    {
        var request = new SignedUrlBatchRequest
        {
            Channel = channel,
            Version = version,
            ObjectKeys = objectKeys.ToArray(),
        };

        using var response = await _http.PostAsJsonAsync($"{_apiBaseUrl}/download-urls", request, _json, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var payload = await response.Content.ReadFromJsonAsync<SignedUrlBatchResponse>(_json, cancellationToken).ConfigureAwait(false)
                      ?? throw new InvalidDataException("Signed URL response payload is null.");

        // Keys are looked up case-insensitively; two items whose keys differ only by case make
        // ToDictionary throw.
        return payload.Items.ToDictionary(static i => i.ObjectKey, StringComparer.OrdinalIgnoreCase);
    }
}

public sealed class SignedUrlBatchRequest
{
    public required string Channel { get; init; }
    public required string Version { get; init; }
    public required IReadOnlyList<string> ObjectKeys { get; init; }
}

public sealed class SignedUrlBatchResponse
{
    public required string Channel { get; init; }
    public required string Version { get; init; }
    public required IReadOnlyList<SignedUrlBatchItem> Items { get; init; }
}

public sealed class SignedUrlBatchItem
{
    public required string ObjectKey { get; init; }
    public required string Url { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
}
