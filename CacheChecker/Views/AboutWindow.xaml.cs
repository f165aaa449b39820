using System.Reflection;
using System.Windows;

namespace CacheChecker.Views;

/// <summary>The program's name and version.</summary>
public partial class AboutWindow : Window
{
    /// <summary>The assembly's informational version, or its version when that is missing.</summary>
    public static string Version { get; } =
        typeof(AboutWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AboutWindow).Assembly.GetName().Version?.ToString()
        ?? "";

    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + Version;
    }
}
