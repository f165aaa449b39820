/*
 * Shows what takes space on the system drive as a ring of arcs with a matching list of rows. The
 * constructor reads the volume and draws a grey placeholder ring. MeasureAsync runs the
 * measurement and the label lookup on a worker thread, then stores the result. Rebuild redraws
 * rows, arcs and breadcrumbs from the current state: either the top-level slices or the children
 * of the last opened folder in `_opened`. Each rebuild clears the highlight and raises change
 * notifications for every derived text property, because those properties are computed on read
 * rather than stored.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CacheChecker.Core.Models;
using CacheChecker.Core.Services;
namespace CacheChecker.ViewModels;
 
/// <summary>
/// Find out what is using the space on the system disk.
///
/// Nothing here deletes or changes anything. Clicking an arc or a row makes the
/// other highlight, so each part is named once.
/// </summary>
public sealed class StorageViewModel : ObservableObject
{
    /// <summary>
    /// Ring geometry in device-independent pixels: radius 86 around the point (104,104). GapPx is
    /// trimmed from the end of each arc, and MinArcPx is the shortest length along the circle that
    /// a nonzero part is given.
    /// </summary>
    private const double Radius = 86;
    private const double Centre = 104;
    private const double GapPx = 2.5;
    private const double MinArcPx = 4;

    /// <summary>
    /// Appended to the status text once a measurement has finished, or been cancelled after an
    /// earlier one.
    /// </summary>
    private readonly string _elevationText;
    private VolumeInfo? _volume;
    private StorageResult? _result;
    private StorageLabels? _labels;
    /// <summary>
    /// Set only while a measurement runs, and cleared in its finally block; CancelCommand cancels
    /// through it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _measuring;
    /// <summary>
    /// Last byte count passed on by the progress callback; FooterText shows it while no result
    /// exists yet.
    /// </summary>
    private long _soFar;
    private string _statusText = "Not measured yet";
    private StorageRowViewModel? _active;
    /// <summary>
    /// Stack of opened folders, with the last one current; empty means the top-level view. GoTo(n)
    /// keeps the first n entries, so a crumb's level is exactly the count to keep.
    /// </summary>
    private readonly List<StorageFolder> _opened = new();

    public ObservableCollection<StorageArcViewModel> Arcs { get; } = new();
    public ObservableCollection<StorageRowViewModel> Rows { get; } = new();
    public ObservableCollection<StorageCrumb> Crumbs { get; } = new();

    public StorageViewModel(string elevationText)
    {
        _elevationText = elevationText;
        // These CanExecute checks read `_measuring` and `_opened`, so they are requeried through
        // CommandManager.InvalidateRequerySuggested after each change to those fields.
        MeasureCommand = new AsyncCommand(MeasureAsync, () => !_measuring);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => _measuring);
        // With three folders opened, Back calls GoTo(2) and drops only the last one; Home calls
        // GoTo(0) and clears them all.
        BackCommand = new RelayCommand(() => GoTo(_opened.Count - 1), () => _opened.Count > 0);
        HomeCommand = new RelayCommand(() => GoTo(0), () => _opened.Count > 0);

        // Falls back to "C:\\" when GetPathRoot returns null. On failure `_volume` stays null, so
        // the size texts show "—" and no ring is drawn until a measurement supplies the volume.
        try { _volume = StorageService.ReadVolume(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\"); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException) { _volume = null; }

        // With nothing measured yet, this draws the single grey placeholder arc for the used
        // space.
        Rebuild();
    }

    public ICommand MeasureCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand HomeCommand { get; }

    public bool IsMeasuring => _measuring;

    /// <summary>
    /// Whether the disk has been measured.
    /// </summary>
    public bool IsMeasured => _result is not null;
    public bool ShowMeasureButton => !IsMeasured && !_measuring;
    public bool IsOpened => _opened.Count > 0;
    public bool IsEmpty => Rows.Count == 0;

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string Note => IsMeasured
        ? "Sizes are the space folders take on this disk, so they can differ a little from Explorer."
        : "Adds up the sizes of the folders on this disk. This can take a few minutes. Nothing is opened, changed or sent.";

    public string FreeText => _volume is not null ? StorageFormat.Size(_volume.Free) : "—";

    /// <summary>
    /// What is left when the other parts are all taken away: other accounts, and
    /// anything this page could not read or did not measure.
    /// </summary>
    public string OtherText => _result is not null
        ? StorageFormat.Size(Slices.Last().Size)
        : "—";

    public bool HasCentreName => _active is not null || IsOpened;
    public string CentreName => _active?.Name
        ?? (IsOpened ? _opened[^1].Name : "");

    /// <summary>
    /// Picks, in order: the highlighted row, then the opened folder, then the volume's used space,
    /// otherwise a dash.
    /// </summary>
    public string CentreBig => _active is not null
        ? _active.SizeText
        : IsOpened ? StorageFormat.Size(_opened[^1].Size)
        : _volume is not null ? StorageFormat.Size(_volume.Used) : "—";

    /// <summary>
    /// Shares are always taken against the whole volume total, even inside an opened folder; the
    /// total is passed as 0 when the volume is unknown.
    /// </summary>
    public string CentreCaption => _active is not null
        ? StorageFormat.Share(_active.Size, _volume?.Total ?? 0)
        : IsOpened ? StorageFormat.Share(_opened[^1].Size, _volume?.Total ?? 0)
        : _volume is not null ? "used of " + StorageFormat.Size(_volume.Total) : "";

    /// <summary>
    /// Rows.Count counts every row, including loose files and fixed parts such as Windows, not just
    /// folders.
    /// </summary>
    public string RingLabel => IsOpened
        ? $"{_opened[^1].Name}, {StorageFormat.Size(_opened[^1].Size)}, {Rows.Count} folders"
        : _volume is not null
            ? $"{StorageFormat.Size(_volume.Used)} used of {StorageFormat.Size(_volume.Total)}, {Rows.Count} folders"
            : "Disk size unknown";

    public string PanelTitle => IsOpened ? _opened[^1].Name : "Folders using space";
    public string PanelSub => IsOpened
        ? "Biggest first · click a folder to see what is inside"
        : "On this disk, biggest first · click a folder to see what is inside";

    public string FooterText
    {
        get
        {
            if (IsOpened)
                return $"{_opened[^1].Name} · {StorageFormat.Size(_opened[^1].Size)} in {Rows.Count} items";
            if (_volume is null) return "";
            // While a re-measure runs after an earlier one, `_result` is still the old result, so
            // the footer shows the earlier measured total rather than `_soFar`.
            return _result is not null || _measuring
                ? StorageFormat.Size(_result is null ? _soFar : Measured) + " measured of " + StorageFormat.Size(_volume.Used) + " used"
                : "Nothing measured yet · " + StorageFormat.Size(_volume.Used) + " used";
        }
    }

    /// <summary>
    /// Computed afresh on each read and empty before any measurement. OtherText, Measured and
    /// Rebuild each call it separately.
    /// </summary>
    private List<StorageSlice> Slices => _result is not null ? StorageBreakdown.Build(_result) : new();
    /// <summary>
    /// Sums every slice except Other, which is what FooterText reports as measured.
    /// </summary>
    private long Measured => Slices.Where(s => s.Kind != SliceKind.Other).Sum(s => s.Size);

    // One colour for one part, whichever list the part is in.
    private static readonly (string Hex, byte Alpha, string Dark)[] Rank =
    {
        ("#7B68E8", 56, "#3B2F8F"), ("#16935A", 51, "#11603A"), ("#C95F0E", 51, "#7A3A0C"),
        ("#A87F00", 56, "#5E4700"), ("#2F6BEF", 51, "#163D9E"), ("#E0336A", 46, "#801A40"),
        ("#0E8C99", 51, "#0B4F57"), ("#A24BC4", 51, "#5A1F73"),
    };

    /// <summary>
    /// Created once and frozen, so the same instances are shared by every arc and row.
    /// </summary>
    private static readonly Brush EverythingElseBrush = Frozen("#7C7C82");
    private static readonly Brush WindowsBrush = Frozen("#5E5E64");
    private static readonly Brush PageFileBrush = Frozen("#6B7A99");
    private static readonly Brush PendingBrush = Frozen("#85858B");
    private static readonly Brush OtherBrush = Hatch();

    // ---- highlight ---------------------------------------------------------

    public void SetActive(StorageRowViewModel? row)
    {
        // Ignores a row that is not in the current Rows, such as one left from before a Rebuild.
        // Null clears the highlight. The first flag is true only for this row's arc; the second is
        // true for every other arc while a row is active.
        if (row is not null && !Rows.Contains(row)) return;
        _active = row;
        foreach (var arc in Arcs)
            arc.SetHighlight(row is not null && ReferenceEquals(arc.Row, row), row is not null && !ReferenceEquals(arc.Row, row));

        // Only the centre texts depend on the highlight, so only they are announced here.
        OnPropertyChanged(nameof(HasCentreName));
        OnPropertyChanged(nameof(CentreName));
        OnPropertyChanged(nameof(CentreBig));
        OnPropertyChanged(nameof(CentreCaption));
    }

    // ---- measuring ---------------------------------------------------------

    public async Task MeasureAsync()
    {
        if (_measuring) return;

        // A fresh token source for each run. Clearing `_opened` returns to the top-level view,
        // which shows either the earlier result or the placeholder while measuring.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _measuring = true;
        _soFar = 0;
        _opened.Clear();
        StatusText = "Measuring…";
        Rebuild();

        // Progress<T> posts to the context it was created on, so this callback runs on the UI
        // thread. The `_measuring` check stops a report queued before the run finished from
        // overwriting the final status.
        IProgress<long> report = new Progress<long>(b =>
        {
            _soFar = b;
            if (_measuring) StatusText = "Measuring… " + StorageFormat.Size(b) + " so far";
            OnPropertyChanged(nameof(FooterText));
        });
        // Shared by the worker's progress callbacks and accessed through Interlocked.
        long last = 0;

        try
        {
            // Measure and BuildLabels both run inside one Task.Run. The token is passed to
            // Task.Run too, so a cancel before the work starts also ends in
            // OperationCanceledException.
            var (result, labels) = await Task.Run(() => (StorageService.Measure(StoragePlan.ForSystemDrive(),
                bytes =>
                {
                    // Only pass progress on every half a gigabyte.
                    if (bytes - Interlocked.Read(ref last) < 500_000_000) return;
                    // With last at 0, a report at 400 MB is skipped; one at 600 MB goes through
                    // and sets last to 600 MB, so the next report needs at least 1.1 GB.
                    Interlocked.Exchange(ref last, bytes);
                    report.Report(bytes);
                }, ct), BuildLabels()), ct);
            // Fields change only on success; a cancelled or failed run keeps any earlier result,
            // labels and volume.
            _result = result;
            _labels = labels;
            _volume = result.Volume;
            StatusText = "Measured just now · " + _elevationText;
        }
        catch (OperationCanceledException)
        {
            StatusText = _result is not null ? "Measured earlier · " + _elevationText : "Not measured yet";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; other exception types are not.
            StatusText = "Couldn't measure the disk";
        }
        finally
        {
            // The flag is cleared before Rebuild so that IsMeasuring and ShowMeasureButton read
            // the finished state.
            _measuring = false;
            _cts = null;
            Rebuild();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Given to every row as its open callback. Rows without a folder, or whose folder cannot be
    /// opened, do nothing.
    /// </summary>
    private void Open(StorageRowViewModel row)
    {
        var folder = row.Folder;
        if (folder is null || !folder.CanOpen) return;
        _opened.Add(folder);
        Rebuild();
    }

    public void GoTo(int level)
    {
        // Level 0 is the top view. A level equal to the count keeps every folder but still
        // rebuilds, which clears the highlight.
        if (level < 0 || level > _opened.Count) return;
        _opened.RemoveRange(level, _opened.Count - level);
        Rebuild();
    }

    // ---- rebuilding the page -----------------------------------------------

    private void Rebuild()
    {
        // Rows and arcs are replaced wholesale, so the old highlight could not point at a live
        // row.
        _active = null;
        Rows.Clear();
        Arcs.Clear();
        Crumbs.Clear();

        // Zero when the volume is unknown. AddArcs then draws nothing for the top view.
        var total = _volume?.Total ?? 0;

        if (IsOpened)
        {
            var current = _opened[^1];
            // The "Storage" crumb has level 0 and opened folder i has level i + 1, so clicking a
            // crumb keeps everything up to and including that folder.
            Crumbs.Add(new StorageCrumb("Storage", 0, false, false));
            for (var i = 0; i < _opened.Count; i++)
                Crumbs.Add(new StorageCrumb(_opened[i].Name, i + 1, true, i == _opened.Count - 1));

            var folders = 0;
            // Unreadable children are listed even at size 0, so they appear with "—".
            foreach (var child in current.Children.Where(c => c.Size > 0 || !c.Readable))
            {
                Brush color, tint, ink;
                // Loose files take the grey look and use no rank, so the colour order counts
                // folders only.
                if (child.Kind == StorageKind.LooseFiles)
                    (color, tint, ink) = EverythingElseStyle;
                else
                    (color, tint, ink) = RankLook(folders++);
                var sub = child.Kind == StorageKind.LooseFiles ? "Files directly in this folder"
                    : !child.Readable ? "Windows doesn't let this account read it"
                    : Describe(child, total);
                Rows.Add(Row(child.Name, sub, child.Size, child, color, tint, ink));
            }
            // Inside a folder, the arcs divide that folder's size rather than the disk's.
            AddArcs(Rows.Select(r => (r, r.Color, r.Size)).ToList(), current.Size);
        }
        else if (_result is not null)
        {
            // Only the default case, the folder slices, advances the rank counter.
            var folders = 0;
            foreach (var slice in Slices)
            {
                Brush color, tint, ink;
                string sub;
                switch (slice.Kind)
                {
                    case SliceKind.Windows: (color, tint, ink, sub) = With(WindowsStyle, "System files and hibernation"); break;
                    case SliceKind.PageFile: (color, tint, ink, sub) = With(PageFileStyle, "Memory moved to disk"); break;
                    case SliceKind.Other: (color, tint, ink, sub) = With(OtherStyle, "Other accounts, folders that can't be read, and folders not measured"); break;
                    case SliceKind.EverythingElse:
                        (color, tint, ink, sub) = With(EverythingElseStyle, $"{slice.Folder!.Children.Count} smaller folders");
                        break;
                    default:
                        (color, tint, ink, sub) = With(RankLook(folders++),
                            slice.Folder is { Readable: false } ? "Windows doesn't let this account read it"
                            : slice.Folder is { IsCloud: true } ? "Only files downloaded to this PC" : Describe(slice.Folder!, total));
                        break;
                }
                Rows.Add(Row(slice.Name, sub, slice.Size, slice.Folder, color, tint, ink));
            }
            // At the top level, arcs are sized against the whole disk, so free space is left as
            // the undrawn rest of the circle.
            AddArcs(Rows.Select(r => (r, r.Color, r.Size)).ToList(), total);
        }
        else if (_volume is not null)
        {
            // Nothing has been measured yet, so the used space is drawn as one grey part.
            AddArcs(new[] { (Row: (StorageRowViewModel?)null, PendingBrush, _volume.Used) }, total);
        }

        // Every derived property is recomputed on read, so all of them are announced after each
        // rebuild.
        foreach (var p in new[] { nameof(IsMeasuring), nameof(IsMeasured), nameof(ShowMeasureButton), nameof(IsOpened), nameof(IsEmpty), nameof(Note), nameof(FreeText), nameof(OtherText),
            nameof(HasCentreName), nameof(CentreName), nameof(CentreBig), nameof(CentreCaption), nameof(RingLabel), nameof(PanelTitle), nameof(PanelSub), nameof(FooterText) })
            OnPropertyChanged(p);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// A cache name found for the path wins over a note. Before labels exist, only the share is
    /// shown.
    /// </summary>
    private string Describe(StorageFolder folder, long total)
    {
        var share = StorageFormat.Share(folder.Size, total);
        if (_labels?.CacheFor(folder.Path) is { } cache)
            return share + " · Cache: " + cache;
        if (_labels?.NoteFor(folder.Path) is { } note)
            return share + " · " + note;
        return share;
    }

    /// <summary>
    /// Names the folders that the Cache Map catalogue knows about, by the paths its
    /// entries resolve to.
    /// </summary>
    private static StorageLabels BuildLabels()
    {
        // Runs on the worker thread next to Measure. Manual entries are skipped, and an entry
        // resolving to several paths contributes one pair per path, each carrying the entry's
        // name.
        var service = new CacheService();
        var owners = CatalogLoader.LoadBuiltIn().Entries
            .Where(e => e.Strategy != CleanStrategy.Manual)
            .SelectMany(e => service.Resolve(e).Select(p => (Path: p, e.Name)))
            .ToList();
        return new StorageLabels(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), owners);
    }

    /// <summary>
    /// Unreadable folders show "—" in place of a size.
    /// </summary>
    private StorageRowViewModel Row(string name, string sub, long size, StorageFolder? folder, Brush color, Brush tint, Brush ink)
        => new(name, sub, size, folder is { Readable: false } ? "—" : StorageFormat.Size(size),
            color, tint, ink, folder, Open);

    private static (Brush, Brush, Brush, string) With((Brush Color, Brush Tint, Brush Ink) look, string sub)
        => (look.Color, look.Tint, look.Ink, sub);

    private static (Brush Color, Brush Tint, Brush Ink) WindowsStyle => (WindowsBrush, Tinted("#5E5E64", 46), Frozen("#2C2C30"));
    private static (Brush Color, Brush Tint, Brush Ink) PageFileStyle => (PageFileBrush, Tinted("#6B7A99", 56), Frozen("#2F3A52"));
    private static (Brush Color, Brush Tint, Brush Ink) OtherStyle => (OtherBrush, Tinted("#5E5E64", 46), Frozen("#2C2C30"));
    private static (Brush Color, Brush Tint, Brush Ink) EverythingElseStyle => (EverythingElseBrush, Tinted("#7C7C82", 56), Frozen("#3A3A3F"));

    /// <summary>
    /// Rank 9 uses entry 9 % 8 = 1. New frozen brushes are made on each call.
    /// </summary>
    private static (Brush Color, Brush Tint, Brush Ink) RankLook(int rank)
    {
        var (hex, alpha, dark) = Rank[rank % Rank.Length];
        return (Frozen(hex), Tinted(hex, alpha), Frozen(dark));
    }

    // ---- the ring itself ---------------------------------------------------

    /// <summary>
    /// Cuts the whole circle into one arc per part, in order around the clock, with
    /// a small gap between arcs. The first part starts at the top.
    /// </summary>
    private void AddArcs(IReadOnlyList<(StorageRowViewModel? Row, Brush Brush, long Size)> parts, long whole)
    {
        // Nothing is drawn for a zero whole, such as an unknown volume or an opened folder whose
        // size is 0.
        if (whole <= 0) return;

        // Positions are lengths along the circle, about 540.35 px in all. Dividing by Radius turns
        // them into angles in radians.
        var circumference = 2 * Math.PI * Radius;
        double start = 0;
        foreach (var (row, brush, size) in parts)
        {
            if (size <= 0) continue;
            // With a whole of 100 GB, a 25 GB part gives w ≈ 135.09 and width ≈ 132.59, and the
            // next arc starts 2.5 px later. A 0.1 GB part gives 0.54, which is raised to 4, so it
            // draws 1.5 px.
            var w = Math.Max(MinArcPx, circumference * size / whole);
            var width = Math.Max(.5, w - GapPx);
            // The minimum lengths can push the total past the full circle, so the last arc is cut
            // short at the top.
            if (start + width > circumference) width = Math.Max(0, circumference - start);
            if (width > 0)
                Arcs.Add(new StorageArcViewModel(Arc(start / Radius, (start + width) / Radius), brush, row));
            start += w;
            // Once the circle is full, any remaining parts get no arc.
            if (start >= circumference) break;
        }
    }

    private static Geometry Arc(double from, double to)
    {
        // Angles run clockwise from the top: At(0) is (104,18), and At(π/2) is (190,104).
        Point At(double a) => new(Centre + Radius * Math.Sin(a), Centre - Radius * Math.Cos(a));

        // One arc covering the whole circle draws nothing: the two ends are the same
        // point. Draw it as a full circle instead.
        if (to - from >= 2 * Math.PI - .001)
            return new EllipseGeometry(new Point(Centre, Centre), Radius, Radius);

        // An arc longer than half the circle has to be marked as the large arc.
        var figure = new PathFigure { StartPoint = At(from), IsClosed = false };
        figure.Segments.Add(new ArcSegment(At(to), new Size(Radius, Radius), 0,
            isLargeArc: to - from > Math.PI, SweepDirection.Clockwise, isStroked: true));

        var geometry = new PathGeometry(new[] { figure });
        // Freezing makes the geometry read-only, so WPF does not have to track changes to it.
        geometry.Freeze();
        return geometry;
    }

    private static Brush Frozen(string hex)
    {
        // ConvertFromString returns an object, which is cast to a Color here.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    private static Brush Tinted(string hex, byte alpha)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        // Keeps the colour's RGB and replaces its alpha; an alpha of 56 is about 22% opaque.
        var b = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Dark and light grey diagonal stripes for the part that is left over.
    /// </summary>
    private static Brush Hatch()
    {
        // Absolute mapping with Repeat repeats the gradient every 4.5√2 ≈ 6.36 px along the
        // diagonal. The paired stops at .4 make a hard edge: the first 40% of each repeat is dark
        // and the rest is light.
        var tile = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(4.5, 4.5),
            SpreadMethod = GradientSpreadMethod.Repeat,
            GradientStops = new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString("#5E5E64"), 0),
                new GradientStop((Color)ColorConverter.ConvertFromString("#5E5E64"), .4),
                new GradientStop((Color)ColorConverter.ConvertFromString("#C9C9CF"), .4),
                new GradientStop((Color)ColorConverter.ConvertFromString("#C9C9CF"), 1),
            },
        };
        tile.Freeze();
        return tile;
    }

}
