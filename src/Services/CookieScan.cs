/*
 * Scans browser profiles for cookies and explains an empty result. Run collects the local and
 * roaming AppData roots, locates profiles only for the enabled browsers, reads each profile's
 * cookies through CookieStore and records one ProfileScanInfo per profile. A profile whose read
 * throws is still recorded, with its error, so the other profiles keep being scanned. When no
 * profile yields any cookie, BuildEmptyExplanation picks a user-facing message from those
 * per-profile records.
 */
using CookieCleaner.Models;

namespace CookieCleaner.Services;

/// <summary>One browser profile cookie file and any failure while reading it.</summary>
internal sealed class ProfileScanInfo
{
    public required BrowserKind Kind { get; init; }
    public required string Name { get; init; }
    public required string CookieDbPath { get; init; }
    public bool DbExists { get; init; }
    public int Cookies { get; init; }
    /// <summary>
    /// Run sets this by a strict rule after a successful read and by a looser rule after a failed
    /// read.
    /// </summary>
    public bool Locked { get; init; }
    /// <summary>
    /// Null after a successful read; otherwise the exception message, with Cookies forced to 0.
    /// </summary>
    public string? Error { get; init; }
}

/// <summary>
/// Result of scanning for cookie files plus diagnostics when the list is empty.
/// </summary>
internal sealed class CookieScanResult
{
    public List<CookieEntry> Cookies { get; init; } = [];
    public List<ProfileScanInfo> Profiles { get; init; } = [];
    public List<string> LocalRoots { get; init; } = [];
    public List<string> RoamingRoots { get; init; } = [];
    public List<string> MissingBrowsers { get; init; } = [];
    /// <summary>
    /// Left empty whenever at least one cookie was found across all profiles.
    /// </summary>
    public string EmptyExplanation { get; init; } = "";

    /// <summary>
    /// True if even one profile was flagged locked, including profiles whose read failed.
    /// </summary>
    public bool AnyLocked => Profiles.Any(p => p.Locked);
}

internal static class CookieScan
{
    /// <summary>
    /// Each flag decides whether that browser is located; by default all three are scanned.
    /// </summary>
    public static CookieScanResult Run(bool chrome = true, bool edge = true, bool firefox = true)
    {
        // Both root sequences are materialized once, so the same lists are logged, passed to both
        // locator calls and stored in the result.
        var localRoots = UserPaths.LocalAppDataCandidates().ToList();
        var roamingRoots = UserPaths.RoamingAppDataCandidates().ToList();

        AppLog.Info("scan roots local=" + string.Join(" | ", localRoots));
        AppLog.Info("scan roots roaming=" + string.Join(" | ", roamingRoots));

        var profiles = BrowserLocator.Find(chrome, edge, firefox, localRoots, roamingRoots);
        var missing = BrowserLocator.MissingBrowserFolders(chrome, edge, firefox, localRoots, roamingRoots);

        var infos = new List<ProfileScanInfo>();
        var all = new List<CookieEntry>();

        foreach (var p in profiles)
        {
            // Each profile is read in its own try, so one failing profile does not stop the scan.
            try
            {
                var list = CookieStore.List(p);
                // An empty read only counts as locked when the database exists, that browser is
                // running and HasWalSidecar reports a sidecar; e.g. running Edge with a Cookies
                // file plus sidecar but zero rows gives Locked true.
                var locked = list.Count == 0
                    && p.CookieDbExists
                    && BrowserProcess.IsRunning(p.Kind)
                    && CookieStore.HasWalSidecar(p.CookieDbPath);

                infos.Add(new ProfileScanInfo
                {
                    Kind = p.Kind,
                    Name = p.DisplayName,
                    CookieDbPath = p.CookieDbPath,
                    DbExists = p.CookieDbExists,
                    Cookies = list.Count,
                    Locked = locked
                });

                // Cookies from every profile are concatenated with no deduplication.
                all.AddRange(list);
                AppLog.Info(
                    $"scan profile {p.Kind}/{p.DisplayName} db={p.CookieDbPath} cookies={list.Count}"
                    + (locked ? " locked" : ""));
            }
            catch (Exception ex)
            {
                // Looser than the success path: either the exception looks like a lock or the
                // browser is merely running.
                var locked = CookieStore.LooksLocked(ex) || BrowserProcess.IsRunning(p.Kind);
                AppLog.Error(ex, $"scan profile {p.Kind}/{p.DisplayName}");
                infos.Add(new ProfileScanInfo
                {
                    Kind = p.Kind,
                    Name = p.DisplayName,
                    CookieDbPath = p.CookieDbPath,
                    DbExists = p.CookieDbExists,
                    Cookies = 0,
                    Locked = locked,
                    Error = ex.Message
                });
            }
        }

        var result = new CookieScanResult
        {
            Cookies = all,
            Profiles = infos,
            LocalRoots = localRoots,
            RoamingRoots = roamingRoots,
            MissingBrowsers = missing.ToList(),
            EmptyExplanation = all.Count == 0
                ? BuildEmptyExplanation(infos, missing, chrome, edge, firefox)
                : ""
        };

        AppLog.Info($"scan done cookies={all.Count} profiles={infos.Count} missing={string.Join(",", missing)}");
        return result;
    }

