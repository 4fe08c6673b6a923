/*
 * Runs the launcher's main window: it checks for a launcher update, confirms an install folder,
 * verifies and patches the game files, and then lets the user start clients. When the window
 * loads, the self-update runs first. If it starts, the window closes. If not, a verify runs when a
 * folder is already set. Five boolean fields hold the shared state. RefreshInstallPathUi sets
 * panel visibility from them, and SetRunningState sets which controls are enabled, so code that
 * changes a flag calls one or both afterwards. Progress arrives through Progress<T> objects
 * created on the UI thread, so OnProgressUpdate and OnLauncherUpdateProgress can touch controls
 * directly.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelteTec.PatchCore;

namespace PelteTec.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once and shared. The MouseEnter and MouseLeave handlers of the Play image swap
    /// between these two.
    /// </summary>
    private static readonly BitmapImage _playDefaultImage = CreateImage("pack://application:,,,/Resources/Themes/Core/play-now.png");
    private static readonly BitmapImage _playHoverImage = CreateImage("pack://application:,,,/Resources/Themes/Core/play-now-hover.png");
    /// <summary>
    /// After a successful launch, every button stays disabled for this long before Play can be
    /// pressed again.
    /// </summary>
    private static readonly TimeSpan RelaunchDelay = TimeSpan.FromSeconds(2);

    private readonly LauncherSession _session;
    /// <summary>
    /// Not null only while StartVerifyAsync runs. Cancel, Close and a started self-update all
    /// cancel through it. A launch creates none, so nothing in a launch can be cancelled.
    /// </summary>
    private CancellationTokenSource? _runCts;

    /// <summary>
    /// True while a verify or launch is in progress. It blocks a second run and the path handlers.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Set only by ApplyInstallPath after the session has accepted the folder. Until then, Verify,
    /// Play and Relocate stay disabled.
    /// </summary>
    private bool _installPathConfigured;
    /// <summary>
    /// True between a Relocate click and the next successful ApplyInstallPath. While it is set, the
    /// path controls are enabled and the launch controls are not.
    /// </summary>
    private bool _isRelocating;
    /// <summary>
    /// Set to true only after a verify with a valid signature. Any path change clears it, so Play
    /// needs a fresh verify.
    /// </summary>
    private bool _playAvailable;
    /// <summary>
    /// Counts as busy in SetRunningState and blocks StartVerifyAsync. This stops a verify from
    /// running during a self-update.
    /// </summary>
    private bool _launcherUpdateRunning;

    public MainWindow(LauncherSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        InitializeComponent();

        // Link labels are enabled only when a URL is set. 0.75 and 0.35 are the same enabled and
        // disabled opacities that SetRunningState uses.
        WebsiteLabel.IsEnabled = !string.IsNullOrWhiteSpace(_session.Settings.WebsiteUrl);
        WebsiteLabel.Opacity = WebsiteLabel.IsEnabled ? 0.75 : 0.35;
        DiscordLabel.IsEnabled = !string.IsNullOrWhiteSpace(_session.Settings.DiscordUrl);
        DiscordLabel.Opacity = DiscordLabel.IsEnabled ? 0.75 : 0.35;

        // Runs before Loaded, so the first SetRunningState call already sees the right path flags.
        InitializeInstallPathState();

        Loaded += async (_, _) =>
        {
            // ApplyClip needs ActualWidth, which stays zero until layout is done. The bars are
            // therefore reset here and not in the constructor.
            UpdateProgressBars(0);
            SetRunningState(false);

            // True means an update has started and the window is already closing, so no verify may
            // begin.
            if (await StartLauncherSelfUpdateAsync())
            {
                return;
            }

            // A window that is still waiting for a folder to be confirmed skips the automatic
            // verify.
            if (_installPathConfigured && !_isRelocating)
            {
                await StartVerifyAsync();
            }
        };
    }

    private static BitmapImage CreateImage(string uri)
    {
        return new BitmapImage(new Uri(uri, UriKind.Absolute));
    }

    /// <summary>
    /// If no root is configured, the default is shown only in the text box and is not applied. If a
    /// root is configured, it is applied without saving, because the store already holds it. If
    /// applying throws, the window falls back to the unconfigured state.
    /// </summary>
    private void InitializeInstallPathState()
    {
        if (!_session.HasConfiguredInstallRoot)
        {
            _installPathConfigured = false;
            _playAvailable = false;
            PathFolder.Text = NormalizeInstallPath(_session.Settings.InstallRoot);
            StatusLabel.Content = "Choose installation folder before installing.";
            RefreshInstallPathUi();
            return;
        }

        try
        {
            ApplyInstallPath(_session.Settings.InstallRoot, persist: false);
            _playAvailable = false;
            StatusLabel.Content = "Checking for patches...";
        }
        catch
        {
            _installPathConfigured = false;
            PathFolder.Text = NormalizeInstallPath(_session.Settings.InstallRoot);
            StatusLabel.Content = "Installation folder cannot be used. Choose another folder.";
        }

        RefreshInstallPathUi();
    }

    /// <summary>
    /// In normal mode the launch panel shows only when play is available. Hidden, unlike Collapsed,
    /// keeps the panel's layout space, so the window does not reflow.
    /// </summary>
    private void RefreshInstallPathUi()
    {
        if (_installPathConfigured)
        {
            PathMessage.Content = _isRelocating
                ? "Select a new installation location..."
                : "Installation location.";

            PathOK.Visibility = _isRelocating ? Visibility.Visible : Visibility.Collapsed;
            SelectionPanel.Visibility = _isRelocating ? Visibility.Visible : Visibility.Collapsed;
            LaunchPanel.Visibility = _playAvailable && !_isRelocating
                ? Visibility.Visible
                : Visibility.Hidden;
            return;
        }

        PathMessage.Content = "Select an installation location...";
        PathOK.Visibility = Visibility.Visible;
        SelectionPanel.Visibility = Visibility.Visible;
        LaunchPanel.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Gate for Verify and Play. On failure it tells the user to confirm a folder and clears the
    /// speed text.
    /// </summary>
    private bool EnsureInstallPathConfigured()
    {
        if (_installPathConfigured)
        {
            return true;
        }

        StatusLabel.Content = "Select installation folder and confirm with OK first.";
        SpeedLabel.Content = string.Empty;

        return false;
    }

    /// <summary>
    /// Trims, then resolves against the current directory. For example, " C:\Games\..\UO " becomes
    /// C:\UO. GetFullPath throws on empty or malformed input, so callers wrap this in try/catch.
    /// </summary>
    private static string NormalizeInstallPath(string path)
    {
        return Path.GetFullPath(path.Trim());
    }

    /// <summary>
    /// The directory is created and the session updated before any flag changes. If either step
    /// throws, the flags and the text box keep their previous values. Only callers that take a
    /// choice from the user pass persist: true.
    /// </summary>
    private void ApplyInstallPath(string selectedPath, bool persist)
    {
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            throw new InvalidOperationException("Install path is empty.");
        }

        var normalized = NormalizeInstallPath(selectedPath);
        Directory.CreateDirectory(normalized);

        _session.ApplyInstallRoot(normalized);
        PathFolder.Text = normalized;
        _installPathConfigured = true;
        _isRelocating = false;
        _playAvailable = false;

        if (persist)
        {
            LauncherUserStateStore.SaveInstallRoot(normalized);
        }

        RefreshInstallPathUi();
    }

    /// <summary>
    /// The run is marked busy with no cancellation token. The Cancel image is then disabled by
    /// hand, because SetRunningState(true) would enable it.
    /// </summary>
    private async Task StartLaunchAsync()
    {
        if (_isRunning || !EnsureInstallPathConfigured())
        {
            return;
        }

        _isRunning = true;
        SetRunningState(true);
        CancelImage.IsEnabled = false;
        CancelImage.Opacity = 0.35;
        var launched = false;

        try
        {
            // Synchronous call. A false result and an exception both end on the same status text;
            // only the exception is also logged.
            var started = _session.Bootstrapper.TryPlay(
                _session.Settings,
                new Progress<LauncherProgressUpdate>(OnProgressUpdate),
                out _);

            if (!started)
            {
                StatusLabel.Content = "Unable to start the game client.";
                SpeedLabel.Content = string.Empty;
                UpdateProgressBars(0);
                return;
            }

            // The early return above still runs the finally block. That block skips the delay
            // because launched is still false.
            launched = true;
        }
        catch
        {
            _session.Diagnostics.Error("launch_failed", LauncherErrorCode.Launch, LauncherLogPhase.Launch);
            StatusLabel.Content = "Unable to start the game client.";
            SpeedLabel.Content = string.Empty;
        }
        finally
        {
            // Only a successful start waits RelaunchDelay, which keeps the controls disabled that
            // long. Failures release the controls at once.
            if (launched)
            {
                await Task.Delay(RelaunchDelay);
                StatusLabel.Content = "Client started. Press Play to start another client.";
                SpeedLabel.Content = string.Empty;
            }

            _isRunning = false;
            SetRunningState(false);
        }
    }

    /// <summary>
    /// Also refuses to run while a self-update is in progress. Each run gets its own token source,
    /// which the finally block disposes.
    /// </summary>
    private async Task StartVerifyAsync()
    {
        if (_isRunning || _launcherUpdateRunning || !EnsureInstallPathConfigured())
        {
            return;
        }

        _isRunning = true;
        _runCts = new CancellationTokenSource();
        SetRunningState(true);
        UpdateProgressBars(0);

        try
        {
            var result = await _session.Bootstrapper.VerifyAsync(
                _session.Settings,
                _runCts.Token,
                new Progress<LauncherProgressUpdate>(OnProgressUpdate));

            // An invalid signature leaves play unavailable but still shows the latest version, so
            // the user can see what failed.
            if (!result.SignatureValid)
            {
                StatusLabel.Content = "Unable to verify update files. Please try again later.";
                SpeedLabel.Content = "v" + result.LatestVersion;
                UpdateProgressBars(0);
                return;
            }

            // Reports up to date only when nothing was downloaded and nothing was deleted. Any
            // change shows the patched message.
            if (result.DownloadCount == 0 && result.DeleteCount == 0)
            {
                StatusLabel.Content = "Everything is up to date.";
            }
            else
            {
                StatusLabel.Content = "Patch applied!";
            }

            SpeedLabel.Content = "v" + result.LatestVersion;
            UpdateProgressBars(1);
            // The only place that makes Play available. RefreshInstallPathUi then shows the launch
            // panel, unless a relocation is in progress.
            _playAvailable = true;
            RefreshInstallPathUi();
        }
        catch (OperationCanceledException)
        {
            StatusLabel.Content = "Verify cancelled.";
            SpeedLabel.Content = string.Empty;
            UpdateProgressBars(0);
        }
        catch (PatchFileInUseException)
        {
            _session.Diagnostics.Error("patch_file_in_use", LauncherErrorCode.FileInUse, LauncherLogPhase.Patch);
            StatusLabel.Content = "Close the game to finish the update, then press Verify.";
            SpeedLabel.Content = string.Empty;
            UpdateProgressBars(0);
        }
        catch
        {
            _session.Diagnostics.Error("verify_failed", LauncherErrorCode.Unknown, LauncherLogPhase.UpdateCheck);
            StatusLabel.Content = "Unable to check for updates. Please try again later.";
            SpeedLabel.Content = string.Empty;
            UpdateProgressBars(0);
        }
        finally
        {
            // The refresh here runs after _isRunning is cleared, so the panels reflect the final
            // result on every exit path.
            _runCts?.Dispose();
            _runCts = null;
            _isRunning = false;
            SetRunningState(false);
            RefreshInstallPathUi();
        }
    }

    /// <summary>
    /// The speed label prefers the overall percentage. For example, TotalProgressRatio 0.42 shows
    /// as 42%. Without it the label shows the step count, such as Step 3 of TotalSteps 4 giving 3/4
    /// and both bars at 0.75.
    /// </summary>
    private void OnProgressUpdate(LauncherProgressUpdate progress)
    {
        StatusLabel.Content = progress.Status;
        SpeedLabel.Content = progress.TotalProgressRatio is { } totalPercent
            ? $"{totalPercent:P0}"
            : $"{progress.Step}/{progress.TotalSteps}";

        // A zero or negative step count would divide by zero below, so both bars are reset
        // instead.
        if (progress.TotalSteps <= 0)
        {
            UpdateProgressBars(0, 0);
            return;
        }

        var stepRatio = (double)progress.Step / progress.TotalSteps;
        // Each missing ratio falls back to the step ratio, so a missing file ratio still moves the
        // file bar forward step by step.
        var fileRatio = progress.FileProgressRatio ?? stepRatio;
        var totalRatio = progress.TotalProgressRatio ?? stepRatio;
        UpdateProgressBars(fileRatio, totalRatio);
    }

    /// <summary>
    /// Returns true only when an update has started, and in that case the window has already
    /// closed. Every other outcome, including an exception, returns false with the window left
    /// usable. The arguments are passed on without the executable path, which is the first element.
    /// </summary>
    private async Task<bool> StartLauncherSelfUpdateAsync()
    {
        if (_launcherUpdateRunning)
        {
            return false;
        }

        _launcherUpdateRunning = true;
        // _isRunning is passed unchanged. The busy state comes from _launcherUpdateRunning, which
        // is now set.
        SetRunningState(_isRunning);
        LauncherUpdatePanel.Visibility = Visibility.Collapsed;

        try
        {
            var started = await _session.SelfUpdateService.TryStartUpdateAsync(
                _session.Settings,
                Environment.GetCommandLineArgs().Skip(1).ToArray(),
                new Progress<LauncherProgressUpdate>(OnLauncherUpdateProgress),
                CancellationToken.None);

            if (started)
            {
                // Any verify is cancelled before closing, so it stops instead of running on after
                // the window is gone.
                _runCts?.Cancel();
                Close();
                return true;
            }

            LauncherUpdatePanel.Visibility = Visibility.Collapsed;
            return false;
        }
        catch
        {
            // Failures stay visible in the update panel. A plain result of no update collapses the
            // panel instead.
            LauncherUpdatePanel.Visibility = Visibility.Visible;
            LauncherUpdateStatusLabel.Content = "Launcher update check failed.";
            LauncherUpdateProgress.IsIndeterminate = false;
            LauncherUpdateProgress.Value = 0;
            return false;
        }
        finally
        {
            _launcherUpdateRunning = false;
            SetRunningState(_isRunning);
        }
    }

    private void OnLauncherUpdateProgress(LauncherProgressUpdate progress)
    {
        // Matching is on status text, case-insensitive. The check and up-to-date messages keep the
        // panel hidden, so it appears only for real update work or a failed check. Renaming those
        // messages in the service would show the panel on every start.
        if (progress.Status.StartsWith("Checking launcher update", StringComparison.OrdinalIgnoreCase) ||
            progress.Status.StartsWith("Launcher is up to date", StringComparison.OrdinalIgnoreCase))
        {
            LauncherUpdatePanel.Visibility = Visibility.Collapsed;
            return;
        }

        LauncherUpdatePanel.Visibility = Visibility.Visible;
        LauncherUpdateStatusLabel.Content = progress.Status;
        if (progress.TotalProgressRatio is { } total)
        {
            LauncherUpdateProgress.IsIndeterminate = false;
            // Clamped to the 0 to 1 range, because progress reported outside it would overfill the
            // bar.
            LauncherUpdateProgress.Value = Math.Clamp(total, 0, 1);
        }
        else
        {
            LauncherUpdateProgress.IsIndeterminate = true;
        }
    }

    /// <summary>
    /// Being busy covers both a run and a self-update. Launch, Verify and Relocate need a confirmed
    /// folder and no relocation in progress. Browse and OK need the opposite.
    /// </summary>
    private void SetRunningState(bool running)
    {
        var busy = running || _launcherUpdateRunning;
        LaunchClassicUO.IsEnabled = !busy && _installPathConfigured && !_isRelocating;
        LaunchClassicUO.Opacity = LaunchClassicUO.IsEnabled ? 1 : 0.7;

        VerifyLabel.IsEnabled = !busy && _installPathConfigured && !_isRelocating;
        VerifyLabel.Opacity = VerifyLabel.IsEnabled ? 0.75 : 0.35;

        PathBrowse.IsEnabled = !busy && (!_installPathConfigured || _isRelocating);
        PathBrowse.Opacity = PathBrowse.IsEnabled ? 0.75 : 0.35;
        PathOK.IsEnabled = !busy && (!_installPathConfigured || _isRelocating);
        PathOK.Opacity = PathOK.IsEnabled ? 0.75 : 0.35;

        RelocateLabel.IsEnabled = !busy && _installPathConfigured && !_isRelocating;
        RelocateLabel.Opacity = RelocateLabel.IsEnabled ? 0.75 : 0.35;

        // Cancel depends on the running argument alone, not on being busy. This stops it from
        // turning on during a self-update.
        CancelImage.IsEnabled = running && !_launcherUpdateRunning;
        CancelImage.Opacity = CancelImage.IsEnabled ? 0.75 : 0.35;
    }

    /// <summary>
    /// Sets both bars to the same value. This is used for resets (0) and for completion (1).
    /// </summary>
    private void UpdateProgressBars(double value)
    {
        UpdateProgressBars(value, value);
    }

    private void UpdateProgressBars(double fileValue, double totalValue)
    {
        ApplyClip(FileProgressImage, Math.Clamp(fileValue, 0, 1));
        ApplyClip(TotalProgressImage, Math.Clamp(totalValue, 0, 1));
    }

    /// <summary>
    /// Shows the image only up to the given ratio of its width. For example, width 300 and ratio
    /// 0.4 clip it to 120 pixels. Before layout, when the width is zero, nothing changes.
    /// </summary>
    private static void ApplyClip(Image image, double ratio)
    {
        var width = image.ActualWidth;
        var height = image.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var clipRect = new Rect(0, 0, width * ratio, height);
        // The existing rectangle is reused. Any other kind of clip is replaced with a new one.
        if (image.Clip is not RectangleGeometry rectangle)
        {
            rectangle = new RectangleGeometry();
            image.Clip = rectangle;
        }

        rectangle.Rect = clipRect;
    }

    /// <summary>
    /// The URL must be absolute. Shell execute hands it to the system's default handler. Every
    /// failure only sets the status text.
    /// </summary>
    private void TryOpenUrl(string url, string name)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            StatusLabel.Content = $"{name} URL not configured.";
            return;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            StatusLabel.Content = $"{name} URL invalid.";
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            StatusLabel.Content = $"Cannot open {name}.";
        }
    }

    private void AppMinimize_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        WindowState = WindowState.Minimized;
    }

    private void AppClose_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Cancels a running verify before the window closes.
        _runCts?.Cancel();
        Close();
    }

    private void WebsiteLabel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        TryOpenUrl(_session.Settings.WebsiteUrl, "Website");
    }

    private void DiscordLabel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        TryOpenUrl(_session.Settings.DiscordUrl, "Discord");
    }

    /// <summary>
    /// Clicks during a run or self-update do nothing, because of the guards in StartVerifyAsync.
    /// </summary>
    private async void VerifyLabel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        await StartVerifyAsync();
    }

    /// <summary>
    /// Enters relocation mode. Refresh hides the launch panel, and SetRunningState(false) turns on
    /// Browse and OK while turning off Verify, Play and Relocate.
    /// </summary>
    private void RelocateLabel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_isRunning || !_installPathConfigured)
        {
            return;
        }

        _isRelocating = true;
        StatusLabel.Content = "Select new installation folder, then click OK.";
        SpeedLabel.Content = string.Empty;
        UpdateProgressBars(0);
        RefreshInstallPathUi();
        SetRunningState(false);
    }

    private void LogsLabel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        try
        {
            // The folder is created first, so opening it through the shell does not fail just
            // because it does not exist yet.
            var directory = _session.Settings.EffectiveLogDirectory;
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo
            {
                FileName = directory,
                UseShellExecute = true
            });
        }
        catch
        {
            StatusLabel.Content = "Cannot open logs folder.";
        }
    }

    private async void LaunchClassicUO_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        await StartLaunchAsync();
    }

    /// <summary>
    /// Applies and saves whatever is in the text box, then verifies it. Only ApplyInstallPath
    /// failures reach this catch, because StartVerifyAsync handles its own failures.
    /// </summary>
    private async void PathOK_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_isRunning)
        {
            return;
        }

        try
        {
            ApplyInstallPath(PathFolder.Text, persist: true);
            StatusLabel.Content = "Installation path saved.";
            SpeedLabel.Content = string.Empty;
            UpdateProgressBars(0);
            SetRunningState(false);
            StatusLabel.Content = "Installation path saved. Verifying...";
            await StartVerifyAsync();
        }
        catch
        {
            StatusLabel.Content = "Cannot save installation folder. Choose another folder.";
        }
    }

    private void PathBrowse_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_isRunning)
        {
            return;
        }

        // The dialog opens at the current text box path. Cancelling it or choosing nothing leaves
        // everything unchanged.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            RootFolder = Environment.SpecialFolder.Desktop,
            SelectedPath = PathFolder.Text,
            ShowNewFolderButton = true,
            Description = _installPathConfigured
                ? "Change installation location..."
                : "Select an installation location..."
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK ||
            string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return;
        }

        var normalized = NormalizeInstallPath(dialog.SelectedPath);
        PathFolder.Text = normalized;

        // With a folder already confirmed and no relocation in progress, the new choice is applied
        // and saved at once. Otherwise it waits for the OK button.
        if (_installPathConfigured && !_isRelocating)
        {
            try
            {
                ApplyInstallPath(normalized, persist: true);
                StatusLabel.Content = "Installation path updated.";
                SpeedLabel.Content = string.Empty;
                return;
            }
            catch
            {
                StatusLabel.Content = "Cannot update installation folder. Choose another folder.";
                return;
            }
        }

        StatusLabel.Content = "Path selected. Click OK to confirm.";
    }

    private void LaunchClassicUO_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        LaunchClassicUO.Source = _playHoverImage;
    }

    private void LaunchClassicUO_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        LaunchClassicUO.Source = _playDefaultImage;
    }

    /// <summary>
    /// Only a verify can be cancelled, because a launch never creates a token source.
    /// </summary>
    private void CancelImage_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        _runCts?.Cancel();
    }

    /// <summary>
    /// DragMove requires the left button to be pressed, which is why both checks come first.
    /// Presses on controls are left to their own handlers.
    /// </summary>
    private void Root_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed)
        {
            return;
        }

        if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
        {
            return;
        }

        if (IsInteractiveSource(e.OriginalSource as DependencyObject))
        {
            return;
        }

        DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from the element that was hit. The first match decides the result,
    /// and the background image is checked before the general Image rule so it stays draggable.
    /// </summary>
    private bool IsInteractiveSource(DependencyObject? source)
    {
        DependencyObject? current = source;
        while (current is not null)
        {
            if (ReferenceEquals(current, BackgroundImage))
            {
                return false;
            }

            if (current is Image or Label or TextBox)
            {
                return true;
            }

            if (ReferenceEquals(current, SelectionPanel) ||
                ReferenceEquals(current, LaunchPanel) ||
                ReferenceEquals(current, ProgressPanel))
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Brightens on hover by 0.25, capped at 1. For example, 0.75 becomes 1 and 0.35 becomes 0.6.
    /// </summary>
    private void ActionElement_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is not UIElement element)
        {
            return;
        }

        element.Opacity = Math.Min(1, element.Opacity + 0.25);
    }

    /// <summary>
    /// Undoes the hover step, but opacity never drops below 0.25. For example, 1 returns to 0.75.
    /// </summary>
    private void ActionElement_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is not UIElement element)
        {
            return;
        }

        element.Opacity = Math.Max(0.25, element.Opacity - 0.25);
    }
}
