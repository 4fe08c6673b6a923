/*
 * Runs the launcher end to end against the local patch server. The tests cover settings loading,
 * verify-and-patch runs, signature rejection, a release change during the download, cancellation,
 * play gating, game-file removal, diagnostics, download retries and self-update. Most tests build
 * a release folder with StableRelease and an install folder with InstallRoot, start the server
 * with StartPatchServerAsync and drive a LauncherBootstrapper from Bootstrapper. Clients built on
 * FuncHandler rewrite or replace HTTP traffic where a test needs to control the answers.
 */
using System.Net;
using System.Text.Json;
using PelteTec.Launcher;
using PelteTec.PatchCore;
using static PelteTec.Tests.TestSupport;

namespace PelteTec.Tests;

public class LauncherTests
{
    private const string ClientExe = "ClassicUO/ClassicUO.exe";

    /// <summary>
    /// A stable release on the stand-in: two new files, one Delete entry, one unchanged file.
    /// </summary>
    private static string StableRelease(string version = "1.0.0")
    {
        var releases = NewDirectory();
        var release = Path.Combine(releases, "stable", version);
        Write(release, ClientExe, "client " + version);
        Write(release, "data/map.mul", "map " + version);
        Write(release, "same.bin", "same");
        Write(release, "policies.json", "{\"old.dll\":\"Delete\"}");
        return releases;
    }

    private static string InstallRoot()
    {
        var root = NewDirectory();
        Write(root, "same.bin", "same");
        Write(root, "data/map.mul", "old map");
        Write(root, "old.dll", "old");
        return root;
    }

    /// <summary>
    /// With allowDevSignature false, the verifier refuses the dev signature the test server puts on
    /// every manifest.
    /// </summary>
    private static LauncherBootstrapper Bootstrapper(string apiBaseUrl, bool allowDevSignature = true, HttpClient? http = null) =>
        new(new LauncherApiClient(http ?? new HttpClient(), apiBaseUrl),
            new ManifestSignatureVerifier(string.Empty, allowDevSignature),
            new LaunchService(),
            new LauncherDiagnostics(NewDirectory()));

    [Fact]
    public void Session_loads_the_config_file_and_the_stored_install_root()
    {
        var config = Path.Combine(NewDirectory(), "launcher.settings.json");
        // The file uses a camelCase key, a JSON comment and a trailing comma, and it still loads.
        File.WriteAllText(config, "{ \"apiBaseUrl\": \"http://127.0.0.1:5080/api/v1\", \"MaxParallelDownloads\": 2, // comment\n }");
        var installRoot = NewDirectory();
        LauncherUserStateStore.SaveInstallRoot(installRoot);

        using var session = LauncherSession.Create(["--config", config]);

        Assert.Equal("http://127.0.0.1:5080/api/v1", session.Settings.ApiBaseUrl);
        Assert.Equal(2, session.Settings.MaxParallelDownloads);
        // The install root comes from the stored user state, not from the config file.
        Assert.Equal(installRoot, session.Settings.InstallRoot);
        Assert.True(session.HasConfiguredInstallRoot);
        Assert.Equal(config, session.SettingsPath);
    }

    [Theory]
    [InlineData("{\"ApiBaseUrl\":\"https://patch.example.com/api/v1\"}")]
    [InlineData("{\"Channel\":\"beta\"}")]
    [InlineData("{\"LauncherUpdateChannel\":\"launcher-beta\"}")]
    [InlineData("{\"AllowDevManifestSignature\":true}")]
    [InlineData("{\"ManifestRsaPublicKeyPemPath\":\"key.pem\"}")]
    public void Session_refuses_settings_that_weaken_the_release_checks(string json)
    {
        var config = Path.Combine(NewDirectory(), "launcher.settings.json");
        // Each case writes only one of these settings, and any one of them alone makes Create
        // throw.
        File.WriteAllText(config, json);

        Assert.Throws<InvalidOperationException>(() => LauncherSession.Create(["--config", config]));
    }

