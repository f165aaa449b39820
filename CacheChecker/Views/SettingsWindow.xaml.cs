/*
 * Edits the delete mode and the minimum age of temp files in a dialog seeded from the current
 * settings. The constructor checks the matching delete option and age choice, then binds the
 * choices. OnSave reads the controls back into a new AppSettings, stores it as Result and closes
 * the dialog. Until then, Result holds the settings that were passed in.
 */
using System.Windows;
using CacheChecker.Core.Models;
using CacheChecker.Core.Services;

namespace CacheChecker.Views;

/// <summary>Settings dialog: delete mode and the minimum age of temporary files.</summary>
public partial class SettingsWindow : Window
{
    private sealed class AgeChoice
    {
        public AgeChoice(int hours, string label)
        {
            Hours = hours;
            Label = label;
        }

        public int Hours { get; }
        public string Label { get; }
        public bool IsChecked { get; set; }
    }

    /// <summary>
    /// Hours paired with labels. OnSave reads IsChecked back from these same bound instances.
    /// </summary>
    private readonly AgeChoice[] _ages =
    [
        new(0, "No limit"), new(1, "1 hour"), new(24, "1 day"), new(72, "3 days"), new(168, "7 days"),
    ];

    public SettingsWindow(AppSettings current)
    {
        InitializeComponent();
        Result = current;
        PermanentOption.IsChecked = current.DeleteMode == DeleteMode.Permanent;
        RecycleOption.IsChecked = current.DeleteMode == DeleteMode.RecycleBin;
        (_ages.FirstOrDefault(a => a.Hours == current.TempMinAgeHours) ?? _ages[2]).IsChecked = true;
        // A saved age that is not in the list, such as 48, matches nothing, so the 24-hour choice
        // at index 2 was checked instead.
        AgeOptions.ItemsSource = _ages;
        VersionText.Text = "FeatherClean " + AboutWindow.Version;
        VersionText.ToolTip = "Settings are saved in " + SettingsStore.DefaultPath();
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        };
    }

    /// <summary>Holds the chosen settings once the dialog is accepted.</summary>
    public AppSettings Result { get; private set; }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Unless RecycleOption is exactly true, the mode is Permanent. With no age checked, the
        // hours default to 24.
        Result = new AppSettings
        {
            DeleteMode = RecycleOption.IsChecked == true ? DeleteMode.RecycleBin : DeleteMode.Permanent,
            TempMinAgeHours = _ages.FirstOrDefault(a => a.IsChecked)?.Hours ?? 24,
        };
        DialogResult = true;
    }
}
