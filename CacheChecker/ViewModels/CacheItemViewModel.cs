using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using CacheChecker.Core.Models;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace CacheChecker.ViewModels;

/// <summary>
/// One removable cache. Owns its own scan result, selection state and UI
/// state — scanning one item updates exactly one object, nothing else, so
/// progress never rebuilds the list.
/// </summary>
public sealed class CacheItemViewModel : ObservableObject
{
    /// <summary>
    /// The owner's IsBusy and ShowNotFound feed CanSelect and IsVisible, so those two can change
    /// without this item changing.
    /// </summary>
    private readonly MainViewModel _owner;
    private bool _isChecked;
    private ItemState _state;
    private long _bytes;
    private long _files;
    private bool _partial;
    private string? _runningApps;
    private IReadOnlyList<string> _paths = [];
    private bool _isExpanded;
    private bool _scannedOnce;

    // Resolved brushes. Creating them on every rebind allocates and re-parses a
    // hex string each time, and the UI rebinds constantly.
    private static readonly Brush AmberBg = Frozen("#38FFCC00");
    private static readonly Brush AmberFg = Frozen("#6E4A00");
    private static readonly Brush LockBg = Frozen("#29767680");
    private static readonly Brush LockFg = Frozen("#3A3A3F");
    private static readonly Brush PinkBg = Frozen("#1FFF2D55");
    private static readonly Brush PinkFg = Frozen("#8A1838");
    private static readonly Brush GreyBg = Frozen("#1F767680");
    private static readonly Brush GreyFg = Frozen("#3C3C43");

    /// <summary>The matched apps — one line each, name and size.</summary>
    public ObservableCollection<SubItemViewModel> SubItems { get; } = [];

    public CacheItemViewModel(MainViewModel owner, CacheEntry entry, GroupInfo group, int order)
    {
        _owner = owner;
        Entry = entry;
        GroupInfo = group;
        Order = order;
        // Starts from the entry's default tick. Apply later replaces it with whatever the ticked
        // leaves say.
        _isChecked = entry.DefaultChecked;

        // OpenFolder reads _paths[0], so the command stays disabled until at least one folder was
        // measured.
        OpenFolderCommand = new RelayCommand(OpenFolder, () => _paths.Count > 0);
        CopyCommand = new RelayCommand(() => Clipboard.SetText(CommandText), () => IsManual);
        ToggleExpandCommand = new RelayCommand(() => IsExpanded = !IsExpanded, () => IsCollapsible);
    }

    // ---- Static identity ----
    public CacheEntry Entry { get; }
    public GroupInfo GroupInfo { get; }
    public int Order { get; }

    public string Name => Entry.Name;
    public string? Warning => Entry.Warning;
    public bool HasWarning => !string.IsNullOrEmpty(Entry.Warning);
    public string SubText => Entry.Description;
    /// <summary>
    /// Needs a non-empty Name. For example, "chrome" gives "C".
    /// </summary>
    public string Mono => Name[..1].ToUpperInvariant();

    public Brush Tint => GroupInfo.Tint;
    public Brush Ink => GroupInfo.Ink;

    public ICommand OpenFolderCommand { get; }
    public ICommand CopyCommand { get; }

    /// <summary>Tools are left out only because each wants its own clean
    /// command.</summary>
    public bool IsManual => Entry.Strategy == CleanStrategy.Manual;

    public bool ShowFolderButton => !IsManual;
    public bool ShowCheck => !IsManual;
    public string CopyTip => "Copy command: " + CommandText;

    /// <summary>
    /// The command with the measured path filled in, so the user can paste
    /// and run it rather than clean it themselves.
    /// </summary>
    public string CommandText =>
        (Entry.ManualCommand ?? "").Replace("{path}", _paths.Count > 0 ? _paths[0] : "");

    // ---- Sub-items ----

    public bool HasSubItems => SubItems.Count > 0;

    /// <summary>
    /// Flattens exactly one level: a line with children contributes its children, and a line
    /// without contributes itself.
    /// </summary>
    private IEnumerable<SubItemViewModel> Leaves => SubItems.SelectMany(s => s.HasChildren ? s.Children : [s]);

