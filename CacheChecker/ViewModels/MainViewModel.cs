/*
 * Drives the main window of a cache cleaner. The catalog becomes one item view model per entry and
 * one group view model per group, and the commands scan, clean, change settings or switch among
 * the Caches, Memory, Startup and Storage pages. StartWork and EndWork share one cancellation
 * source and the IsBusy flag, and every command's CanExecute reads that flag, so only one run
 * happens at a time. Each item's PropertyChanged flows into OnItemChanged, which keeps the totals,
 * the ring, the group cards and the preset radios in step. ScanAllAsync and DeleteSelectedAsync
 * both go through ScanItemAsync, which does the file work on the thread pool and then applies the
 * result to the item.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

using CacheChecker.Core.Models;
using CacheChecker.Core.Services;
using CacheChecker.Views;

namespace CacheChecker.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Circumference of a circle of radius 97, about 609.5. RingDash scales the selected share
    /// against it.
    /// </summary>
    static readonly double RingCircumference = 2 * Math.PI * 97;

    /// <summary>
    /// The semaphore in ScanAllAsync uses this to cap how many ScanItemAsync calls run at once.
    /// </summary>
    private const int ParallelScans = 4;
    /// <summary>
    /// WPF dash lengths are measured in multiples of the stroke thickness, so RingDash divides by
    /// this value.
    /// </summary>
    private const double RingThickness = 16;

    private readonly CacheService _service = new();
    private readonly SettingsStore _settingsStore = new(SettingsStore.DefaultPath());
    /// <summary>
    /// StartWork sets this and EndWork clears it, and CancelCommand cancels whatever run it holds.
    /// Disposing it is left to the caller that received it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _isBusy;
    private bool _showNotFound;
    private string _statusText = "Starting…";
    /// <summary>
    /// Only one page is current at a time. ShowPage switches it, and RefreshCurrentPageAsync and
    /// RefreshTip depend on it.
    /// </summary>
    private enum Page { Caches, Memory, Startup, Storage }

    /// <summary>
    /// GroupCards builds this on first read and then reuses it.
    /// </summary>
    private System.Windows.Data.ListCollectionView? _groupCards;
    private Page _page = Page.Caches;
    /// <summary>
    /// The page view models are created on the first visit in ShowPage and kept for the rest of the
    /// session.
    /// </summary>
    private MemoryViewModel? _memory;
    private StartupViewModel? _startup;
    private StorageViewModel? _storage;

    public MainViewModel()
    {
        StartupTrace.Mark("ViewModel ctor");
        Settings = _settingsStore.Load();
        IsElevated = AdminHelper.IsElevated;
        StartupTrace.Mark("Settings + elevation");

        CatalogFile catalog = CatalogLoader.LoadBuiltIn();
        StartupTrace.Mark("Catalog loaded");
        // Each group's index in the catalog becomes its order. ToDictionary throws on a duplicate
        // group name, and infos[e.Group] throws when an entry names a group that isn't listed.
        var infos = catalog.Groups.Select((g, i) => new GroupInfo(g, i)).ToDictionary(g => g.Name);
        // The Select lambda increments this counter. The collection enumerates it once, so items
        // get 0, 1, 2 and so on in catalog order.
        int order = 0;
        Items = new ObservableCollection<CacheItemViewModel>(
            catalog.Entries.Select(e => new CacheItemViewModel(this, e, infos[e.Group], order++)));
        foreach (CacheItemViewModel item in Items)
        {
            // With this subscription, checking, sizing or rescanning any item updates the totals,
            // its group card and the preset state.
            item.PropertyChanged += OnItemChanged;
        }

        // Groups follow catalog order, and each one is handed the items whose GroupInfo is that
        // group.
        Groups = new ObservableCollection<GroupViewModel>(
            infos.Values.OrderBy(g => g.Order)
                .Select(g => new GroupViewModel(g, Items.Where(i => i.GroupInfo == g))));

        // These predicates read IsBusy. The IsBusy setter calls InvalidateRequerySuggested so that
        // WPF re-evaluates them.
        RescanCommand = new AsyncCommand(ScanAllAsync, () => !IsBusy);
        RefreshCommand = new AsyncCommand(RefreshCurrentPageAsync, () => !IsBusy);
        DeleteCommand = new AsyncCommand(DeleteSelectedAsync, () => !IsBusy && Items.Any(i => i.IsSelected));
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        SettingsCommand = new RelayCommand(OpenSettings, () => !IsBusy);
        RestartAsAdminCommand = new RelayCommand(RestartAsAdmin, () => !IsBusy && !IsElevated);
        AboutCommand = new RelayCommand(ShowAbout);
        ToggleAllCommand = new RelayCommand(ToggleAll, () => !IsBusy && Items.Any(i => i.CanSelect));
        StartupTrace.Mark("ViewModel ready");
    }

    public ICommand ToggleAllCommand { get; }

    public bool AllSelected
    {
        get
        {
            // With no selectable items this returns false, so ToggleAll selects all instead of
            // clearing.
            var selectable = Items.Where(i => i.CanSelect).ToList();
            return selectable.Count > 0 && selectable.All(i => i.IsSelected);
        }
    }

    public string ToggleAllText => AllSelected ? "Deselect all" : "Select all";


    private void ToggleAll()
    {
        // Goes through ApplyPreset so that the preset radios follow the toggle as well.
        if (AllSelected)
        {
            ApplyPreset("none", _ => false);
        }
        else
        {
            ApplyPreset("all", _ => true);
        }
    }
    public ObservableCollection<CacheItemViewModel> Items { get; }

    public ObservableCollection<GroupViewModel> Groups { get; }

    /// <summary>The caches laid out as cards — groups without bytes inside stay away,
    /// and the filter updates live so a category appears the moment a cache has some.</summary>
    public ICollectionView GroupCards
    {
        get
        {
            // Once created, the view is reused.
            if (_groupCards is not null)
            {
                return _groupCards;
            }
            var view = new System.Windows.Data.ListCollectionView(Groups)
            {
                Filter = obj => ((GroupViewModel)obj).HasBytes,
                IsLiveFiltering = true,
            };
            // Live filtering re-runs the filter whenever a group raises HasBytes, so cards appear
            // and vanish without rebuilding the view.
            view.LiveFilteringProperties.Add(nameof(GroupViewModel.HasBytes));
            return _groupCards = view;
        }
    }

    public AppSettings Settings { get; private set; }
    public bool IsElevated { get; }

    public string ElevationText => IsElevated ? "administrator" : "standard user";

    public string AdminButtonTip => IsElevated
        ? "Running as administrator: Windows system caches can be cleared."
        : "Restart as administrator to clear Windows system caches.";

    public ICommand RescanCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SettingsCommand { get; }
    public ICommand RestartAsAdminCommand { get; }
    public ICommand AboutCommand { get; }

    // The top-bar toggles are two-way bound to these; setting one to true
    // shows its page, setting it to false does nothing.
    public bool IsCachesPage { get => _page == Page.Caches; set { if (value) { ShowPage(Page.Caches); } } }
    /// <summary>
    /// Like IsCachesPage, a false value is ignored. The page is left only by choosing another one.
    /// </summary>
    public bool IsMemoryPage { get => _page == Page.Memory; set { if (value) { ShowPage(Page.Memory); } } }
    public bool IsStartupPage { get => _page == Page.Startup; set { if (value) { ShowPage(Page.Startup); } } }
    public bool IsStoragePage { get => _page == Page.Storage; set { if (value) { ShowPage(Page.Storage); } } }
    public StorageViewModel? Storage => _storage;
    public string RefreshTip => _page == Page.Storage ? "Measure again" : "Rescan";
    public MemoryViewModel? Memory => _memory;
    public StartupViewModel? Startup => _startup;

    // One page at a time. Memory refreshes every few seconds, so it only does
    // while it's the one on screen — switching away or the window losing the
    // foreground stops it, coming back resumes.
    private void ShowPage(Page page)
    {
        // Choosing the current page again does nothing, so it never restarts Memory or re-reads
        // Startup.
        if (_page == page)
        {
            return;
        }
        // Leaving the Memory page stops its periodic refresh.
        if (_page == Page.Memory)
        {
            _memory?.Stop();
        }
        _page = page;
        if (page == Page.Memory)
        {
            if (_memory is null)
            {
                // Memory gets StartWork and EndWork so its own actions share the busy flag and
                // cancellation with scanning and cleaning.
                _memory = new MemoryViewModel(IsElevated, ElevationText, () => !IsBusy, StartWork, EndWork);
                OnPropertyChanged(nameof(Memory));
            }
            _memory.Start();
        }
        else if (page == Page.Startup && _startup is null)
        {
            _startup = new StartupViewModel(IsElevated, ElevationText, () => !IsBusy);
            OnPropertyChanged(nameof(Startup));
            // The first read is started but not awaited. Later reads come from RefreshCommand.
            _ = _startup.ReadAsync();
        }
        else if (page == Page.Storage && _storage is null)
        {
            // Storage isn't measured on creation. RefreshCommand, through RefreshCurrentPageAsync,
            // starts a measurement.
            _storage = new StorageViewModel(ElevationText);
            OnPropertyChanged(nameof(Storage));
        }
        // All four flags are raised so that the two-way toggles show exactly one page as on,
        // together with the matching refresh tooltip.
        OnPropertyChanged(nameof(IsCachesPage));
        OnPropertyChanged(nameof(IsMemoryPage));
        OnPropertyChanged(nameof(IsStartupPage));
        OnPropertyChanged(nameof(IsStoragePage));
        OnPropertyChanged(nameof(RefreshTip));
    }

    // The window calls this as it loses and regains the foreground.
    public void SetWindowActive(bool active)
    {
        // Ignored unless the Memory page is showing, so focus changes never start a refresh on
        // another page.
        if (_page != Page.Memory || _memory is null)
        {
            return;
        }
        if (active)
        {
            _memory.Start();
        }
        else
        {
            _memory.Stop();
        }
    }

    /// <summary>
    /// The Caches page, and any page whose view model doesn't exist yet, falls back to a full
    /// rescan.
    /// </summary>
    private Task RefreshCurrentPageAsync() => _page switch
    {
        Page.Memory when _memory is not null => _memory.RefreshAsync(),
        Page.Startup when _startup is not null => _startup.ReadAsync(),
        Page.Storage when _storage is not null => _storage.MeasureAsync(),
        _ => ScanAllAsync(),
    };

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetField returns false when the value is unchanged, which skips the costly re-raise
            // below.
            if (!SetField(ref _isBusy, value))
            {
                return;
            }
            // Items re-raise their derived properties, such as whether they can be selected, which
            // depends on IsBusy.
            foreach (CacheItemViewModel item in Items)
            {
                item.RaiseDerived();
            }
            _startup?.RaiseSwitches();
            // Makes WPF query every command's CanExecute again, so buttons enable or disable at
            // once.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool ShowNotFound
    {
        get => _showNotFound;
        set
        {
            if (!SetField(ref _showNotFound, value))
            {
                return;
            }
            // Each item and group recomputes what it shows when not-found items are shown or
            // hidden.
            foreach (CacheItemViewModel item in Items)
            {
                item.RaiseDerived();
            }
            foreach (GroupViewModel group in Groups)
            {
                group.Refresh();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    /// <summary>
    /// Counts only non-manual items that scanned as Ready or NeedsAdmin.
    /// </summary>
    private IEnumerable<CacheItemViewModel> Found => Items.Where(i => !i.IsManual && i.State is ItemState.Ready or ItemState.NeedsAdmin);

    private IEnumerable<CacheItemViewModel> Selected => Items.Where(i => i.IsSelected);

    /// <summary>
    /// The found total sums each item's full Bytes, while the selected total sums each item's
    /// SelectedBytes.
    /// </summary>
    public long FoundBytes => Found.Sum(i => i.Bytes);

    public long SelectedBytes => Selected.Sum(i => i.SelectedBytes);

    public string FoundSizeText => Format.Bytes(FoundBytes);

    public int FoundCount => Found.Count();

    public string SelectedSizeText => Format.Bytes(SelectedBytes);

    public int SelectedCount => Selected.Count();

    public string CleanButtonText => SelectedCount == 0
        ? "Nothing selected"
        : "Clean " + SelectedSizeText;

    public string ModeText => Settings.DeleteMode == DeleteMode.RecycleBin
        ? "moved to Recycle Bin"
        : "deleted permanently";

    /// <summary>Dash pattern for the progress ring: the selected share of the whole.</summary>
    public System.Windows.Media.DoubleCollection RingDash
    {
        get
        {
            long found = FoundBytes;
            // The share is capped at 1 and is 0 when nothing was found. For example, 2 GB found
            // and 500 MB selected gives 0.25, and 0.25 × 609.5 / 16 ≈ 9.5 thickness units of dash.
            // The gap of 1000 units (16,000 at thickness 16) is longer than the ring, so no second
            // dash appears.
            double share = found == 0 ? 0 : Math.Min(1, (double)SelectedBytes / found);
            return [share * RingCircumference / RingThickness, 1000];
        }
    }

    public bool RingVisible => SelectedBytes > 0;

    /// <summary>
    /// Takes "rec", "all", "none" or "custom". The "custom" value leaves all three radios off.
    /// </summary>
    private string _preset = "rec";

    /// <summary>
    /// Setting a radio to false is ignored. Choosing another radio applies that radio's preset.
    /// </summary>
    public bool PresetRecommended { get => _preset == "rec"; set { if (value) { ApplyPreset("rec", i => i.Entry.DefaultChecked); } } }
    public bool PresetAll { get => _preset == "all"; set { if (value) { ApplyPreset("all", _ => true); } } }
    public bool PresetNone { get => _preset == "none"; set { if (value) { ApplyPreset("none", _ => false); } } }

    private bool _applyingPreset;

    private void ApplyPreset(string name, Func<CacheItemViewModel, bool> predicate)
    {
        // While this flag is set, OnItemChanged doesn't treat each IsChecked change as a manual
        // edit and switch to "custom".
        _applyingPreset = true;
        foreach (CacheItemViewModel item in Items)
        {
            item.IsChecked = predicate(item);
        }
        _applyingPreset = false;
        SetPreset(name);
    }

    private void SetPreset(string name)
    {
        // Nothing is raised when the preset is unchanged. Otherwise all three radios are raised so
        // that only one shows as on.
        if (_preset == name)
        {
            return;
        }
        _preset = name;
        OnPropertyChanged(nameof(PresetRecommended));
        OnPropertyChanged(nameof(PresetAll));
        OnPropertyChanged(nameof(PresetNone));
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A checkbox changed by hand, outside ApplyPreset, turns the preset into "custom".
        if (e.PropertyName == nameof(CacheItemViewModel.IsChecked) && !_applyingPreset)
        {
            SetPreset("custom");
        }
        // Only these properties affect the totals or the group cards, so other changes skip the
        // recount.
        if (e.PropertyName is nameof(CacheItemViewModel.IsSelected)
            or nameof(CacheItemViewModel.Bytes)
            or nameof(CacheItemViewModel.SelectedBytes)
            or nameof(CacheItemViewModel.State)
            or nameof(CacheItemViewModel.IsVisible))
        {
            RaiseTotals();
            GroupInfo group = ((CacheItemViewModel)sender!).GroupInfo;
            // Only the sender's group is refreshed. Groups were built from the same GroupInfo
            // objects as the items, so First finds a match.
            Groups.First(g => g.Info == group).Refresh();
        }
    }

    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(FoundSizeText));
        OnPropertyChanged(nameof(FoundCount));
        OnPropertyChanged(nameof(SelectedSizeText));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(CleanButtonText));
        OnPropertyChanged(nameof(RingDash));
        OnPropertyChanged(nameof(RingVisible));
        OnPropertyChanged(nameof(ToggleAllText));
    }

    public async Task ScanAllAsync()
    {
        using CancellationTokenSource cts = StartWork();
        try
        {
            StatusText = "Scanning…";
            // Every item is reset to Pending before any scan starts, so the cancel path below can
            // find the ones never reached.
            foreach (CacheItemViewModel item in Items)
            {
                item.State = ItemState.Pending;
            }

            using var gate = new SemaphoreSlim(ParallelScans);
            int done = 0;
            // One process snapshot, taken on the thread pool, is shared by every item's blocker
            // check.
            var processes = await Task.Run(ProcessDetector.Snapshot, cts.Token);
            // WhenAll starts a lambda for every item, and the gate lets at most ParallelScans of
            // them scan at once.
            await Task.WhenAll(Items.Select(async item =>
            {
                // Waiting happens outside the try, so a cancellation here skips the Release call.
                // The permit was never taken.
                await gate.WaitAsync(cts.Token);
                try
                {
                    await ScanItemAsync(item, processes, cts.Token);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    StartupTrace.Mark($"scan failed {item.Entry.Id}: {e}");
                    item.MarkFailed();
                }
                finally
                {
                    gate.Release();
                }
                // Failed items count too, so the counter reaches Items.Count when the run finishes
                // without cancellation.
                StatusText = $"Scanning… {++done} of {Items.Count}";
            }));
            StatusText = "Scanned just now · " + ElevationText;
        }
        catch (OperationCanceledException)
        {
            // Items still waiting on the gate stay Pending and the one being scanned stays
            // Scanning. Both are set to Empty so that none keeps spinning.
            foreach (CacheItemViewModel item in Items.Where(i => i.State is ItemState.Pending or ItemState.Scanning))
            {
                item.State = ItemState.Empty;
            }
            StatusText = "Scan cancelled";
        }
        finally
        {
            EndWork();
        }
    }

    private async Task ScanItemAsync(CacheItemViewModel item, IReadOnlySet<string> processes, CancellationToken ct)
    {
        item.State = ItemState.Scanning;
        var entry = item.Entry;
        // Settings is captured once, so a settings change made during a scan doesn't apply halfway
        // through.
        var settings = Settings;
        var (available, paths, result, running, children) = await Task.Run(() =>
        {
            bool isAvailable = _service.IsAvailable(entry);
            // An unavailable entry yields no paths and is then handled exactly like one with
            // nothing to scan.
            var p = isAvailable ? _service.Resolve(entry) : [];
            IReadOnlyList<SubLine>? c = null;
            ScanResult r;
            if (p.Count > 0 && entry.Itemize is ItemizeKind.Playwright)
            {
                c = PlaywrightLines(p, _service.ScanEach(entry, p, settings, ct));
                // The total comes only from the lines' bytes, so the file count is 0 and
                // access-denied is false for this kind.
                r = new ScanResult(c.Sum(l => l.Bytes), 0, false);
            }
            else if (p.Count > 0 && entry.Itemize is ItemizeKind.Split)
            {
                // The folders are one cache to the scanner, but the user asked
                // to see them apart — so they are scanned apart and added up.
                var each = _service.ScanEach(entry, p, settings, ct);
                r = new ScanResult(each.Sum(s => s.Bytes), each.Sum(s => s.Files), each.Any(s => s.AccessDenied));
                c = SplitLines(entry, p, each);
            }
            else
            {
                // Any other entry, including a Split entry with no paths, gets one scan across all
                // its paths, or ScanResult.Empty when there are none.
                r = p.Count > 0 ? _service.Scan(entry, p, settings, ct) : ScanResult.Empty;
            }
            // Blocking processes are only looked for when something was resolved to scan.
            var blockers = p.Count > 0 ? ProcessDetector.Running(entry.CloseProcesses, processes) : [];
            return (isAvailable, p, r, blockers, c);
        }, ct);
        item.Apply(available, paths, result, running, IsElevated, children);
    }

    /// <summary>The browsers under the Playwright folder, whichever install method
    /// put them there — and which of them a project doesn't use any more.</summary>
    private static List<SubLine> PlaywrightLines(IReadOnlyList<string> paths, IReadOnlyList<ScanResult> scans)
    {
        PlaywrightUsage usage = PlaywrightBrowsers.Usage(paths);
        // Zip pairs the paths and scans by index, so scans must be in path order. Keys ignore
        // case, as Windows paths do.
        var sizes = paths.Zip(scans).ToDictionary(x => x.First, x => x.Second.Bytes, StringComparer.OrdinalIgnoreCase);
        string unchecked_ = string.Join(", ", usage.Unchecked.Select(p => p.Name));
        return usage.Browsers.Select(b =>
        {
            // Shows the projects that use the browser, or says none do. When some projects
            // couldn't be checked, it names them instead of claiming no use at all.
            string note = b.UsedBy.Count > 0
                ? "Used by " + string.Join(", ", b.UsedBy.Select(p => p.Name))
                : unchecked_.Length > 0
                    ? "Not used by the projects found · couldn't check " + unchecked_
                    : "Not used by any project Playwright lists";
            // A browser path that isn't among the scanned paths gets 0 bytes from
            // GetValueOrDefault.
            return new SubLine([b.Path], (b.Name + " " + b.Revision).Trim(), note, sizes.GetValueOrDefault(b.Path));
        }).ToList();
    }

    /// <summary>The kinds a cache holds, one line each — web cache, code cache and
    /// so on. A folder with one kind (or empty) isn't broken down: its own path says it all.</summary>
    private static List<SubLine>? SplitLines(CacheEntry entry, IReadOnlyList<string> paths, IReadOnlyList<ScanResult> scans)
    {
        var sizes = paths.Zip(scans).ToDictionary(x => x.First, x => x.Second.Bytes, StringComparer.OrdinalIgnoreCase);
        // Only folders that hold bytes reach the split, so empty folders never become lines.
        var apps = CacheService.Split([.. paths.Where(p => sizes[p] > 0)], entry.Splits)
            .Select(app =>
            {
                var kinds = app.Paths.GroupBy(CacheKind).Select(k =>
                {
                    List<string> folders = [.. k];
                    // For example, one Cache folder is labelled with its short path, while three
                    // Code Cache folders are labelled "3 folders".
                    string label = folders.Count == 1 ? Format.ShortPath(folders[0]) : $"{folders.Count} folders";
                    return new SubLine(folders, k.Key, label, folders.Sum(p => sizes[p]));
                }).ToList();
                string detail = kinds.Count == 1 ? kinds[0].Label : $"{kinds.Count} kinds of cache";
                // With one kind, the app line shows that kind's label and has no children. With
                // several, for example a Cache folder and a Code Cache folder, it shows "2 kinds
                // of cache" and lists them.
                return new SubLine(app.Paths, app.App, detail, kinds.Sum(k => k.Bytes), kinds.Count > 1 ? kinds : null);
            }).ToList();
        // A single app, or none, gives null, so the item shows without a breakdown.
        return apps.Count > 1 ? apps : null;
    }

    /// <summary>
    /// Matches the last folder name case-sensitively, and an unknown name is shown as it stands.
    /// </summary>
    private static string CacheKind(string path) => Path.GetFileName(path) switch
    {
        "Cache" => "Web cache",
        "Code Cache" => "Script cache",
        "CachedData" => "Editor code cache",
        "CachedExtensionVSIXs" or "extensions_crx_cache" => "Downloaded extensions",
        "component_crx_cache" => "Downloaded components",
        "Media Cache" => "Media cache",
        "BrowserMetrics" => "Browser metrics",
        "reports" => "Crash reports",
        "caches" => "Caches",
        "CachedProfilesData" => "Profile cache",
        "GPUPersistentCache" or "GPUCache" => "GPU cache",
        "DawnCache" or "DawnGraphiteCache" or "GraphiteDawnCache" or "DawnWebGPUCache" => "Graphics cache",
        "ShaderCache" or "GrShaderCache" => "Shader cache",
        "logs" or "log" => "Logs",
        var name => name,
    };

    private async Task DeleteSelectedAsync()
    {
        var targets = Items.Where(i => i.IsSelected).ToList();
        if (targets.Count == 0)
        {
            return;
        }
        // The full Bytes before cleaning are recorded. The freed amount is later worked out as the
        // drop after each item's rescan.
        long before = targets.Sum(t => t.Bytes);

        var confirm = new ConfirmWindow(targets, targets.Sum(t => t.SelectedBytes), Settings.DeleteMode)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        if (confirm.ShowDialog() != true)
        {
            return;
        }

        // Only the mode chosen in the dialog and the age threshold go to this run. The saved
        // Settings stay as they were.
        var runSettings = new AppSettings
        {
            DeleteMode = confirm.ChosenMode,
            TempMinAgeHours = Settings.TempMinAgeHours,
        };

        // Read before the work starts: while busy no line is selectable, so CleanPaths would be empty.
        var cleanPaths = targets.Select(t => t.CleanPaths).ToList();
        using CancellationTokenSource cts = StartWork();
        long skipped = 0;
        var errors = new List<string>();
        // Apps seen running at scan time are recorded before cleaning, for the done dialog.
        var running = targets.Where(t => t.RunningApps is not null).Select(t => t.Name).ToList();
        try
        {
            for (int i = 0; i < targets.Count; i++)
            {
                CacheItemViewModel item = targets[i];
                StatusText = $"Cleaning {item.Name}… ({i + 1} of {targets.Count})";
                item.State = ItemState.Cleaning;
                var paths = cleanPaths[i];
                // Each target is cleaned on the thread pool, then rescanned with a fresh process
                // snapshot so its Bytes show what remains.
                var result = await Task.Run(() => _service.Clean(item.Entry, paths, runSettings, IsElevated, cts.Token), cts.Token);
                skipped += result.Skipped;
                errors.AddRange(result.Errors);
                await ScanItemAsync(item, ProcessDetector.Snapshot(), cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            errors.Add("Cleaning was cancelled.");
            foreach (CacheItemViewModel item in targets.Where(t => t.State is ItemState.Cleaning or ItemState.Scanning))
            {
                // Only the item that was interrupted, while cleaning or in its rescan, goes back to
                // Ready. Items already cleaned keep the state their rescan gave them.
                item.State = ItemState.Ready;
            }
        }
        finally
        {
            EndWork();
        }

        // Clamped at 0 in case a cache grew during cleaning. For example, 1.2 GB before and 0.3 GB
        // after gives 0.9 GB freed.
        long freed = Math.Max(0, before - targets.Sum(t => t.Bytes));
        bool recycled = runSettings.DeleteMode == DeleteMode.RecycleBin;
        StatusText = $"{(recycled ? "Moved to Recycle Bin" : "Freed")} {Format.Bytes(freed)} just now · {ElevationText}";

        var done = new DoneWindow(freed, recycled, targets.Count, skipped, running, errors)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        // Accepting the done dialog rescans everything.
        if (done.ShowDialog() == true)
        {
            RescanCommand.Execute(null);
        }
    }

    /// <summary>
    /// The source is stored for CancelCommand and also returned. The caller owns it and disposes it
    /// with using.
    /// </summary>
    private CancellationTokenSource StartWork()
    {
        _cts = new CancellationTokenSource();
        IsBusy = true;
        return _cts;
    }

    private void EndWork()
    {
        // Only the field is cleared here, and the caller's using disposes the source.
        _cts = null;
        IsBusy = false;
    }

    private void OpenSettings()
    {
        var window = new SettingsWindow(Settings)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        if (window.ShowDialog() != true)
        {
            return;
        }
        // The age is compared before Settings is replaced, so the rescan decision sees the old
        // value.
        bool ageChanged = window.Result.TempMinAgeHours != Settings.TempMinAgeHours;
        Settings = window.Result;
        OnPropertyChanged(nameof(ModeText));
        // A failed save only warns. The new settings still apply for this session.
        try
        {
            _settingsStore.Save(Settings);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(
                "Couldn't save settings: " + e.Message,
                "FeatherClean",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
        // Settings are passed to every scan, so a new age threshold can change what is counted,
        // and a rescan follows.
        if (ageChanged)
        {
            RescanCommand.Execute(null);
        }
    }

    private void RestartAsAdmin()
    {
        // The app shuts down only when the elevated restart was started.
        if (AdminHelper.RestartAsAdmin())
        {
            System.Windows.Application.Current.Shutdown();
        }
    }

    private static void ShowAbout()
    {
        var window = new AboutWindow { Owner = System.Windows.Application.Current.MainWindow };
        window.ShowDialog();
    }
}
