/*
 * Builds and owns the launcher's service graph for one run. It loads the settings file chosen by
 * the command line, then lets a stored user install root override it. It then creates diagnostics
 * and one shared HttpClient, and wires the API client and manifest verifier into both the
 * bootstrapper and the self-update service. Dispose releases the HttpClient, so none of the
 * exposed services should be used after it.
 */
using System.IO;
using System.Net.Http;

namespace PelteTec.Launcher;

public sealed class LauncherSession : IDisposable
{
    private readonly HttpClient _httpClient;

    private LauncherSession(
        string settingsPath,
        LauncherSettings settings,
        LauncherDiagnostics diagnostics,
        LauncherBootstrapper bootstrapper,
        SelfUpdateService selfUpdateService,
        HttpClient httpClient,
        bool hasConfiguredInstallRoot)
    {
        SettingsPath = settingsPath;
        Settings = settings;
        Diagnostics = diagnostics;
        Bootstrapper = bootstrapper;
        SelfUpdateService = selfUpdateService;
        _httpClient = httpClient;
        HasConfiguredInstallRoot = hasConfiguredInstallRoot;
    }

    public string SettingsPath { get; }
    public LauncherSettings Settings { get; }
    public LauncherDiagnostics Diagnostics { get; }
    public LauncherBootstrapper Bootstrapper { get; }
    public SelfUpdateService SelfUpdateService { get; }
    public bool HasConfiguredInstallRoot { get; }

    public static LauncherSession Create(string[] args)
    {
        var settingsPath = LauncherArguments.ResolveSettingsPath(args);
        var settings = LauncherSettingsLoader.Load(settingsPath);

        // LoadInstallRoot returns null for blank values, so a non-null result here is always
        // non-blank and hasConfiguredInstallRoot matches the null check below.
        var storedInstallRoot = LauncherUserStateStore.LoadInstallRoot();
        var hasConfiguredInstallRoot = !string.IsNullOrWhiteSpace(storedInstallRoot);
        if (storedInstallRoot is not null)
        {
            // The stored root replaces whatever the settings file held, after being made absolute,
            // and is mirrored to the registry.
            settings.InstallRoot = Path.GetFullPath(storedInstallRoot);
            LauncherRegistryState.TryWriteGameInstallRoot(settings.InstallRoot);
        }

        var diagnostics = new LauncherDiagnostics(settings.EffectiveLogDirectory);
        var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(30, settings.RequestTimeoutSeconds))
        };
        var api = new LauncherApiClient(httpClient, settings.ApiBaseUrl);
        var verifier = new ManifestSignatureVerifier(settings.ManifestRsaPublicKeyPemPath, settings.AllowDevManifestSignature);
        var bootstrapper = new LauncherBootstrapper(api, verifier, new LaunchService(), diagnostics);
        var selfUpdateService = new SelfUpdateService(api, verifier, diagnostics);

        return new LauncherSession(settingsPath, settings, diagnostics, bootstrapper, selfUpdateService, httpClient, hasConfiguredInstallRoot);
    }

    public void ApplyInstallRoot(string installRoot)
    {
        // This changes only the in-memory settings; nothing is saved to disk or the registry here.
        Settings.InstallRoot = installRoot;
        // EffectiveLogDirectory does not read InstallRoot. This call re-resolves the same log
        // directory, recreating it if it is missing and picking up the current UTC date for the
        // file name.
        Diagnostics.UseDirectory(Settings.EffectiveLogDirectory);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
