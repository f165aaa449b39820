using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Media;

using CacheChecker.Core.Models;
using CacheChecker.Core.Services;

namespace CacheChecker.ViewModels;

/// <summary>
/// The Startup tab: what the machine starts by itself, grouped by
/// account, and the switches that turn each item on or off. The rows
/// themselves are <see cref="StartupItemViewModel"/>; this class keeps the
/// collections, the on/off totals for the ring, and the work of reading
/// the items and changing one of them.
/// </summary>
public sealed class StartupViewModel : ObservableObject
{
    /// <summary>
    /// Appended to the status line after every successful read.
    /// </summary>
    private readonly string _elevationText;
    private readonly Func<bool> _canStartWork;
    /// <summary>
    /// The same live roots are used for reading and for writing, so a switch writes to the place
    /// its item was read from.
    /// </summary>
    private readonly StartupRoots _roots = StartupRoots.Live();

    /// <summary>
    /// Blocks a second read while one is running, and keeps the empty text hidden until a read has
    /// finished.
    /// </summary>
    private bool _reading;
    /// <summary>
    /// Allows only one write at a time; while it is set, CanChange is false for every row.
    /// </summary>
    private bool _changing;
    /// <summary>
    /// Replaced as a whole on each successful read; every count below is recomputed from it on each
    /// access.
    /// </summary>
    private List<StartupItemViewModel> _all = [];
    private string _statusText = "Reading startup items…";

    public StartupViewModel(bool isElevated, string elevationText,
        Func<bool> canStartWork)
    {
        IsElevated = isElevated;
        _elevationText = elevationText;
        _canStartWork = canStartWork;
        OpenSettingsCommand = new RelayCommand(OpenSettings);
    }

    public ObservableCollection<StartupGroupViewModel> Groups { get; } = [];

    /// <summary>Whether this run can change entries for every account.</summary>
    public bool IsElevated { get; }

    /// <summary>Whether the writer can change startup entries at all.</summary>
    public bool CanWrite => StartupWriter.CanWrite;

    /// <summary>The whole tab is switches, so when none can be written it is a list.</summary>
    public bool IsReadOnly => !CanWrite;

    public ICommand OpenSettingsCommand { get; }

    /// <summary>
    /// The banner's text: how to turn items on or off, depending on
    /// whether this tab can write them itself.
    /// </summary>
    public string IntroText => CanWrite
        ? "These programs start by themselves when you sign in. Turning one off "
          + "stops it starting automatically; you can still open it yourself, and "
          + "turn it back on here or in Task Manager."
        : "These programs start by themselves when you sign in. Turn items on or off "
          + "in Settings › Apps › Startup or in Task Manager; Rescan shows the change here.";

