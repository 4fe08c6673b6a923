/*
 * Shows a small fixed-size dark window with a status line and a progress bar, and turns each
 * progress report from the updater into text and bar changes. OnProgress touches WPF controls, so
 * it must run on the window's UI thread; Program arranges this by wrapping it in a Progress
 * created on that thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelteTec.Updater;

internal sealed class LauncherUpdaterWindow : Window
{
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;

    public LauncherUpdaterWindow()
    {
        Title = "DORTEVEL Launcher Update";
        Width = 420;
        Height = 150;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(24, 24, 24));
        Foreground = Brushes.WhiteSmoke;

        var root = new Grid { Margin = new Thickness(18) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _status = new TextBlock
        {
            Text = "Updating launcher...",
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(_status, 0);

        // The range is 0 to 1 so OnProgress can set the step fraction directly, and the bar stays
        // indeterminate until the first determinate report arrives.
        _progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Height = 16,
            IsIndeterminate = true
        };
        Grid.SetRow(_progress, 2);

        root.Children.Add(_status);
        root.Children.Add(_progress);
        Content = root;
    }

    public void OnProgress(UpdaterProgressUpdate update)
    {
        _status.Text = update.Status;
        if (update.IsIndeterminate)
        {
            _progress.IsIndeterminate = true;
            return;
        }

        _progress.IsIndeterminate = false;
        // Step over total, e.g. step 3 of 5 gives 0.6. A total of 0 or less is treated as 1 and
        // the result is clamped, so odd counts fill or empty the bar instead of failing.
        _progress.Value = Math.Clamp(update.Step / (double)Math.Max(1, update.TotalSteps), 0, 1);
    }
}
