/*
 * Deletes a list of cookie rows in two ways. For Chrome and Edge while they are running, it asks
 * ChromiumCdp to delete the rows' hosts in the live browser. It then deletes the rows from disk
 * through CookieStore, keeping a backup. The counts from both ways and notes for the user go into
 * one LiveDeleteResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CookieCleaner.Models;

namespace CookieCleaner.Services;

internal static class LiveDelete
{
    public static LiveDeleteResult Run(IReadOnlyList<CookieEntry> targets)
    {
        var notes = new List<string>();
        int live = 0;
        // Hosts are deduplicated without regard to case and empty ones are dropped, so "A.com" and
        // "a.com" give one live request. With no hosts, both live steps are skipped.
        var hosts = targets
            .Select(t => t.NormalizedHost)
            .Where(h => h.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        AppLog.Info($"LiveDelete hosts={hosts.Count} rows={targets.Count} chromeRunning={BrowserProcess.IsRunning(BrowserKind.Chrome)}");

        if (BrowserProcess.IsRunning(BrowserKind.Chrome) && hosts.Count > 0)
        {
            live += ChromiumCdp.DeleteHosts(BrowserKind.Chrome, hosts);
            // live is still zero before this call, so here it holds Chrome's count alone.
            notes.Add(live > 0
                ? "Chrome stayed open; cleared via live DevTools."
                : "Chrome stayed open (no DevTools port — disk delete only).");
        }

        if (BrowserProcess.IsRunning(BrowserKind.Edge) && hosts.Count > 0)
        {
            // A separate count is needed because live may already include Chrome's rows.
            int edgeLive = ChromiumCdp.DeleteHosts(BrowserKind.Edge, hosts);
            live += edgeLive;
            notes.Add(edgeLive > 0
                ? "Edge stayed open; cleared via live DevTools."
                : "Edge stayed open (no DevTools port — disk delete only).");
        }

        int disk = 0;
        try
        {
            // The disk delete runs even after a live delete. A failure becomes a note and leaves
            // disk at 0, which can trigger the locked-file note below.
            disk = CookieStore.Delete(targets, backup: true);
            AppLog.Info($"LiveDelete disk rows={disk}");
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "LiveDelete disk");
            notes.Add($"Disk: {ex.Message}");
        }

        if (disk == 0 && live == 0 && BrowserProcess.IsRunning(BrowserKind.Chrome))
        {
            notes.Add("Chrome Default cookie file is locked. Live DevTools was not available. "
                      + "Chrome was not closed. Refresh the site, or use the Close Chrome button only if you want a full disk wipe.");
        }

        return new LiveDeleteResult(disk, live, notes);
    }
}