    // Opens Settings at its Startup apps page.
    static void OpenSettings() => Process.Start(
        new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });

    /// <summary>
    /// Whether a switch may be flipped now: not while another change is
    /// being written, and only when the page allows work to start.
    /// </summary>
    public bool CanChange => !_changing && _canStartWork();

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    private int Count(StartupState state) =>
        _all.Count(i => i.Item.State == state);

    public int OnCount => Count(StartupState.On);
    public int OffCount => Count(StartupState.Off);

    /// <summary>Items whose program can't be found where they point.</summary>
    public int MissingCount => _all.Count(
        i => !i.Item.ProgramFound && i.Item.Source != StartupSource.StoreTask);

    public int FoundCount => _all.Count;
    /// <summary>
    /// False while reading, so "nothing starts" doesn't show before the first read has finished.
    /// </summary>
    public bool IsEmpty => !_reading && _all.Count == 0;
    public string EmptyText => "Nothing starts automatically for your account.";
    public string SubtitleText => "From the registry, your Startup folders and Store apps";

    public string FooterText => $"{FoundCount} items · {MissingCount} missing a program";

    /// <summary>
    /// The ring's dash pattern: the share of found items that are on,
    /// as a length in units of the stroke thickness, then a long gap.
    /// </summary>
    public DoubleCollection RingDash
    {
        get
        {
            // With nothing found, the dash is zero rather than a division by zero. For example, 3
            // on out of 12 gives 0.25 × 609.47 / 16 ≈ 9.52 thickness units, which is about 152 px
            // of arc.
            var fraction = FoundCount == 0 ? 0.0 : (double)OnCount / FoundCount;
            // The 1000-unit gap is far longer than the circumference, so the dash is never
            // repeated around the ring.
            return [fraction * RingCircumference / RingThickness, 1000];
        }
    }

    public bool RingVisible => OnCount > 0;

    // The ring's stroke thickness and circumference.
    private const double RingThickness = 16.0;
    /// <summary>
    /// Equals 2π × 97. If the ring is drawn at another size, this value has to change with it.
    /// </summary>
    private static readonly double RingCircumference = 609.4689747964198;

    /// <summary>Reads the startup items on a worker thread and groups them by account.</summary>
    public async Task ReadAsync()
    {
        // A call made during a read returns at once and is not queued.
        if (_reading)
        {
            return;
        }

        _reading = true;
        StatusText = "Reading startup items…";
        try
        {
            // The registry, the shortcut folders and the Store packages
            // are all read on a worker thread.
            var found = await Task.Run(() => StartupReader.Read(_roots));
            // New rows are built each time, so any note a row was showing is dropped.
            _all = [.. found.Select(i => new StartupItemViewModel(this, i))];

            Groups.Clear();
            // The order of these calls is the order the groups are shown in. Groups with no rows
            // are left out.
            AddGroup("Your account", i =>
                i.Item.Scope == StartupScope.User && i.Item.Source != StartupSource.StoreTask);
            AddGroup("All users", i => i.Item.Scope == StartupScope.AllUsers);
            AddGroup("Store apps", i => i.Item.Source == StartupSource.StoreTask);

            StatusText = "Read just now · " + _elevationText;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // The roots are live machine state and can change or be
            // denied while they are being read.
            StatusText = "Couldn't read startup items";
        }
        finally
        {
            _reading = false;
            // Runs on failure too, so the counts and IsEmpty refresh once _reading is cleared.
            RaiseTotals();
        }
    }

    private void AddGroup(string name, Func<StartupItemViewModel, bool> filter)
    {
        var rows = _all.Where(filter).OrderBy(
            i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (rows.Count > 0)
        {
            Groups.Add(new StartupGroupViewModel(name, rows));
        }
    }

    /// <summary>
    /// Writes one item's switch on a worker thread. On success the item
    /// takes its new state and the row says when it applies; on failure
    /// the row goes back to its old state with a short note.
    /// </summary>
    internal async Task SetOnAsync(StartupItemViewModel row, bool on)
    {
        if (!row.CanSwitch)
        {
            return;
        }

        // Set and raised before the await, so every switch is disabled while the write runs.
        _changing = true;
        RaiseSwitches();
        try
        {
            var failure = await Task.Run(
                () => StartupWriter.SetOn(row.Item, on, _roots, IsElevated));
            // A non-null failure is not shown; the row gets a fixed note instead.
            if (failure == null)
            {
                // The state changes only on success, so the on/off totals follow what was written.
                row.Item.State = on ? StartupState.On : StartupState.Off;
                row.Settle(on, on ? "On from next sign-in" : "Off from next sign-in");
            }
            else
            {
                // Puts the switch back to where it was before the user flipped it.
                row.Settle(!on, "Couldn't change this item");
            }
        }
        finally
        {
            // Cleared even if the writer throws, so switches don't stay disabled.
            _changing = false;
            RaiseSwitches();
            RaiseTotals();
        }
    }

    /// <summary>
    /// Tells the view that whether switches can be flipped has changed:
    /// the page's own flag, every row, and every command's CanExecute.
    /// </summary>
    public void RaiseSwitches()
    {
        OnPropertyChanged(nameof(CanChange));
        foreach (var row in _all)
        {
            row.RaiseDerived();
        }
        // Asks WPF to re-query every command's CanExecute, since they may depend on CanChange.
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(OnCount));
        OnPropertyChanged(nameof(OffCount));
        OnPropertyChanged(nameof(MissingCount));
        OnPropertyChanged(nameof(FoundCount));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(RingDash));
        OnPropertyChanged(nameof(RingVisible));
        RaiseSwitches();
    }
}
