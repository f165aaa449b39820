using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Media;

using CacheChecker.Core.Models;

namespace CacheChecker.ViewModels;

/// <summary>
/// An arc in a storage chart: an active arc is drawn 30 px wide instead
/// of 22, and a dimmed one at 40 % opacity.
/// </summary>
public sealed class StorageArcViewModel : ObservableObject
{
    private bool _active;
    private bool _dimmed;

    public StorageArcViewModel(Geometry data, Brush brush,
        StorageRowViewModel row)
    {
        Data = data;
        Brush = brush;
        Row = row;
    }

    public Geometry Data { get; }

    public Brush Brush { get; }

    public StorageRowViewModel Row { get; }

    public double Thickness => _active ? 30 : 22;
    public double Opacity => _dimmed ? 0.4 : 1;

    /// <summary>Sets whether this arc is highlighted or dimmed.</summary>
    internal void SetHighlight(bool active, bool dimmed)
    {
        _active = active;
        _dimmed = dimmed;
        // Both flags are set before either change is raised, so the view never reads a mixed pair.
        OnPropertyChanged(nameof(Thickness));
        OnPropertyChanged(nameof(Opacity));
    }
}

/// <summary>
/// One folder row on the Storage page: its name, a second line, its size,
/// its colors, and commands to open it or show it in Explorer.
/// </summary>
public sealed class StorageRowViewModel : ObservableObject
{
    public StorageRowViewModel(string name, string sub, long size, string sizeText,
        Brush color, Brush tint, Brush ink, StorageFolder? folder,
        Action<StorageRowViewModel> open)
    {
        Name = name;
        Sub = sub;
        Size = size;
        SizeText = sizeText;
        Color = color;
        Tint = tint;
        Ink = ink;
        Folder = folder;
        // The callback receives this row. The command is disabled unless the folder exists and can
        // be opened.
        OpenCommand = new RelayCommand(() => open(this), () => CanOpen);
        ShowCommand = new RelayCommand(Show, () => ShowInExplorer);
    }

    public string Name { get; }
    public string Sub { get; }
    public long Size { get; }
    public string SizeText { get; }
    public Brush Color { get; }
    public Brush Tint { get; }
    public Brush Ink { get; }
    public StorageFolder? Folder { get; }

    /// <summary>The row's monogram: the name's first letter past any leading dots or dollar signs.</summary>
    public string Mono
    {
        get
        {
            // For example, "$Recycle.Bin" gives "R" and ".git" gives "G". A name made only of dots
            // or dollar signs gives "?".
            var trimmed = Name.TrimStart('.', '$');
            return trimmed.Length > 0 ? trimmed.Substring(0, 1).ToUpperInvariant() : "?";
        }
    }

    /// <summary>
    /// A row without a folder is never reported as unreadable.
    /// </summary>
    public bool CantRead => Folder is { } folder && !folder.Readable;

    public bool CanOpen => Folder is { } folder && folder.CanOpen;

    /// <summary>
    /// False when there is no folder or no path. Show depends on this, because it dereferences
    /// Folder without a null check.
    /// </summary>
    public bool ShowInExplorer => Folder?.Path != null && !CantRead;

    public string ShowTip => "Show " + Name + " in Explorer";

    public string AccessibleName => CantRead
        ? Name + ", can't read"
        : $"{Name}, {SizeText}, {Sub}";

    public ICommand OpenCommand { get; }

    public ICommand ShowCommand { get; }

    /// <summary>
    /// The path is quoted so that a path with spaces reaches Explorer as one argument.
    /// </summary>
    private void Show() => Process.Start(
        new ProcessStartInfo("explorer.exe", "\"" + Folder!.Path + "\"") { UseShellExecute = true })?.Dispose();
}
