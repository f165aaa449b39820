namespace CacheChecker.ViewModels;

/// <summary>Lifecycle of one row while a scan or a clean is running.</summary>
public enum ItemState
{
    Pending,
    Scanning,
    Ready,
    Empty,
    NeedsAdmin,
    NotFound,
    Unavailable,
    Cleaning,
    Failed,
}
