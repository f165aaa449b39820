/*
 * Declares ItemizeKind, an enumeration with exactly two members, Playwright and Split.
 */
namespace CacheChecker.Core.Models;

public enum ItemizeKind
{
    Playwright,
    Split
}
