using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CacheChecker.ViewModels;

/// <summary>
/// A visible line under a card header: either a discovered cache location (checkbox, size)
/// or a grouping row with a chevron that reveals nested locations.
/// </summary>
public sealed record SubLine(
    IReadOnlyList<string> Paths,
    string Label,
    string Detail,
    long Bytes,
    IReadOnlyList<SubLine>? Children = null);

/// <summary>
/// One selectable cache location (or a grouping row) shown under a card header.
/// A leaf holds its own checkbox state; a grouping row is a parent that only
/// summarises and reveals its children. Changes are reported to the owning
/// <see cref="CacheItemViewModel"/>.
/// </summary>
public sealed class SubItemViewModel : ObservableObject
{
    private readonly CacheItemViewModel _parent;
    private readonly SubLine _line;
    private bool _isChecked;
    private bool _isExpanded;

    /// <summary>
    /// The isChecked callback sets the starting state of this line and every nested line. All of
    /// them report to the same owning card.
    /// </summary>
    public SubItemViewModel(CacheItemViewModel parent, SubLine line, Func<SubLine, bool> isChecked, bool isChild = false)
    {
        _parent = parent;
        _line = line;
        _isChecked = isChecked(line);
        Children = (line.Children ?? Array.Empty<SubLine>())
            .Select(c => new SubItemViewModel(parent, c, isChecked, isChild: true)).ToList();
        // Every nested level gets the same 112 indent; only top-level rows use 76.
        Indent = new GridLength(isChild ? 112 : 76);
        // Only rows with children can toggle, so leaves never expand.
        ToggleExpandCommand = new RelayCommand(() => IsExpanded = !IsExpanded, () => HasChildren);
    }

    // ---------- presentation ---------------------------------------------------------------
    /// <summary>Stable key: the location's first path.</summary>
    public string Key => _line.Paths[0];

    public IReadOnlyList<string> Paths => _line.Paths;
    public string Label => _line.Label;
    public string Detail => _line.Detail;
    public long Bytes => _line.Bytes;
    public string SizeText => Format.Bytes(_line.Bytes);

    public string ToolTipText => string.Join("\n", _line.Paths);

    public GridLength Indent { get; }

    /// <summary>Rows nested under this one.</summary>
    public IReadOnlyList<SubItemViewModel> Children { get; }

    public bool HasChildren => Children.Count > 0;

    /// <summary>Reveals a grouping row's children. Only enabled for rows that have children.</summary>
    public ICommand ToggleExpandCommand { get; }

    /// <summary>"Show N" while hidden, "Hide" while shown.</summary>
    public string ExpandText => _isExpanded ? "Hide" : $"Show {Children.Count}";

    /// <summary>Chevron up while shown, down while hidden.</summary>
    public Geometry ExpandIcon => (Geometry)System.Windows.Application.Current.FindResource(
        _isExpanded ? "IconChevronUp" : "IconChevronDown");

    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (SetField(ref _isExpanded, value)) { OnPropertyChanged(nameof(ExpandText)); OnPropertyChanged(nameof(ExpandIcon)); } }
    }

    /// <summary>Selectable only while its category is selectable and the location holds data.</summary>
    public bool CanSelect => _parent.CanSelect && _line.Bytes > 0;

    /// <summary>On while checked and selectable; a grouping row while any of its children is.</summary>
    public bool IsSelected => HasChildren
        ? Children.Any(c => c.IsSelected)
        : _isChecked && CanSelect;

    /// <summary>A grouping row counts as on when any one of its children is, and setting it turns
    /// every child to that state. A plain leaf reads — and writes — its own flag.</summary>
    public bool IsChecked
    {
        // A grouping row reads as checked when any child is, even if others are off. CheckState
        // gives the three-way view.
        get => HasChildren ? Children.Any(c => c.IsChecked) : _isChecked;
        set
        {
            // A grouping row pushes the value to every child quietly, then notifies the owner
            // once. A leaf whose flag did not change returns here and raises nothing.
            if (HasChildren)
                foreach (var child in Children) child.SetQuietly(value);
            else if (!SetField(ref _isChecked, value)) return;
            RaiseCheck();
            _parent.OnSubItemChanged();
        }
    }

    /// <summary>
    /// A leaf is simply on or off. A grouping is checked when some child is checked and all
    /// selectable children are, indeterminate when only some of them are, and off when none is.
    /// Setting it to anything but true clears the row.
    /// </summary>
    public bool? CheckState
    {
        get
        {
            if (!HasChildren) return IsChecked;
            // Only selectable children decide "all checked". If some child is checked but none is
            // selectable, the row reads as fully checked.
            var enabled = Children.Where(c => c.CanSelect).ToList();
            return Children.Any(c => c.IsChecked)
                ? (enabled.Count is 0 || enabled.All(c => c.IsChecked) ? true : null)
                : false;
        }
        // Null (indeterminate) is treated as false, so clicking an indeterminate box clears the
        // whole group.
        set => IsChecked = value == true;
    }

    /// <summary>
    /// Flips this row and every child it holds in one pass, without raising the owner's
    /// <see cref="CacheItemViewModel.OnSubItemChanged"/> per row; the caller notifies the owner
    /// once the whole subtree has moved.
    /// </summary>
    internal void SetQuietly(bool value)
    {
        // Grouping rows hold no flag of their own; recursion reaches the leaves, and the group's
        // state is derived from them.
        if (HasChildren) foreach (var child in Children) child.SetQuietly(value);
        else _isChecked = value;
        // Every row in the subtree raises its own notices because each checkbox is bound to its
        // own row.
        RaiseCheck();
    }

    /// <summary>Reports this row's check state.</summary>
    internal void RaiseCheck()
    {
        // IsSelected and CheckState are computed from the check flag, so they are raised together
        // with it.
        OnPropertyChanged(nameof(IsChecked));
        OnPropertyChanged(nameof(CheckState));
        OnPropertyChanged(nameof(IsSelected));
    }

    /// <summary>Re-reads every row's availability and check state.</summary>
    internal void RaiseDerived()
    {
        // CanSelect depends on the owning card and each row's size, so every row in the subtree
        // has to report again.
        foreach (var child in Children) child.RaiseDerived();
        OnPropertyChanged(nameof(CanSelect));
        RaiseCheck();
    }
}
