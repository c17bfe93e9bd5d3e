/*
 * Checks whether Chrome, Edge or Firefox is running, by executable name, and asks them to close
 * without killing them. IsRunning and RunningKinds take a snapshot of the matching processes.
 * Close asks each process that has a main window to close it, then polls IsRunning until the
 * browser is gone or a deadline passes, and returns a message that describes the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CookieCleaner.Models;

namespace CookieCleaner.Services;

/// <summary>
/// Whole-browser quit: asks every process of that browser kind to close, across all profiles.
/// </summary>
static class BrowserProcess
{
    public static bool IsRunning(BrowserKind kind)
    {
        // Each poll makes new Process objects; they are disposed at once so their handles go.
        var procs = GetMainProcesses(kind).ToList();
        foreach (var p in procs)
            p.Dispose();
        // The list still holds its entries after disposal, so the count is unaffected.
        return procs.Count > 0;
    }

    public static IReadOnlyList<BrowserKind> RunningKinds() =>
        new[] { BrowserKind.Chrome, BrowserKind.Edge, BrowserKind.Firefox }
            .Where(IsRunning)
            .ToList();

    /// <summary>Returns a user-facing result message (always describes real outcome).</summary>
    public static string Close(BrowserKind kind)
    {
        var procs = GetMainProcesses(kind).ToList();
        if (procs.Count == 0)
            return $"{kind} is already closed.";

        foreach (var p in procs)
        {
            try
            {
                // Processes without a window are not signalled. The poll below still waits for
                // them, since IsRunning counts every process with the name.
                if (p.MainWindowHandle != IntPtr.Zero)
                    p.CloseMainWindow();
            }
            catch { }
            p.Dispose();
        }

        // Polls every 250 ms for up to 8 seconds, about 32 checks. The check after the loop
        // catches an exit during the last sleep.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < deadline)
        {
            if (!IsRunning(kind))
                return $"Closed {kind}.";
            System.Threading.Thread.Sleep(250);
        }

        if (!IsRunning(kind))
            return $"Closed {kind}.";

        return $"{kind} is still running. Close its windows, then try again. Do not force-kill — you can lose unsaved tabs.";
    }

    static IEnumerable<Process> GetMainProcesses(BrowserKind kind)
    {
        // An unknown kind maps to no names, so it never reads as running and Close reports it as
        // already closed.
        var names = kind switch
        {
            BrowserKind.Chrome => new[] { "chrome" },
            BrowserKind.Edge => new[] { "msedge" },
            BrowserKind.Firefox => new[] { "firefox" },
            _ => Array.Empty<string>()
        };

        foreach (var name in names)
            foreach (var p in Process.GetProcessesByName(name))
                yield return p;
    }
}
