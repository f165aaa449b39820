/*
 * Code-behind for the memory view; it only loads its XAML.
 */
namespace CacheChecker.Views;

public partial class MemoryView : System.Windows.Controls.UserControl
{
    public MemoryView() => InitializeComponent();
}
