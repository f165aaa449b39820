using System.Windows;

namespace CacheChecker;

/// <summary>Starts the program: the main window, whose view model loads the settings and the catalog.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartupTrace.Mark("App start");
        // The first window created becomes Application.MainWindow, which the dialogs take as owner.
        new MainWindow().Show();
    }
}
