/*
 * Fills in the summary shown after a clean. The headline gives the bytes freed, or moved to the
 * Recycle Bin when recycled, across the count of caches. The skipped, running-app and error lines
 * are collapsed when they have nothing to report. Rescan sets DialogResult to true, which closes a
 * window opened with ShowDialog.
 */
using System.Windows;
using CacheChecker.ViewModels;

namespace CacheChecker.Views;

/// <summary>Says what a clean freed, what it left behind and why; Rescan returns true.</summary>
public partial class DoneWindow : Window
{
    public DoneWindow(long freed, bool recycled, int count, long skipped, List<string> running, List<string> errors)
    {
        InitializeComponent();
        // Only a count of exactly 1 takes the singular, so 0 reads "0 caches".
        string caches = count == 1 ? "1 cache" : $"{count} caches";
        FreedText.Text = recycled
            ? $"Moved {Format.Bytes(freed)} from {caches} to the Recycle Bin."
            : $"Freed {Format.Bytes(freed)} from {caches}.";
        // Lines with nothing to say are left out.
        SkippedText.Text = $"{skipped} files were skipped: in use or locked.";
        SkippedText.Visibility = skipped > 0 ? Visibility.Visible : Visibility.Collapsed;
        RunningText.Text = "Some files may remain where the app was running: " + string.Join(", ", running) + ".";
        RunningText.Visibility = running.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = string.Join("\n", errors);
        ErrorPanel.Visibility = errors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRescan(object sender, RoutedEventArgs e) => DialogResult = true;
}
