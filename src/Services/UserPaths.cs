/*
 * Lists the folders where the current user's local and roaming application data may live, in the
 * order they are tried: a path built from the user profile, then environment and special-folder
 * values with any package LocalCache redirection unwrapped, then those same values as given. Each
 * candidate passes through TryNormalize and a case-insensitive seen set, so callers get distinct
 * absolute paths. UnvirtualizeCore does the unwrapping by cutting the path at its Packages segment
 * and choosing Local, Roaming or LocalLow from what follows LocalCache.
 */
using Microsoft.Win32;

namespace CookieCleaner.Services;

/// <summary>
/// Resolves Chromium/Firefox paths under AppData\Local and Roaming.
/// Some environments virtualize AppData into MSIX LocalCache paths — we unwrap those.
/// </summary>
internal static class UserPaths
{
    /// <summary>
    /// Yields lazily, in priority order. Null, blank or invalid entries are skipped, and a path
    /// already yielded, compared ignoring case after GetFullPath, is not repeated.
    /// </summary>
    public static IEnumerable<string> LocalAppDataCandidates()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var bases = new[]
        {
            Combine(GetUserProfile(), "AppData", "Local"),
            Unvirtualize(Environment.GetEnvironmentVariable("LOCALAPPDATA")),
            Unvirtualize(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Environment.GetEnvironmentVariable("LOCALAPPDATA")
        };

        foreach (var b in bases)
        {
            if (!TryNormalize(b, out var full) || !seen.Add(full))
                continue;
            yield return full;
        }
    }

    /// <summary>
    /// Follows the same scheme for the roaming folder, except that the package-cache unwrap always
    /// resolves to a Roaming folder.
    /// </summary>
    public static IEnumerable<string> RoamingAppDataCandidates()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var bases = new[]
        {
            Combine(GetUserProfile(), "AppData", "Roaming"),
            UnvirtualizeRoaming(Environment.GetEnvironmentVariable("APPDATA")),
            UnvirtualizeRoaming(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Environment.GetEnvironmentVariable("APPDATA")
        };

        foreach (var b in bases)
        {
            if (!TryNormalize(b, out var full) || !seen.Add(full))
                continue;
            yield return full;
        }
    }

    /// <summary>
    /// Falls back in order: USERPROFILE, then HOMEDRIVE plus HOMEPATH joined with one separator,
    /// then the special user-profile folder, and finally the local application data folder.
    /// </summary>
    public static string GetUserProfile()
    {
        var up = Environment.GetEnvironmentVariable("USERPROFILE");
        if (!string.IsNullOrWhiteSpace(up))
            return up.Trim();

        var drive = Environment.GetEnvironmentVariable("HOMEDRIVE");
        var homePath = Environment.GetEnvironmentVariable("HOMEPATH");
        if (!string.IsNullOrWhiteSpace(drive) && !string.IsNullOrWhiteSpace(homePath))
            return drive.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + homePath.TrimStart('\\', '/');

        var sf = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(sf))
            return sf;

        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    public static string? Unvirtualize(string? path) => UnvirtualizeCore(path, roaming: false);

    public static string? UnvirtualizeRoaming(string? path) => UnvirtualizeCore(path, roaming: true);

    /// <summary>
    /// Paths without a Packages segment, or without LocalCache after it, come back with only their
    /// separators normalized. Example: C:\Users\me\AppData\Local\Packages\P\LocalCache\Local gives
    /// pkgRoot C:\Users\me\AppData\Local. If the first segment after LocalCache is Roaming or
    /// LocalLow, or roaming is true, the last folder is swapped to give C:\Users\me\AppData\Roaming
    /// or ...\LocalLow.
    /// </summary>
    internal static string? UnvirtualizeCore(string? path, bool roaming)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var normalized = NormalizeSeps(path.Trim());
        var packagesMarker = $"{Path.DirectorySeparatorChar}Packages{Path.DirectorySeparatorChar}";
        var pkgIdx = normalized.IndexOf(packagesMarker, StringComparison.OrdinalIgnoreCase);
        if (pkgIdx < 0)
            return normalized;

        var localCacheMarker = $"{Path.DirectorySeparatorChar}LocalCache{Path.DirectorySeparatorChar}";
        var localCacheIdx = normalized.IndexOf(localCacheMarker, pkgIdx, StringComparison.OrdinalIgnoreCase);
        if (localCacheIdx < 0)
            return normalized;

        var pkgRoot = normalized[..pkgIdx];
        var afterCache = normalized[(localCacheIdx + localCacheMarker.Length)..];
        var segs = afterCache.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        var folder = segs.Length > 0 ? segs[0] : "";

        // parent is the folder holding pkgRoot, such as AppData, so sibling folders can be built
        // from it; a root-only pkgRoot is used as is.
        var parent = Path.GetDirectoryName(pkgRoot);
        if (string.IsNullOrEmpty(parent))
            parent = pkgRoot;

        if (folder.Equals("Roaming", StringComparison.OrdinalIgnoreCase) || roaming)
            return Path.Combine(parent, "Roaming");
        if (folder.Equals("LocalLow", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(parent, "LocalLow");

        return pkgRoot;
    }

    /// <summary>
    /// Relative input resolves against the current directory; GetFullPath exceptions for malformed
    /// paths make this return false.
    /// </summary>
    private static bool TryNormalize(string? raw, out string full)
    {
        full = "";
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        try
        {
            full = Path.GetFullPath(NormalizeSeps(raw.Trim()));
            return full.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static string NormalizeSeps(string path) =>
        path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

    /// <summary>
    /// A blank root gives null, which TryNormalize then skips.
    /// </summary>
    private static string? Combine(string? root, params string[] parts)
    {
        if (string.IsNullOrWhiteSpace(root))
            return null;
        var acc = root;
        foreach (var p in parts)
            acc = Path.Combine(acc, p);
        return acc;
    }
}
