namespace PelteTec.Launcher;

/// <summary>
/// The phase a diagnostics event belongs to.
/// </summary>
public enum LauncherLogPhase
{
    Startup,
    UpdateCheck,
    ManifestVerification,
    Patch,
    Download,
    Launch,
    SelfUpdate
}

public enum LauncherErrorCode
{
    Verification,
    Launch,
    FileInUse,
    Updater,
    Download,
    Unknown
}

/// <summary>
/// RunAsync treats any value other than Completed as a failure.
/// </summary>
public enum LauncherExitCode
{
    Completed = 0,
    VerificationFailed = 1,
    LaunchFailed = 2
}
