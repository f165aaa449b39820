using System.Windows;
using CacheChecker.Core.Models;
using CacheChecker.ViewModels;

namespace CacheChecker.Views;

/// <summary>Asks before cleaning: what will go, how much, and whether to delete or recycle.</summary>
public partial class ConfirmWindow : Window
{
    public ConfirmWindow(IReadOnlyList<CacheItemViewModel> targets, long selectedBytes, DeleteMode mode)
    {
        InitializeComponent();
        // Each cache shows what Clean removes from it, its ticked sub-lines only.
        TargetList.ItemsSource = targets.Select(t => new { t.Name, Size = Format.Bytes(t.SelectedBytes) }).ToList();
        TotalText.Text = Format.Bytes(selectedBytes);
        PermanentOption.IsChecked = mode == DeleteMode.Permanent;
        RecycleOption.IsChecked = mode == DeleteMode.RecycleBin;
    }

    /// <summary>The mode for this clean only; the saved setting stays as it was.</summary>
    public DeleteMode ChosenMode => RecycleOption.IsChecked == true ? DeleteMode.RecycleBin : DeleteMode.Permanent;

    private void OnClean(object sender, RoutedEventArgs e) => DialogResult = true;
}
