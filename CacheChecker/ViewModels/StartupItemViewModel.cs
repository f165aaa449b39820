using CacheChecker.Core.Models;

namespace CacheChecker.ViewModels;

/// <summary>
/// One row of the Startup tab: an item and its switch. Flipping the switch asks the owner to write
/// it; the owner settles the row with the outcome.
/// </summary>
public sealed class StartupItemViewModel : ObservableObject
{
    private readonly StartupViewModel _owner;
    private bool _isOn;
    private string _note = "";

    public StartupItemViewModel(StartupViewModel owner, StartupItem item)
    {
        _owner = owner;
        Item = item;
        _isOn = item.State == StartupState.On;
    }

    public StartupItem Item { get; }

    /// <summary>The program's own name when it has one, else the entry's.</summary>
    public string Name => Item.AppName.Length > 0 ? Item.AppName : Item.Name;
    public string Publisher => Item.Publisher;
    public string ProgramPath => Item.ProgramPath;

    /// <summary>The program isn't where the item points; Store tasks have no path and are never missing.</summary>
    public bool IsMissing => !Item.ProgramFound && Item.Source != StartupSource.StoreTask;

    /// <summary>
    /// The switch. Kept as flipped while the owner writes it; <see cref="Settle"/> then sets what
    /// was written, or puts it back.
    /// </summary>
    public bool IsOn
    {
        get => _isOn;
        set
        {
            if (SetField(ref _isOn, value))
            {
                _ = _owner.SetOnAsync(this, value);
            }
        }
    }

    /// <summary>
    /// The item can toggle, the page can write and change now, and an item for every user only
    /// when elevated.
    /// </summary>
    public bool CanSwitch => Item.CanToggle && _owner.CanWrite && _owner.CanChange
        && (Item.Scope != StartupScope.AllUsers || _owner.IsElevated);

    /// <summary>What the last change did, e.g. "Off from next sign-in"; empty until then.</summary>
    public string Note => _note;

    /// <summary>Sets the switch and the note after a write, raising both even when unchanged.</summary>
    public void Settle(bool on, string note)
    {
        _isOn = on;
        _note = note;
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(Note));
    }

    /// <summary>Raises what depends on the owner's state.</summary>
    public void RaiseDerived()
    {
        OnPropertyChanged(nameof(CanSwitch));
        OnPropertyChanged(nameof(IsOn));
    }
}

/// <summary>One heading of the Startup tab and its rows.</summary>
public sealed record StartupGroupViewModel(string Name, IReadOnlyList<StartupItemViewModel> Rows);
