// Stand-in for the patch API server, which can't be had here. It serves releases from a folder:
// <releases>/<channel>/<version>/ holds one release's files, and an optional policies.json there
// maps manifest paths to a PatchFilePolicy name. It holds no release signing key: the latest
// pointer carries a "dev" signature (its value is the base64 SHA-256 of the served manifest text),
// which only a verifier built with allowDevSignature accepts; the launcher's and the updater's
// built-in release key refuse it.
// Start: dotnet run --project stubs/PatchServer -- --releases <folder> --urls http://127.0.0.1:5080
// Options: --urlLifetime <hh:mm:ss> (signed URL lifetime, 5 minutes by default).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelteTec.Contracts.Manifests;
using PelteTec.PatchCore;
using PelteTec.Stubs.PatchServer;

var app = PatchServer.Create(args);
app.Run();

namespace PelteTec.Stubs.PatchServer
{
    public static class PatchServer
    {
        private const string ManifestKeyPrefix = "manifests/";

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            var app = builder.Build();
            var releasesRoot = Path.GetFullPath(app.Configuration["releases"]
                ?? throw new ArgumentException("--releases <folder> is required."));
            var urlLifetime = app.Configuration.GetValue("urlLifetime", TimeSpan.FromMinutes(5));
            var urlSecret = RandomNumberGenerator.GetBytes(32);

            var api = app.MapGroup("/api/v1");
            api.MapGet("/channels/{channel}/latest", (string channel) =>
            {
                var version = LatestVersion(releasesRoot, channel);
                if (version is null)
                {
                    return Results.NotFound();
                }

                var manifestBytes = Encoding.UTF8.GetBytes(ManifestText(releasesRoot, channel, version));
                return Results.Json(new LatestManifestPointer
                {
                    LatestVersion = version,
                    ManifestKey = $"{ManifestKeyPrefix}{channel}/{version}",
                    ManifestSha256 = ManifestSignatureVerifierCore.ComputeSha256(manifestBytes),
                    ManifestSignature = new ManifestSignature
                    {
                        Algorithm = ManifestSignatureVerifierCore.DevAlgorithm,
                        KeyId = "manifest-main",
                        SignatureBase64 = Convert.ToBase64String(SHA256.HashData(manifestBytes))
                    }
                });
            });

            api.MapGet("/manifests/by-key", (string key) =>
            {
                var parts = key.StartsWith(ManifestKeyPrefix, StringComparison.Ordinal)
                    ? key[ManifestKeyPrefix.Length..].Split('/')
                    : [];
                return parts.Length == 2 && ReleaseDirectory(releasesRoot, parts[0], parts[1]) is not null
                    ? Results.Text(ManifestText(releasesRoot, parts[0], parts[1]), "application/json", Encoding.UTF8)
                    : Results.NotFound();
            });

            api.MapPost("/download-urls", (DownloadUrlsRequest request, HttpRequest http) =>
            {
                if (LatestVersion(releasesRoot, request.Channel) != request.Version)
                {
                    return Results.Conflict();
                }

                var files = BuildManifest(releasesRoot, request.Channel, request.Version).Files;
                if (request.ObjectKeys.Any(key => !files.Any(file => file.ObjectKey == key && file.Policy != PatchFilePolicy.Delete)))
                {
                    return Results.NotFound();
                }

                var expires = DateTimeOffset.UtcNow.Add(urlLifetime);
                var items = request.ObjectKeys.Select(key => new
                {
                    objectKey = key,
                    url = $"{http.Scheme}://{http.Host}/objects?key={Uri.EscapeDataString(key)}&expires={expires.ToUnixTimeMilliseconds()}&sig={Sign(urlSecret, key, expires.ToUnixTimeMilliseconds())}",
                    expiresAtUtc = expires
                });
                return Results.Json(new { channel = request.Channel, version = request.Version, items });
            });

            app.MapGet("/objects", (string key, long expires, string sig) =>
            {
                if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > expires ||
                    !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(Sign(urlSecret, key, expires))))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                var path = PatchPathResolver.ResolveLocalPath(releasesRoot, key);
                return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
            });

            return app;
        }

        /// <summary>
        /// The highest version folder of the channel in System.Version order, or null.
        /// </summary>
        private static string? LatestVersion(string releasesRoot, string channel)
        {
            var channelDirectory = ReleaseDirectory(releasesRoot, channel, null);
            return channelDirectory is null
                ? null
                : Directory.EnumerateDirectories(channelDirectory)
                    .Select(Path.GetFileName)
                    .Where(name => Version.TryParse(name, out _))
                    .MaxBy(name => Version.Parse(name!));
        }

        private static string? ReleaseDirectory(string releasesRoot, string channel, string? version)
        {
            try
            {
                var path = PatchPathResolver.ResolveLocalPath(releasesRoot, version is null ? channel : $"{channel}/{version}");
                return Directory.Exists(path) ? path : null;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        private static string ManifestText(string releasesRoot, string channel, string version) =>
            ManifestJsonSerializer.SerializeManifest(BuildManifest(releasesRoot, channel, version));

        /// <summary>
        /// One Managed entry per file, keyed by its path under the releases folder; policies.json
        /// changes the policy of a path or adds Delete entries for files the release no longer has.
        /// </summary>
        private static PatchManifest BuildManifest(string releasesRoot, string channel, string version)
        {
            var directory = ReleaseDirectory(releasesRoot, channel, version)
                ?? throw new InvalidDataException($"No release {channel}/{version}.");
            var policiesPath = Path.Combine(directory, "policies.json");
            var policies = File.Exists(policiesPath)
                ? JsonSerializer.Deserialize<Dictionary<string, PatchFilePolicy>>(File.ReadAllText(policiesPath), PolicyJson)!
                : [];
            var paths = SafeFileSystem.EnumerateFilesNoReparse(directory)
                .Where(file => file != policiesPath)
                .Select(file => Path.GetRelativePath(directory, file).Replace(Path.DirectorySeparatorChar, '/'))
                .Union(policies.Keys)
                .Order(StringComparer.Ordinal);
            var files = paths.Select(path =>
            {
                var local = Path.Combine(directory, path);
                var bytes = File.Exists(local) ? File.ReadAllBytes(local) : [];
                return new PatchManifestFileEntry
                {
                    Path = path,
                    ObjectKey = $"{channel}/{version}/{path}",
                    Size = bytes.LongLength,
                    Sha256 = File.Exists(local) ? ManifestSignatureVerifierCore.ComputeSha256(bytes) : string.Empty,
                    Policy = policies.GetValueOrDefault(path, PatchFilePolicy.Managed)
                };
            }).ToArray();
            return new PatchManifest { Channel = channel, Version = version, Files = files };
        }

        private static readonly JsonSerializerOptions PolicyJson = new()
        {
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        private static string Sign(byte[] secret, string key, long expires) =>
            Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes($"{key}\n{expires}")));

        private sealed record DownloadUrlsRequest(string Channel, string Version, string[] ObjectKeys);
    }
}
