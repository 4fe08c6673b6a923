namespace PelteTec.Contracts.Manifests;

public static class ManifestTrustPolicy
{
    /// <summary>
    /// The same value as the default LauncherSettings.ApiBaseUrl.
    /// </summary>
    private const string DefaultApiBaseUrl = "https://patcher.fentatec.com/api/v1";

    /// <summary>
    /// The release API, or an http(s) server on this machine's loopback address.
    /// </summary>
    public static bool IsAllowedApiBaseUrl(string? apiBaseUrl)
    {
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        return uri.IsLoopback ||
               string.Equals(uri.AbsoluteUri.TrimEnd('/'), DefaultApiBaseUrl, StringComparison.Ordinal);
    }
}
