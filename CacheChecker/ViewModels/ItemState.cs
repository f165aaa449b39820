using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using CacheChecker.Core.Models;
using CacheChecker.Core.Services;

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
