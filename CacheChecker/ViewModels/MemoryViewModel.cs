using System.Windows.Input;
using System.Windows.Threading;

using CacheChecker.Core.Models;
using CacheChecker.Core.Services;

namespace CacheChecker.ViewModels;

/// <summary>One row of the apps list: an app, what it holds, and how many processes hold it.</summary>
public sealed record MemoryAppRow(string Name, string SizeText, string CountText);

/// <summary>
/// The Memory tab: how full RAM is, the apps holding the most of it, and a
/// trim that empties every working set it may. It reads again every few
/// seconds while the page is on screen.
/// </summary>
public sealed class MemoryViewModel : ObservableObject
{
    private const int AppRows = 10;

    private readonly string _elevationText;
    private readonly Func<CancellationTokenSource> _startWork;
    private readonly Action _endWork;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Set while a read runs, so timer ticks don't pile reads up when one is slow.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// All zeros until the first read, which MemoryPressure reads as nothing in use.
    /// </summary>
    private MemorySnapshot _snapshot = new(0, 0, 0, 0, 0);
    private List<MemoryAppRow> _apps = [];
    private string _statusText;

    public MemoryViewModel(bool isElevated, string elevationText, Func<bool> canStartWork,
        Func<CancellationTokenSource> startWork, Action endWork)
    {
        // isElevated isn't kept: the elevation text at the end of the status already says it.
        _elevationText = elevationText;
        _startWork = startWork;
        _endWork = endWork;
        _statusText = "Updates every few seconds · " + elevationText;
        _timer.Tick += (_, _) => _ = RefreshAsync();
        TrimCommand = new AsyncCommand(TrimAsync, canStartWork);
    }

    public ICommand TrimCommand { get; }

    private MemoryPressure Pressure => MemoryPressure.From(_snapshot);

    /// <summary>The state the card names; the view shows the enum's name.</summary>
    public MemoryPressureLevel Level => Pressure.Level;

    /// <summary>Usage as 0–1, which the bar's ScaleX is bound to.</summary>
    public double Fill => Pressure.Fill;

    public string InUseText => Format.Bytes(_snapshot.InUse);
    public string TotalText => Format.Bytes(_snapshot.Total);
    public string AvailableText => Format.Bytes(_snapshot.Available);
    public string CachedText => Format.Bytes(_snapshot.Cached);
    public string CommitText => $"{Format.Bytes(_snapshot.CommitUsed)} of {Format.Bytes(_snapshot.CommitLimit)}";

    /// <summary>The biggest apps, largest first.</summary>
    public IReadOnlyList<MemoryAppRow> Apps => _apps;

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    /// <summary>Reads at once, then every few seconds until <see cref="Stop"/>.</summary>
    public void Start()
    {
        _ = RefreshAsync();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    /// <summary>Reads the snapshot and the processes on a worker thread.</summary>
    public async Task RefreshAsync()
    {
        // A call made during a read returns at once and is not queued.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            var (snapshot, apps) = await Task.Run(() =>
                (MemoryService.Read(), AppMemory.Group(MemoryService.Processes(), AppRows)));
            _snapshot = snapshot;
            _apps = [.. apps.Select(a => new MemoryAppRow(a.Name, Format.Bytes(a.WorkingSet),
                a.ProcessCount == 1 ? "1 process" : $"{a.ProcessCount} processes"))];
        }
        finally
        {
            _refreshing = false;
        }

        foreach (var p in new[] { nameof(Level), nameof(Fill), nameof(InUseText), nameof(TotalText),
            nameof(AvailableText), nameof(CachedText), nameof(CommitText), nameof(Apps) })
            OnPropertyChanged(p);
    }

    private async Task TrimAsync()
    {
        using CancellationTokenSource cts = _startWork();
        try
        {
            StatusText = "Trimming…";
            TrimResult result = await Task.Run(() => MemoryService.Trim(cts.Token), cts.Token);
            StatusText = $"Trimmed {result.Trimmed} processes · {result.Skipped} skipped · {_elevationText}";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Trim cancelled · " + _elevationText;
        }
        finally
        {
            // End-work clears the main page's token source here, before the using declaration
            // disposes it, so Cancel never reaches a disposed source.
            _endWork();
        }
        await RefreshAsync();
    }
}