    internal static string BuildEmptyExplanation(
        IReadOnlyList<ProfileScanInfo> profiles,
        IReadOnlyList<string> missingBrowsers,
        bool chrome,
        bool edge,
        bool firefox)
    {
        // Only the scanned browsers count: one that runs but was not scanned explains nothing here.
        var running = BrowserProcess.RunningKinds().Where(k => profiles.Any(p => p.Kind == k)).ToList();
        // Distinct keeps one name per kind, so two locked Edge profiles yield "Edge" once.
        var lockedBrowsers = profiles.Where(p => p.Locked)
            .Select(p => p.Kind.ToString())
            .Distinct()
            .ToList();

        // Every profile is named, since the explanation is only built when all of them yielded
        // nothing.
        var profileNames = profiles
            .Select(p => $"{p.Kind} / {p.Name}")
            .ToList();

        // Enabled browsers in fixed order; used only when no profile was found and the locator
        // reported no missing folders.
        var wanted = new List<string>();
        if (chrome)
        {
            wanted.Add("Chrome");
        }

        if (edge)
        {
            wanted.Add("Edge");
        }

        if (firefox)
        {
            wanted.Add("Firefox");
        }

        // The checks run in order: no profiles, then locked or running, then an existing but empty
        // database, then no database file at all.
        if (profiles.Count == 0)
        {
            var missingList = missingBrowsers.Count > 0
                ? string.Join(", ", missingBrowsers)
                : string.Join(", ", wanted);
            return $"No cookie files were found for {missingList} under this Windows user profile. " +
                   "Open the browser once so it creates a profile, close it, then click Scan cookies. " +
                   "Cookie Cleaner looks in your real AppData folders (not a Store sandbox).";
        }

        // Also fires when no profile was flagged locked but some scanned browser is running and
        // every profile has a database with zero cookies.
        if (lockedBrowsers.Count > 0
            || (running.Count > 0 && profiles.All(p => p.Cookies == 0 && p.DbExists)))
        {
            // Locked kinds win over merely running ones; e.g. a locked Edge profile with Chrome
            // also running gives "Edge".
            var who = lockedBrowsers.Count > 0
                ? string.Join(" and ", lockedBrowsers)
                : string.Join(" and ", running);
            return $"{who} is running and its cookie file is locked (Windows 11 often keeps Edge in the background). " +
                   "Close the browser with the button above — fully quit it, not just the window — then click Scan cookies. " +
                   "This is not an empty product: the list fills when the cookie file can be read.";
        }

        // At least one profile has a database file, yet nothing was read from it and no lock was
        // detected.
        if (profiles.Any(p => p.DbExists))
        {
            return $"Found {string.Join(", ", profileNames)} but the cookie database is empty. " +
                   "Visit a website in that browser so it writes cookies, close the browser, then Scan cookies again.";
        }

        // Reached when no scanned profile has a cookie database file.
        return $"Found {string.Join(", ", profileNames)} but no Cookies file exists yet. " +
               "Open the browser, visit a site, close it, then click Scan cookies.";
    }
}