    /// <summary>
    /// Only per-folder itemizing gets the disclosure. A tool folder's children
    /// are reclaimed as a whole, so its rows are descriptions — offering
    /// per-row checkboxes there would quietly promise an individual clean that
    /// does not exist.
    /// </summary>
    public bool IsCollapsible => Entry.Itemize == ItemizeKind.Split && HasSubItems;

    /// <summary>
    /// Non-collapsible breakdowns always show. Per-folder ones show only while expanded.
    /// </summary>
    public bool ShowSubItems => HasSubItems && (Entry.Itemize != ItemizeKind.Split || _isExpanded);

    public ICommand ToggleExpandCommand { get; }

    public string ExpandText => _isExpanded ? "Hide apps" : $"Show {SubItems.Count} apps";
    public System.Windows.Media.Geometry ExpandIcon =>
        (System.Windows.Media.Geometry)Application.Current.FindResource(_isExpanded ? "IconChevronUp" : "IconChevronDown");

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (!SetField(ref _isExpanded, value)) return;
            OnPropertyChanged(nameof(ShowSubItems));
            OnPropertyChanged(nameof(ExpandText));
            OnPropertyChanged(nameof(ExpandIcon));
        }
    }

    public string? ToolTipText => Entry.Description
        + (HasWarning ? "\n\n⚠ " + Entry.Warning : "")
        + (IsManual ? "\n\nFeatherClean only measures this. To clean it, run: " + CommandText : "")
        + "\n\nFolders:\n" + string.Join("\n", _paths.Count > 0 ? _paths : Entry.Paths);

    /// <summary>The exact folders to delete — only ever ones we measured.</summary>
    public IReadOnlyList<string> Paths
    {
        get => _paths;
        private set
        {
            _paths = value;
            OnPropertyChanged(nameof(ToolTipText));
            OnPropertyChanged(nameof(CopyTip));
        }
    }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Propagate down a level: checking a whole browser ticks every one
            // of its profiles. Their measured sizes are already in the total,
            // so this changes nothing in the arithmetic — it just makes the
            // disclosure show what a check will actually remove.
            foreach (var child in SubItems) child.SetQuietly(value);
            // Children are set before the item's own field, so the raised CheckState and
            // SelectedBytes already see them. The raise runs even when the field was unchanged,
            // because the children may have changed.
            if (SetField(ref _isChecked, value)) OnPropertyChanged(nameof(IsSelected));
            RaiseSelection();
        }
    }

    /// <summary>
    /// Tri-state, AND-ed with whether this group is checked at all. Leaving a
    /// single profile unticked makes it indeterminate rather than checked —
    /// otherwise Clean would remove a profile the tick box still read as on.
    /// </summary>
    public bool? CheckState
    {
        get
        {
            if (!IsSelected) return false;
            var leaves = Leaves.Where(s => s.CanSelect).ToList();
            // No selectable leaves counts as fully checked. With 3 selectable leaves and 2 ticked,
            // the result is null.
            return leaves.Count == 0 || leaves.All(s => s.IsChecked) ? true : null;
        }
        // Both null and false untick the whole item.
        set => IsChecked = value == true;
    }

    /// <summary>
    /// Bytes that Clean would remove — the leaves actually ticked, so the toolbar
    /// total matches the row disclosure rather than adding every visited profile.
    /// </summary>
    public long SelectedBytes => HasSubItems
        ? Leaves.Where(s => s.IsSelected).Sum(s => s.Bytes)
        : _bytes;

    /// <summary>
    /// What Clean actually removes — for a collapsible item this is the ticked
    /// children's folders, for everything else the item's own folders.
    /// </summary>
    public IReadOnlyList<string> CleanPaths => HasSubItems
        ? Leaves.Where(s => s.IsSelected).SelectMany(s => s.Paths).ToList()
        : _paths;

    /// <summary>
    /// Called by a child when it is ticked or un-ticked. Each item's state is
    /// one bit used everywhere (IsSelected, SelectedBytes, the chip), so the
    /// disclosure's checkboxes bind to the children directly and this only has
    /// to keep that one bit honest.
    /// </summary>
    internal void OnSubItemChanged()
    {
        // Writes the field directly rather than through IsChecked, because that setter would push
        // the value back down and re-tick every child. The item stays ticked while any leaf is.
        if (SetField(ref _isChecked, Leaves.Any(s => s.IsChecked), nameof(IsChecked))) OnPropertyChanged(nameof(IsSelected));
        foreach (var child in SubItems) child.RaiseCheck();
        RaiseSelection();
    }

    private void RaiseSelection()
    {
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(CheckState));
        OnPropertyChanged(nameof(SelectedBytes));
    }

    /// <summary>
    /// Derived, never stored — so it can never disagree with state, and no
    /// code path has to remember to keep it in sync.
    /// </summary>
    public bool IsSelected
    {
        // A ticked item whose leaves are all unticked is not selected.
        get => _isChecked && CanSelect
            && (!HasSubItems || Leaves.Any(s => s.IsSelected));
        set => IsChecked = value;
    }
    public bool IsDimmed => _state is (ItemState.Empty or ItemState.NotFound or ItemState.NeedsAdmin or ItemState.Unavailable or ItemState.Failed);
    /// <summary>
    /// Manual tools are never selectable, and nothing is selectable while the owner is busy.
    /// </summary>
    public bool CanSelect => _state == ItemState.Ready && !_owner.IsBusy && !IsManual;

    public ItemState State
    {
        get => _state;
        set
        {
            if (!SetField(ref _state, value)) return;
            RaiseDerived();
        }
    }

    public long Bytes
    {
        get => _bytes;
        private set { if (SetField(ref _bytes, value)) OnPropertyChanged(nameof(SizeText)); }
    }
    public long Files { get => _files; private set => SetField(ref _files, value); }
    public string? RunningApps { get => _runningApps; private set => SetField(ref _runningApps, value); }

    /// <summary>
    /// Absent, undetected rows already have their answer and nowhere to go, so
    /// they do not stay cluttering a check-only view. Done here rather than by
    /// re-filtering on every result, so the row's place never moves while a
    /// group is still measuring.
    /// </summary>
    public bool IsVisible => _owner.ShowNotFound || (_scannedOnce && _state is not (ItemState.NotFound or ItemState.Unavailable));

    /// <summary>
    /// "≥ " marks a size that skipped folders it could not read, so the real size is at least this
    /// much.
    /// </summary>
    public string SizeText => _state switch
    {
        ItemState.Pending or ItemState.Scanning => "…",
        ItemState.NotFound or ItemState.Unavailable or ItemState.Failed => "",
        ItemState.NeedsAdmin when _bytes == 0 => "—",
        _ => (_partial ? "≥ " : "") + Format.Bytes(_bytes),
    };

    // ---- What the chip reports about the ITEM ----
    // Running is an amber because it directly governs an action — the size
    // reported excludes whatever it keeps open, so cleaning now frees less
    // than shown.

    private (string? Text, Brush Bg, Brush Fg) Chip => _state switch
    {
        ItemState.Scanning => ("Scanning…", GreyBg, GreyFg),
        ItemState.Cleaning => ("Cleaning…", GreyBg, GreyFg),
        // The folder needs an elevated prompt. Selecting it does not change
        // that, so say so on the row instead of leaving it to a disabled-looking
        // checkbox.
        ItemState.NeedsAdmin => ("Needs admin", LockBg, LockFg),
        ItemState.NotFound => ("Not found", GreyBg, GreyFg),
        ItemState.Unavailable => (Entry.Command + " not installed", GreyBg, GreyFg),
        ItemState.Empty => ("Empty", GreyBg, GreyFg),
        ItemState.Failed => ("Couldn't scan", AmberBg, AmberFg),
        ItemState.Ready when IsManual => ("Manual", GreyBg, GreyFg),
        ItemState.Ready when _runningApps is not null => ("Running", AmberBg, AmberFg),
        // Restart-rebuilt caches are the slow ones, whichever way you meet
        // them: in the GPU/shader group they always are, and a synthetic-data
        // provider is the same trap wherever it turns up.
        ItemState.Ready when GroupInfo.IsSlow || (HasWarning && !Entry.DefaultChecked) => ("Slow to rebuild", PinkBg, PinkFg),
        _ => (null, GreyBg, GreyFg),
    };

    public string? ChipText => Chip.Text;
    public bool HasChip => Chip.Text is not null;
    public bool ChipIsLock => _state == ItemState.NeedsAdmin;

    /// <summary>Whether the chip reports running apps.</summary>
    public bool ChipIsRunning => Chip.Text == "Running";
    public Brush ChipBackground => Chip.Bg;
    public Brush ChipForeground => Chip.Fg;

    // ---- Updates ----

    public void Apply(bool available, IReadOnlyList<string> paths, ScanResult scan,
                      IReadOnlyList<string> running, bool elevated, IReadOnlyList<SubLine>? lines = null)
    {
        // Rebuild the breakdown, but remember what was ticked — a rescan must
        // not quietly restore a choice the user had already made.
        var ticked = Leaves.ToDictionary(s => s.Key, s => s.IsChecked, StringComparer.OrdinalIgnoreCase);
        SubItems.Clear();
        foreach (var line in lines ?? [])
            SubItems.Add(new SubItemViewModel(this, line,
                l => ticked.GetValueOrDefault(l.Paths[0], _isChecked), false));
        // After a rebuild with lines, the item's own tick follows its leaves. If none are ticked,
        // the item is unticked.
        if (SubItems.Count > 0) _isChecked = Leaves.Any(s => s.IsChecked);
        // Clearing and refilling SubItems changes these, and nothing else raises them.
        OnPropertyChanged(nameof(HasSubItems)); OnPropertyChanged(nameof(IsCollapsible));
        OnPropertyChanged(nameof(ShowSubItems)); OnPropertyChanged(nameof(ExpandText));

        Paths = paths;
        Bytes = scan.Bytes;
        Files = scan.Files;
        _partial = scan.AccessDenied;
        RunningApps = running.Count > 0 ? string.Join(", ", running) : null;
        _scannedOnce = true;

        // Order matters: a missing tool wins over missing folders, and those win over the admin
        // check. An admin-only folder reports NeedsAdmin even when it measured zero bytes.
        State = !available ? ItemState.Unavailable
            : paths.Count == 0 ? ItemState.NotFound
            // A folder we could see but not remove is worse than one we could
            // not see: it is space the user thinks was reclaimed.
            : Entry.RequiresAdmin && !elevated ? ItemState.NeedsAdmin
            : scan.Bytes > 0 ? ItemState.Ready
            : ItemState.Empty;

        // State's setter raises only when the state changes. A rescan can keep the same state with
        // new bytes, paths or running apps.
        RaiseDerived();
    }

    public void MarkFailed()
    {
        _scannedOnce = true;
        State = ItemState.Failed;
        RaiseDerived();
    }

    /// <summary>
    /// Re-raises every derived property, children first. This includes those that read the owner's
    /// state, which raises nothing here.
    /// </summary>
    public void RaiseDerived()
    {
        foreach (var s in SubItems) s.RaiseDerived();
        OnPropertyChanged(nameof(IsChecked)); RaiseSelection();
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(IsDimmed));
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(ChipText));
        OnPropertyChanged(nameof(HasChip));
        OnPropertyChanged(nameof(ChipIsLock));
        OnPropertyChanged(nameof(ChipIsRunning));
        OnPropertyChanged(nameof(ChipBackground));
        OnPropertyChanged(nameof(ChipForeground));
    }

    private void OpenFolder()
    {
        // Reached only when the command allows it, so at least one path exists.
        var path = _paths[0];
        // A file is selected inside Explorer rather than opened; a folder is
        // opened directly.
        var target = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"";
        Process.Start(new ProcessStartInfo("explorer.exe", target) { UseShellExecute = true });
    }

    /// <summary>A frozen brush shared by every row.</summary>
    private static SolidColorBrush Frozen(string hex)
    {
        // A malformed hex string throws here, inside the static initialiser. A frozen brush can be
        // shared by every row and across threads.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        b.Freeze();
        return b;
    }
}
