using System.Windows;
using CacheChecker.ViewModels;

namespace CacheChecker;

/// <summary>The main window: the four pages over one <see cref="MainViewModel"/>.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var model = new MainViewModel();
        DataContext = model;
        // The first scan starts once the window is on screen.
        Loaded += (_, _) =>
        {
            StartupTrace.Mark("Window loaded");
            model.RescanCommand.Execute(null);
        };
        // The memory page only refreshes while the window is in the foreground.
        Activated += (_, _) => model.SetWindowActive(true);
        Deactivated += (_, _) => model.SetWindowActive(false);
    }
}