    [Fact]
    public async Task Verify_patches_the_install_from_the_server()
    {
        var (server, api) = await StartPatchServerAsync(StableRelease());
        await using var _ = server;
        var root = InstallRoot();
        var steps = new List<LauncherProgressUpdate>();

        var result = await Bootstrapper(api).VerifyAsync(
            new LauncherSettings { ApiBaseUrl = api, InstallRoot = root, MaxParallelDownloads = 2 },
            progress: new SyncProgress<LauncherProgressUpdate>(steps.Add));

        Assert.True(result.SignatureValid);
        // Matches the plan traced in StableRelease: two downloads, one delete and one skip.
        Assert.Equal(("1.0.0", 2, 1, 1), (result.LatestVersion, result.DownloadCount, result.DeleteCount, result.SkipCount));
        Assert.Equal("client 1.0.0", Read(root, ClientExe));
        Assert.Equal("map 1.0.0", Read(root, "data/map.mul"));
        Assert.False(File.Exists(Path.Combine(root, "old.dll")));
        Assert.Contains("\"version\":\"1.0.0\"", Read(root, ".peltetec/latest-manifest.json"));
        // Steps without a file ratio must be exactly 1 to 7, in order and without repeats.
        Assert.Equal(Enumerable.Range(1, 7), steps.Where(s => s.FileProgressRatio is null).Select(s => s.Step));
        Assert.Contains(steps, s => s.TotalProgressRatio == 1d);
    }

    [Theory]
    [InlineData(false, "stable")]
    [InlineData(true, "beta")]
    public async Task Verify_changes_nothing_for_an_unsigned_or_foreign_manifest(bool allowDevSignature, string servedChannel)
    {
        var releases = StableRelease();
        // The beta folder is a link to the same release folder, so only the channel differs.
        Directory.CreateSymbolicLink(Path.Combine(releases, "beta"), Path.Combine(releases, "stable"));
        var (server, api) = await StartPatchServerAsync(releases);
        await using var _ = server;
        var root = InstallRoot();
        // Serves another channel's release where the stable one is asked for.
        var http = new HttpClient(new FuncHandler((request, send) =>
        {
            // Only the pointer request contains /channels/stable/. The manifest fetch then follows
            // the beta key that the pointer names.
            request.RequestUri = new Uri(request.RequestUri!.ToString().Replace("/channels/stable/", $"/channels/{servedChannel}/"));
            return send(request);
        }));

        // In case (false, stable) the dev signature is refused. In case (true, beta) dev
        // signatures are allowed, yet a beta manifest served for stable is still reported invalid.
        var result = await Bootstrapper(api, allowDevSignature, http).VerifyAsync(new LauncherSettings { ApiBaseUrl = api, InstallRoot = root });

        Assert.False(result.SignatureValid);
        Assert.Equal("old map", Read(root, "data/map.mul"));
        Assert.True(File.Exists(Path.Combine(root, "old.dll")));
        // No .peltetec folder means no manifest was cached, because nothing was applied.
        Assert.False(Directory.Exists(Path.Combine(root, ".peltetec")));
    }

    [Fact]
    public async Task Verify_plans_again_when_the_release_changes_during_the_download()
    {
        var releases = StableRelease();
        var (server, api) = await StartPatchServerAsync(releases, urlLifetime: "00:00:00.500");
        await using var _ = server;
        var root = InstallRoot();
        var published = false;
        var progress = new SyncProgress<LauncherProgressUpdate>(update =>
        {
            if (update.Status == "Applying patch files..." && !published)
            {
                // 2.0.0 comes out after the 1.0.0 URLs were handed out, and those URLs expire.
                published = true;
                Write(Path.Combine(releases, "stable", "2.0.0"), ClientExe, "client 2.0.0");
                // Outlasts the 500 ms URL lifetime, so the next download finds its URL expired and
                // asks for a new one. Once 2.0.0 is the latest, the server's /download-urls
                // answers 409 for 1.0.0, which the provider turns into
                // PatchReleaseChangedException.
                Thread.Sleep(700);
            }
        });

        // A RetryBaseDelayMs of 1 keeps retry waits to a few milliseconds.
        var result = await Bootstrapper(api).VerifyAsync(new LauncherSettings { ApiBaseUrl = api, InstallRoot = root, RetryBaseDelayMs = 1 }, progress: progress);

        Assert.Equal("2.0.0", result.LatestVersion);
        // The 2.0.0 release holds only the client written by the progress handler.
        Assert.Equal("client 2.0.0", Read(root, ClientExe));
        Assert.Contains("\"version\":\"2.0.0\"", Read(root, ".peltetec/latest-manifest.json"));
    }

