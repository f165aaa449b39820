using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CacheChecker.ViewModels;

namespace CacheChecker.Views;

/// <summary>
/// Interaction for the storage drill-down: hovering a segment — donut arc or row —
/// marks its row as active; clicking an arc opens its row. The view holds the
/// enter/leave events; the view-model owns the hover state, so each shape only
/// reports which row it belongs to.
/// </summary>
public partial class StorageView : UserControl
{
    public StorageView() => InitializeComponent();

    private StorageViewModel? Model => DataContext as StorageViewModel;

    /// <summary>
    /// Rows and arcs report through their DataContext. Any other sender yields null, the same value
    /// that leaving passes.
    /// </summary>
    private static StorageRowViewModel? RowOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as StorageRowViewModel;

    private void OnRowEnter(object sender, MouseEventArgs e) => Model?.SetActive(RowOf(sender));
    /// <summary>
    /// Leave clears the hover outright without checking which row was left; the next enter sets it
    /// again.
    /// </summary>
    private void OnRowLeave(object sender, MouseEventArgs e) => Model?.SetActive(null);
    /// <summary>
    /// Keyboard focus mirrors hover, so tabbing through rows marks them active too.
    /// </summary>
    private void OnRowFocus(object sender, KeyboardFocusChangedEventArgs e) => Model?.SetActive(RowOf(sender));
    private void OnRowBlur(object sender, KeyboardFocusChangedEventArgs e) => Model?.SetActive(null);

    /// <summary>A donut arc: show its row as active and open it on click.</summary>
    private void OnArcEnter(object sender, MouseEventArgs e) =>
        Model?.SetActive((sender as FrameworkElement)?.DataContext is StorageArcViewModel a ? a.Row : null);

    private void OnArcLeave(object sender, MouseEventArgs e) => Model?.SetActive(null);

    private void OnArcClick(object sender, MouseButtonEventArgs e)
    {
        // Only arcs tied to a row open anything, and the row's command can still refuse.
        if ((sender as FrameworkElement)?.DataContext is StorageArcViewModel { Row: { } row } &&
            row.OpenCommand.CanExecute(null))
            row.OpenCommand.Execute(null);
    }

    private void OnCrumb(object sender, RoutedEventArgs e)
    {
        // Each crumb carries its index as an integer Tag; a crumb with any other Tag does nothing.
        if (sender is FrameworkElement { Tag: int index })
            Model?.GoTo(index);
    }
}
