/*
 * Produces the app's command results as DTOs: status, a per-site cookie summary, browser closing,
 * and deletion of one site's cookies. Clean requires confirm=true and reduces its input to a
 * single domain. It optionally closes the selected running browsers, collects exactly matching
 * cookies from every located profile, and hands them to LiveDelete, folding its notes into the
 * error list. Scan matches more loosely than Clean, by substring or domain match rather than host
 * equality.
 */
using CookieCleaner.Models;

namespace CookieCleaner.Services;

internal static class CookieCommands
{
    /// <summary>
    /// Reports the same port constant as LocalApiServer.
    /// </summary>
    public const int DefaultPort = LocalApiServer.Port;

    public static StatusDto Status()
    {
        var running = BrowserProcess.RunningKinds().Select(k => k.ToString()).ToArray();
        var profiles = BrowserLocator.Find(true, true, true).Select(p => new ProfileDto(p.Kind.ToString(), p.DisplayName, p.CookieDbExists)).ToArray();
        // Version is the assembly's major.minor.build, falling back to a fixed string when the
        // assembly has none.
        return new StatusDto(true, "Cookie Cleaner", typeof(CookieCommands).Assembly.GetName().Version?.ToString(3) ?? "1.0.2", DefaultPort, running, profiles);
    }

    public static ScanDto Scan(bool chrome = true, bool edge = true, bool firefox = true, string? query = null)
    {
        var raw = CookieScan.Run(chrome, edge, firefox);
        // Per-profile failures appear as "Kind / Name: message". The empty-result explanation is
        // added only when no cookies were found at all.
        var errors = raw.Profiles.Where(p => p.Error is not null).Select(p => $"{p.Kind} / {p.Name}: {p.Error}").ToList();
        if (raw.Cookies.Count == 0 && raw.EmptyExplanation.Length > 0)
            errors.Add(raw.EmptyExplanation);
        var cookies = raw.Cookies;
        // A blank query skips filtering. Otherwise the URL or domain is reduced first, and a
        // cookie is kept if its normalized host contains that domain or HostMatchesDomain accepts
        // it.
        var domain = string.IsNullOrWhiteSpace(query) ? "" : DomainMatch.ExtractDomain(query!);
        if (domain.Length > 0)
            cookies = cookies.Where(c =>
                c.NormalizedHost.Contains(domain, StringComparison.OrdinalIgnoreCase)
                || DomainMatch.HostMatchesDomain(c.Host, domain)).ToList();

        // Cookies with an empty normalized host are skipped. The rest are grouped
        // case-insensitively, with totals, expired and auth-like counts, and sorted distinct
        // browser names. Sites are sorted by cookie count descending, then by host.
        var sites = cookies
            .Where(c => c.NormalizedHost.Length > 0)
            .GroupBy(c => c.NormalizedHost, StringComparer.OrdinalIgnoreCase)
            .Select(g => new SiteDto(
                g.Key,
                g.Count(),
                g.Count(x => x.IsExpired),
                g.Count(x => x.IsAuthLike),
                g.Select(x => x.Browser.ToString()).Distinct().OrderBy(s => s).ToArray()))
            .OrderByDescending(s => s.Cookies)
            .ThenBy(s => s.Host)
            .ToList();

        return new ScanDto
        {
            Cookies = cookies.Count,
            Sites = sites.Count,
            List = sites,
            Errors = errors
        };
    }

    /// <summary>
    /// Close is called for every selected kind without checking whether it is running. The running
    /// list is read afterwards, so callers can see what is still open.
    /// </summary>
    public static CloseDto CloseBrowsers(bool chrome = true, bool edge = true, bool firefox = true)
    {
        var actions = new List<string>();
        if (chrome) actions.Add(BrowserProcess.Close(BrowserKind.Chrome));
        if (edge) actions.Add(BrowserProcess.Close(BrowserKind.Edge));
        if (firefox) actions.Add(BrowserProcess.Close(BrowserKind.Firefox));
        var running = BrowserProcess.RunningKinds().Select(k => k.ToString()).ToArray();
        return new CloseDto(actions, running);
    }

    public static CleanDto Clean(
        string domain,
        bool chrome = true,
        bool edge = true,
        bool firefox = true,
        bool closeBrowsers = false,
        bool expiredOnly = false,
        bool authLike = false,
        bool confirm = false)
    {
        // Without confirm nothing is read or deleted, though the extracted domain is still echoed
        // back.
        if (!confirm)
            return new CleanDto(false, 0, DomainMatch.ExtractDomain(domain), [], "Set confirm=true to delete.");

        var target = DomainMatch.ExtractDomain(domain);
        if (target.Length == 0)
            return new CleanDto(false, 0, "", [], "Need a domain or URL.");

        var actions = new List<string>();
        if (closeBrowsers)
        {
            AppLog.Warn("closeBrowsers=true requested — user opt-in only");
            var kinds = new List<BrowserKind>();
            if (chrome) kinds.Add(BrowserKind.Chrome);
            if (edge) kinds.Add(BrowserKind.Edge);
            if (firefox) kinds.Add(BrowserKind.Firefox);
            // Only selected kinds that are currently running are closed, and each close result is
            // returned in actions.
            foreach (var kind in kinds.Where(BrowserProcess.IsRunning))
                actions.Add(BrowserProcess.Close(kind));
        }

        var matchedCookies = new List<CookieEntry>();
        var errors = new List<string>();

        foreach (var profile in BrowserLocator.Find(chrome, edge, firefox))
        {
            try
            {
                foreach (var cookie in CookieStore.List(profile))
                {
                    // Uses exact case-insensitive host equality, so "a.example.com" is not removed
                    // for target "example.com". Both flags narrow the match further when set.
                    if (!string.Equals(cookie.NormalizedHost, target, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (expiredOnly && !cookie.IsExpired) continue;
                    if (authLike && !cookie.IsAuthLike) continue;
                    matchedCookies.Add(cookie);
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{profile.Kind} / {profile.DisplayName}: {ex.Message}");
            }
        }

        var live = LiveDelete.Run(matchedCookies);
        errors.AddRange(live.Notes);

        // With 3 matches but 0 disk rows and 0 cleared origins, ok is false. With no matches it is
        // true.
        var ok = live.DiskDeleted > 0 || live.CdpOrigins > 0 || matchedCookies.Count == 0;
        var message = matchedCookies.Count == 0
            ? (errors.Count == 0 ? "No matching cookies." : string.Join("; ", errors))
            : $"Deleted {live.DiskDeleted} cookie row(s) on disk"
              + (live.CdpOrigins > 0 ? $", live-cleared {live.CdpOrigins} origin(s)" : "")
              + $". Chrome was not closed. {string.Join(" ", live.Notes)}";
        return new CleanDto(ok, live.DiskDeleted, target, actions, message);
    }
}