    [Fact]
    public async Task Verify_stops_on_cancel_without_leaving_partial_files()
    {
        var (server, api) = await StartPatchServerAsync(StableRelease());
        await using var _ = server;
        var root = InstallRoot();
        using var cts = new CancellationTokenSource();
        var progress = new SyncProgress<LauncherProgressUpdate>(update =>
        {
            if (update.Status == "Applying patch files...")
            {
                // Cancels as soon as patch files start being applied.
                cts.Cancel();
            }
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Bootstrapper(api).VerifyAsync(new LauncherSettings { ApiBaseUrl = api, InstallRoot = root }, cts.Token, progress));

        Assert.Equal("old map", Read(root, "data/map.mul"));
        // No temp file survives, because PatchExecutor deletes it in a finally block.
        Assert.Empty(Directory.GetFiles(root, "*" + PatchExecutor.TempSuffix, SearchOption.AllDirectories));
        Assert.False(Directory.Exists(Path.Combine(root, ".peltetec")));
    }

    [Fact]
    public async Task Play_needs_a_verified_install_and_Windows()
    {
        var (server, api) = await StartPatchServerAsync(StableRelease());
        await using var _ = server;
        var settings = new LauncherSettings { ApiBaseUrl = api, InstallRoot = InstallRoot() };
        var bootstrapper = Bootstrapper(api);

        // Before any Verify, Play is refused.
        Assert.False(bootstrapper.CanPlay(settings));
        Assert.False(bootstrapper.TryPlay(settings, null, out var error));
        Assert.Equal("No verified installation found. Run Verify first.", error);

        // RunAsync patches, then launches; off Windows the launch is what fails.
        Assert.Equal((int)LauncherExitCode.LaunchFailed, await bootstrapper.RunAsync(settings));
        // After RunAsync's verify, CanPlay holds, and the only remaining refusal is about the
        // platform.
        Assert.True(bootstrapper.CanPlay(settings));
        Assert.False(bootstrapper.TryPlay(settings, null, out error));
        Assert.Equal("Launcher runtime is Windows-only.", error);
    }

    [Fact]
    public async Task Remove_game_files_deletes_only_what_the_cached_manifest_manages()
    {
        var (server, api) = await StartPatchServerAsync(StableRelease());
        await using var _ = server;
        var root = InstallRoot();
        await Bootstrapper(api).VerifyAsync(new LauncherSettings { ApiBaseUrl = api, InstallRoot = root });
        // Adds a leftover temp file and a user file that the manifest does not list.
        Write(root, "data/map.mul" + PatchExecutor.TempSuffix, "partial");
        Write(root, "screenshots/mine.png", "user file");
        LauncherUserStateStore.SaveInstallRoot(root);

        Assert.Equal(GameFilesRemover.Completed, GameFilesRemover.RemoveConfiguredGameFiles());

        // Only the user's folder is left: the managed files, the temp file, the emptied folders
        // and .peltetec are all gone.
        Assert.Equal(["screenshots"], Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
        Assert.False(Directory.Exists(LauncherUserStateStore.StateDirectory));

        // A cached manifest that is not JSON cannot say what is managed, so removal reports errors
        // and keeps user files.
        Write(root, ".peltetec/latest-manifest.json", "not json");
        LauncherUserStateStore.SaveInstallRoot(root);
        Assert.Equal(GameFilesRemover.CompletedWithErrors, GameFilesRemover.RemoveConfiguredGameFiles());
        Assert.True(File.Exists(Path.Combine(root, "screenshots", "mine.png")));
    }

    [Fact]
    public void Diagnostics_write_one_json_line_per_event()
    {
        var directory = NewDirectory();
        var diagnostics = new LauncherDiagnostics(directory);

        diagnostics.Info("launcher_start", LauncherLogPhase.Startup);
        diagnostics.Error("verify_failed", LauncherErrorCode.Verification, LauncherLogPhase.ManifestVerification);

        // The log file is named by the UTC date, and each line parses on its own as a JSON object.
        var lines = File.ReadAllLines(Path.Combine(directory, $"launcher-{DateTime.UtcNow:yyyyMMdd}.jsonl"))
            .Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal(["info", "error"], lines.Select(l => l.GetProperty("level").GetString()));
        Assert.Equal("verify_failed", lines[1].GetProperty("eventName").GetString());
        Assert.Equal("Verification", lines[1].GetProperty("errorCode").GetString());
        Assert.Equal("ManifestVerification", lines[1].GetProperty("phase").GetString());
    }

    [Fact]
    public async Task Downloads_retry_refresh_forbidden_urls_and_stop_on_a_changed_release()
    {
        // Answers in order: 503 to attempt 1 (retried), 403 to attempt 2 (URL refreshed) and 200
        // to attempt 3.
        var answers = new Queue<HttpStatusCode>([HttpStatusCode.ServiceUnavailable, HttpStatusCode.Forbidden, HttpStatusCode.OK]);
        var requested = new List<string>();
        var http = new HttpClient(new FuncHandler((request, _) =>
        {
            requested.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(new HttpResponseMessage(answers.Dequeue()) { Content = new StringContent("bytes") });
        }));
        var refreshes = 0;
        var logs = NewDirectory();
        SignedUrlBatchItem Url(string path, int minutes) =>
            new() { ObjectKey = "key", Url = "http://127.0.0.1:9/" + path, ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(minutes) };
        // Allows 3 retries with a 1 ms base delay; the cache starts with an unexpired URL for
        // 'key'.
        var provider = new SignedUrlPatchContentProvider(http, new Dictionary<string, SignedUrlBatchItem> { ["key"] = Url("first", 5) }, 3, 1,
            new LauncherDiagnostics(logs), (keys, _) =>
            {
                refreshes++;
                return Task.FromResult<IReadOnlyDictionary<string, SignedUrlBatchItem>>(new Dictionary<string, SignedUrlBatchItem> { ["key"] = Url("fresh", 5) });
            });

        using (var reader = new StreamReader(await provider.OpenReadAsync("key")))
        {
            Assert.Equal("bytes", await reader.ReadToEndAsync());
        }

        // The 503 keeps the cached URL, so /first is requested twice; the 403 forces the single
        // refresh and the request to /fresh.
        Assert.Equal(["/first", "/first", "/fresh"], requested);
        Assert.Equal(1, refreshes);
        Assert.Contains("download_retry", File.ReadAllText(Directory.GetFiles(logs).Single()));

        // An already expired entry sends the first attempt straight to the refresher, whose 409
        // ends the download. The answers queue is empty by now, so any request that reached the
        // handler would throw InvalidOperationException from Dequeue instead.
        var expired = new SignedUrlPatchContentProvider(http, new Dictionary<string, SignedUrlBatchItem> { ["key"] = Url("old", -1) }, 3, 1,
            new LauncherDiagnostics(logs), (_, _) => throw new HttpRequestException("gone", null, HttpStatusCode.Conflict));
        await Assert.ThrowsAsync<PatchReleaseChangedException>(() => expired.OpenReadAsync("key"));
    }

    private static SelfUpdateService SelfUpdate(string api, string launcherRoot, string stagingRoot, List<System.Diagnostics.ProcessStartInfo> started) =>
        new(new LauncherApiClient(new HttpClient(), api),
            new ManifestSignatureVerifier(string.Empty, allowDevSignature: true),
            new LauncherDiagnostics(NewDirectory()),
            new UpdaterBundlePreparer(),
            () => "1.0.0.0",
            () => launcherRoot,
            _ => stagingRoot,
            SignedUrlPatchContentProvider.CreateDownloadHttpClient,
            null,
            psi => { started.Add(psi); return true; });

    [Fact]
    public async Task Self_update_stages_a_newer_launcher_and_starts_the_updater()
    {
        var releases = NewDirectory();
        Write(Path.Combine(releases, "launcher-stable", "1.2.0"), "FentaTecLauncher.exe", "launcher 1.2.0");
        Write(Path.Combine(releases, "launcher-stable", "1.2.0"), "updater.exe", "updater");
        var (server, api) = await StartPatchServerAsync(releases);
        await using var _ = server;
        var launcherRoot = NewDirectory();
        foreach (var file in new[] { "updater.exe", "updater.dll", "updater.runtimeconfig.json", "PelteTec.PatchCore.dll" })
        {
            // updater.exe gets the same bytes as in the release; every other file gets its own
            // name as content.
            Write(launcherRoot, file, file == "updater.exe" ? "updater" : file);
        }

        Write(launcherRoot, "FentaTecLauncher.exe", "launcher 1.0.0");
        var staging = NewDirectory();
        var started = new List<System.Diagnostics.ProcessStartInfo>();
        var settings = new LauncherSettings { ApiBaseUrl = api };

        Assert.True(await SelfUpdate(api, launcherRoot, staging, started).TryStartUpdateAsync(settings, ["--config", "my settings.json"]));

        Assert.Equal(["FentaTecLauncher.exe", "manifest.json"], Directory.GetFiles(staging).Select(Path.GetFileName).Order());
        Assert.Equal("launcher 1.2.0", Read(staging, "FentaTecLauncher.exe"));
        var psi = Assert.Single(started);
        Assert.True(File.Exists(psi.FileName));
        // The updater is started from its own folder, which also holds PelteTec.PatchCore.dll.
        Assert.Equal(psi.WorkingDirectory, Path.GetDirectoryName(psi.FileName));
        Assert.True(File.Exists(Path.Combine(psi.WorkingDirectory, "PelteTec.PatchCore.dll")));
        var args = psi.ArgumentList.ToArray();
        string Arg(string name) => args[Array.IndexOf(args, name) + 1];
        Assert.Equal((staging, launcherRoot, "launcher-stable"), (Arg("--source"), Arg("--target"), Arg("--channel")));
        Assert.Equal(Path.Combine(staging, "manifest.json"), Arg("--manifest"));
        // Arguments are joined by a newline, then base64-encoded: ["--config", "my settings.json"]
        // decodes to "--config", a newline, then "my settings.json".
        Assert.Equal("--config\nmy settings.json", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Arg("--args64"))));

        // The same version again within the cooldown is not retried.
        Assert.False(await SelfUpdate(api, launcherRoot, staging, started).TryStartUpdateAsync(settings, []));
        Assert.Single(started);
    }

    [Fact]
    public async Task Self_update_does_nothing_when_not_newer_or_without_an_updater()
    {
        var releases = NewDirectory();
        Write(Path.Combine(releases, "launcher-stable", "1.0.0"), "FentaTecLauncher.exe", "launcher 1.0.0");
        var (server, api) = await StartPatchServerAsync(releases);
        await using var _ = server;
        var launcherRoot = NewDirectory();
        var started = new List<System.Diagnostics.ProcessStartInfo>();
        var settings = new LauncherSettings { ApiBaseUrl = api };

        // 1.0.0 is the latest release, no newer than the running 1.0.0.0.
        Assert.False(await SelfUpdate(api, launcherRoot, NewDirectory(), started).TryStartUpdateAsync(settings, []));

        Write(Path.Combine(releases, "launcher-stable", "1.3.0"), "FentaTecLauncher.exe", "launcher 1.3.0");
        // A newer 1.3.0 is out, but the launcher folder is empty, so there is no updater to start.
        Assert.False(await SelfUpdate(api, launcherRoot, NewDirectory(), started).TryStartUpdateAsync(settings, []));
        Assert.Empty(started);
    }
}
