/*
 * Looks up the current process's Windows package family name once, lazily, so FamilyName and
 * IsPackaged share one native query. A first call with no buffer learns the needed length, then a
 * second call fills a buffer of that size.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CacheChecker.Core.Services;

public static class PackageInfo
{
    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref uint length, StringBuilder? name);

    /// <summary>Null outside the package.</summary>
    public static string? FamilyName => Family.Value;

    public static bool IsPackaged => FamilyName is not null;

    private static readonly Lazy<string?> Family = new(() =>
    {
        uint length = 0;
        var status = GetCurrentPackageFamilyName(ref length, null);
        // Any reply to the zero-length probe other than buffer-too-small gives null.
        if (status == APPMODEL_ERROR_NO_PACKAGE || status != ERROR_INSUFFICIENT_BUFFER)
            return null;

        var name = new StringBuilder((int)length);
        return GetCurrentPackageFamilyName(ref length, name) == 0 ? name.ToString() : null;
    });
}
