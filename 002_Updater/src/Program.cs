/*
 * Starts a WPF application, shows the updater window and runs the update from the command-line
 * arguments, sending progress back through a Progress bound to the UI thread.
 */
using System.Windows;
using PelteTec.Updater;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var app = new Application();
        var window = new LauncherUpdaterWindow();

        app.Startup += async (_, _) =>
        {
            window.Show();
            var exitCode = await LauncherUpdater.RunFromArgsAsync(
                args,
                new Progress<UpdaterProgressUpdate>(window.OnProgress)).ConfigureAwait(true);

            // On failure the message stays visible for four seconds; the updater's code becomes
            // the process exit code through Shutdown and Run.
            if (exitCode != 0)
            {
                window.OnProgress(new UpdaterProgressUpdate("Launcher update failed.", 1, 1, false));
                await Task.Delay(TimeSpan.FromSeconds(4)).ConfigureAwait(true);
            }

            app.Shutdown(exitCode);
        };

        return app.Run();
    }
}
