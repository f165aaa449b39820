using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace CacheChecker.ViewModels;

/// <summary>
/// A category's display identity — beside the records so the check-only band
/// shares the one place that keeps the eight groups and their order.
/// </summary>
public sealed class GroupInfo
{
    // The eight groups, in the design's order. Unknown groups fall back to
    // an order-indexed colour, so a new category needs no change here.
    private static readonly Dictionary<string, (string Dot, string Tint, string Ink)> Palette = new()
    {
        ["Windows"] = ("#8B7BEA", "#73AFA0FF", "#3B2F8F"),
        ["Windows (system)"] = ("#8E8E93", "#4D8E8E93", "#3A3A3F"),
        ["Browsers"] = ("#34C77B", "#4D34C77B", "#11603A"),
        ["Apps"] = ("#FF9F45", "#52FF9F45", "#7A3A0C"),
        ["Cloud drives"] = ("#0E8C99", "#400E8C99", "#0B4F57"),
        ["GPU & game shader caches"] = ("#E0B000", "#4DFFCC00", "#5E4700"),
        ["Developer tools"] = ("#3B82FF", "#473B82FF", "#163D9E"),
        ["Developer tools – large re-downloads"] = ("#FF5C8A", "#42FF5C8A", "#801A40"),
    };

    public GroupInfo(string name, int order)
    {
        Name = name;
        Order = order;
        (string dot, string tint, string ink) =
            Palette.TryGetValue(name, out var p) ? p : Palette.Values.ElementAt(order % Palette.Count);
        Dot = Brush(dot);
        Tint = Brush(tint);
        Ink = Brush(ink);
        // Shorter labels for the check-only band; every other group keeps
        // its full name.
        Short = name switch
        {
            "Windows (system)" => "System",
            "GPU & game shader caches" => "Shader caches",
            "Developer tools" => "Developer",
            "Developer tools – large re-downloads" => "Large downloads",
            _ => name,
        };
        // Restart-rebuilt caches are the slow ones — recognised here by their
        // group in both views rather than through a second list.
        IsSlow = name.StartsWith("GPU", StringComparison.Ordinal)
            || name.Contains("large", StringComparison.OrdinalIgnoreCase);
    }

    public string Name { get; }
    public string Short { get; }
    public int Order { get; }
    public bool IsSlow { get; }

    // Frozen: one solid brush needs no change tracking or UI-thread access.
    public System.Windows.Media.Brush Dot { get; }
    public System.Windows.Media.Brush Tint { get; }
    public System.Windows.Media.Brush Ink { get; }

    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        b.Freeze();
        return b;
    }
}

/// <summary>
/// One category's cards and visibility count, with a filtering view over the
/// same item objects (no copies).
/// </summary>
public sealed class GroupViewModel : ObservableObject
{
    public GroupViewModel(GroupInfo info, IEnumerable<CacheItemViewModel> items)
    {
        Info = info;
        // The view filters this list, which holds the same item objects.
        Items = [.. items];
        // Live filtering re-runs the filter only when an item raises IsVisible. An item whose
        // visibility changes without raising it stays where it was.
        var view = new ListCollectionView(Items) { Filter = o => ((CacheItemViewModel)o).IsVisible, IsLiveFiltering = true };
        view.LiveFilteringProperties.Add(nameof(CacheItemViewModel.IsVisible));
        ItemsView = view;
    }

    public GroupInfo Info { get; }
    public List<CacheItemViewModel> Items { get; }
    public ListCollectionView ItemsView { get; }
    public string Name => Info.Name;
    public string Short => Info.Short;
    public System.Windows.Media.Brush Dot => Info.Dot;

    /// <summary>
    /// Counts are computed on read and raise nothing by themselves. Refresh must be called after
    /// items change.
    /// </summary>
    public int VisibleCount => Items.Count(i => i.IsVisible);
    public bool HasVisible => VisibleCount > 0;

    /// <summary>
    /// Admin-only folders count toward the footprint even though they cannot be ticked without
    /// elevation. Manual tools never count.
    /// </summary>
    public long Bytes => Items.Where(i => i is { IsManual: false, State: ItemState.Ready or ItemState.NeedsAdmin })
                              .Sum(i => i.Bytes);
    public bool HasBytes => Bytes > 0;

    /// <summary>
    /// Manual tools stay out of the footprint total, but their measured size
    /// still needs somewhere to surface, so it goes beside rather than inside
    /// the total.
    /// </summary>
    private long MeasuredBytes => Items.Where(i => i.IsManual && i.State == ItemState.Ready).Sum(i => i.Bytes);

    /// <summary>
    /// Used only when the footprint is empty. A group of manual tools measuring 2 GB shows "2 GB
    /// measured" rather than zero.
    /// </summary>
    public string SizeText => Bytes <= 0 && MeasuredBytes != 0
        ? Format.Bytes(MeasuredBytes) + " measured"
        : Format.Bytes(Bytes);

    public void Refresh()
    {
        OnPropertyChanged(nameof(VisibleCount));
        OnPropertyChanged(nameof(HasVisible));
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(HasBytes));
    }
}
