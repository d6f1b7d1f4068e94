using System.Windows;

namespace Nova.Launcher;

public partial class App : Application
{
    /// <summary>
    /// Opens the window, or, when started by LauncherSelfUpdate.Check as
    /// "--apply-launcher-update &lt;parent pid&gt;", replaces the launcher and exits.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args is ["--apply-launcher-update", var parent] && int.TryParse(parent, out var parentId))
        {
            try { await LauncherSelfUpdate.Apply(parentId); Shutdown(0); }
            catch (Exception) { Shutdown(1); }
            return;
        }
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
