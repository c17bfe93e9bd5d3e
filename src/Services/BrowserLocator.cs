/*
 * Lists browser profiles and their cookie database paths by probing fixed folders under each
 * candidate local and roaming app data root. Chromium profiles come from scanning the subfolders
 * of User Data. Firefox profiles come from profiles.ini first and then from a scan of the Profiles
 * folder. AddUnique drops repeats by browser kind and cookie path, so these sources merge. A
 * cookie path can be returned even when no file exists there. MissingBrowserFolders checks the
 * same folders to report selected browsers that have no data at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CookieCleaner.Models;

namespace CookieCleaner.Services;

/// <summary>
/// Finds Chrome, Edge and Firefox cookie stores for the local user. No admin needed.
/// </summary>
static class BrowserLocator
{
    /// <summary>
    /// Uses the current user's candidate roots from UserPaths, and the overload below takes the
    /// roots explicitly.
    /// </summary>
    public static IReadOnlyList<BrowserProfile> Find(bool chrome, bool edge, bool firefox) =>
        Find(chrome, edge, firefox, UserPaths.LocalAppDataCandidates(), UserPaths.RoamingAppDataCandidates());

    public static IReadOnlyList<BrowserProfile> Find(
        bool chrome,
        bool edge,
        bool firefox,
        IEnumerable<string> localAppDataRoots,
        IEnumerable<string> roamingAppDataRoots)
    {
        var list = new List<BrowserProfile>();
        // Each root sequence is enumerated once, even though the Chrome and Edge loops both walk
        // the local roots.
        var locals = localAppDataRoots.ToList();
        var roamings = roamingAppDataRoots.ToList();

        // Results come in the order Chrome, Edge, Firefox, with each browser's roots in the order
        // given.
        if (chrome)
            foreach (var local in locals)
                AddChromium(list, BrowserKind.Chrome, Path.Combine(local, "Google", "Chrome", "User Data"));

        if (edge)
            foreach (var local in locals)
                AddChromium(list, BrowserKind.Edge, Path.Combine(local, "Microsoft", "Edge", "User Data"));

        if (firefox)
            foreach (var roaming in roamings)
                AddFirefox(list, roaming);

        return list;
    }

    public static IReadOnlyList<string> MissingBrowserFolders(
        bool chrome,
        bool edge,
        bool firefox,
        IEnumerable<string> localAppDataRoots,
        IEnumerable<string> roamingAppDataRoots)
    {
        var missing = new List<string>();
        var locals = localAppDataRoots.ToList();
        var roamings = roamingAppDataRoots.ToList();

        // A browser counts as missing only when no root has its folder. For Firefox, either
        // profiles.ini or the Profiles folder is enough. Names come back in the order Chrome,
        // Edge, Firefox.
        if (chrome && !locals.Any(l => Directory.Exists(Path.Combine(l, "Google", "Chrome", "User Data"))))
            missing.Add("Chrome");
        if (edge && !locals.Any(l => Directory.Exists(Path.Combine(l, "Microsoft", "Edge", "User Data"))))
            missing.Add("Edge");
        if (firefox && !roamings.Any(r =>
                File.Exists(Path.Combine(r, "Mozilla", "Firefox", "profiles.ini")) ||
                Directory.Exists(Path.Combine(r, "Mozilla", "Firefox", "Profiles"))))
            missing.Add("Firefox");

        return missing;
    }

    static void AddChromium(List<BrowserProfile> list, BrowserKind kind, string userData)
    {
        if (!Directory.Exists(userData)) return;

        // Enumerate all directories and filter them, rather than using a search pattern.
        IEnumerable<string> dirs;
        // An access or I/O error skips this browser for this root only, so the rest of the search
        // still runs.
        try { dirs = Directory.GetDirectories(userData); }
        catch (Exception ex)
        {
            AppLog.Warn("enumerate " + kind + " User Data: " + ex.Message);
            return;
        }

        foreach (var profileDir in dirs)
        {
            var name = Path.GetFileName(profileDir);
            if (!IsChromiumProfileDir(profileDir, name)) continue;

            var cookieDb = ResolveChromiumCookieDb(profileDir);
            AddUnique(list, new BrowserProfile
            {
                Kind = kind,
                DisplayName = ReadChromiumProfileName(profileDir, name),
                ProfileDir = profileDir,
                CookieDbPath = cookieDb,
            });
        }
    }

    /// <summary>
    /// Name rules come before file markers. System Profile, Guest Profile and Snapshot* folders are
    /// excluded even if they hold cookies. Default and "Profile N" are accepted even when empty.
    /// Any other folder counts only if it holds a cookie database or Preferences.
    /// </summary>
    static bool IsChromiumProfileDir(string dir, string name)
    {
        if (string.Equals(name, "System Profile", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(name, "Guest Profile", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.StartsWith("Snapshot", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)) return true;

        // Active profile markers
        if (File.Exists(Path.Combine(dir, "Network", "Cookies"))) return true;
        if (File.Exists(Path.Combine(dir, "Cookies"))) return true;
        if (File.Exists(Path.Combine(dir, "Preferences"))) return true;
        return false;
    }

    /// <summary>Chrome 96+ moved cookies from Profile/Cookies to Profile/Network/Cookies.</summary>
    internal static string ResolveChromiumCookieDb(string profileDir)
    {
        var network = Path.Combine(profileDir, "Network", "Cookies");
        var legacy = Path.Combine(profileDir, "Cookies");
        // When both databases exist, the Network one is used.
        if (File.Exists(network)) return network;
        if (File.Exists(legacy)) return legacy;

        // Otherwise fall back to the canonical Network path.
        return network;
    }

    /// <summary>
    /// Returns the folder name, or "folder (name)" when Preferences gives a different name, e.g.
    /// "Profile 1 (Work)". Any read error falls back to the folder name.
    /// </summary>
    static string ReadChromiumProfileName(string profileDir, string folderName)
    {
        try
        {
            var prefs = Path.Combine(profileDir, "Preferences");
            if (!File.Exists(prefs)) return folderName;
            var text = File.ReadAllText(prefs);
            var name = ExtractJsonString(text, "name");
            if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, folderName, StringComparison.OrdinalIgnoreCase))
                return folderName + " (" + name + ")";
        }
        catch { }
        return folderName;
    }

    /// <summary>Tiny targeted read so we avoid fragile gigantic Preferences parsers.</summary>
    static string? ExtractJsonString(string json, string key)
    {
        // Takes the first quoted occurrence of the key anywhere in the text, then the text between
        // the next two double quotes after the colon, e.g. {"name": "Work"} gives Work. It returns
        // null if any marker is missing.
        var needle = "\"" + key + "\"";
        var i = json.IndexOf(needle, StringComparison.Ordinal);
        if (i < 0) return null;
        var colon = json.IndexOf(':', i + needle.Length);
        if (colon < 0) return null;
        var start = json.IndexOf('"', colon + 1);
        if (start < 0) return null;
        var end = json.IndexOf('"', start + 1);
        if (end < 0) return null;
        return json[(start + 1)..end];
    }

    static void AddFirefox(List<BrowserProfile> acc, string roamingAppData)
    {
        var root = Path.Combine(roamingAppData, "Mozilla", "Firefox");
        var ini = Path.Combine(root, "profiles.ini");

        // profiles.ini lists the registered profiles.
        if (File.Exists(ini))
        {
            // An unreadable profiles.ini is logged, and the folder scan below still runs.
            try { ReadFirefoxIni(acc, root, ini); }
            catch (Exception ex) { AppLog.Warn("profiles.ini: " + ex.Message); }
        }

        // Fallback when profiles.ini is missing or incomplete.
        var profilesRoot = Path.Combine(root, "Profiles");
        if (!Directory.Exists(profilesRoot)) return;
        try
        {
            // Every subfolder is added without checking for cookies.sqlite. A folder already
            // listed in profiles.ini, e.g. Path=Profiles/abc.default, has the same cookie path, so
            // AddUnique keeps the earlier entry and its ini name.
            foreach (var dir in Directory.GetDirectories(profilesRoot))
            {
                var cookieDb = Path.Combine(dir, "cookies.sqlite");
                AddUnique(acc, new BrowserProfile
                {
                    Kind = BrowserKind.Firefox,
                    DisplayName = Path.GetFileName(dir),
                    ProfileDir = dir,
                    CookieDbPath = cookieDb,
                });
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("enumerate Firefox Profiles: " + ex.Message);
        }
    }

    static void ReadFirefoxIni(List<BrowserProfile> acc, string root, string ini)
    {
        // State for the current section. Flush turns it into a profile at each new header and at
        // the end of the file.
        string? currentName = null;
        string? currentPath = null;
        bool currentRelative = true;

        void Flush()
        {
            // A section with no Path key adds nothing.
            if (string.IsNullOrWhiteSpace(currentPath)) return;
            // A relative path such as Profiles/abc.default becomes <root>\Profiles\abc.default,
            // while IsRelative=0 uses the path as written.
            var full = currentRelative
                ? Path.Combine(root, currentPath.Replace('/', Path.DirectorySeparatorChar))
                : currentPath;
            var cookieDb = Path.Combine(full, "cookies.sqlite");
            AddUnique(acc, new BrowserProfile
            {
                Kind = BrowserKind.Firefox,
                DisplayName = string.IsNullOrWhiteSpace(currentName) ? Path.GetFileName(full) : currentName,
                ProfileDir = full,
                CookieDbPath = cookieDb,
            });
        }

        foreach (var raw in File.ReadAllLines(ini))
        {
            var line = raw.Trim();
            // A header first flushes the previous section and then clears its state.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                Flush();
                currentName = null;
                currentPath = null;
                currentRelative = true;
                continue;
            }
            var eq = line.IndexOf('=');
            // Skips lines that have no '=' or nothing before it.
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var val = line[(eq + 1)..].Trim();
            if (key.Equals("Name", StringComparison.OrdinalIgnoreCase)) currentName = val;
            else if (key.Equals("Path", StringComparison.OrdinalIgnoreCase)) currentPath = val;
            else if (key.Equals("IsRelative", StringComparison.OrdinalIgnoreCase))
                currentRelative = val != "0";
        }
        // The last section has no header after it, so it is flushed here.
        Flush();
    }

    /// <summary>
    /// Duplicates are matched on kind plus case-insensitive cookie path, and the first entry added
    /// is the one kept.
    /// </summary>
    static void AddUnique(List<BrowserProfile> list, BrowserProfile profile)
    {
        foreach (var existing in list)
        {
            if (string.Equals(existing.CookieDbPath, profile.CookieDbPath, StringComparison.OrdinalIgnoreCase) &&
                existing.Kind == profile.Kind)
                return;
        }
        list.Add(profile);
    }
}
