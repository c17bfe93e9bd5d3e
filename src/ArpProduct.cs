/*
 * Manages the app's per-user entry in the Windows installed-apps list and its Start menu shortcut.
 * It derives the install folder under local app data and writes and reads the uninstall key under
 * HKEY_CURRENT_USER. During uninstall it removes the key, the shortcut and the folder.
 * ReadInstalledVersion and EstimateSizeKb turn failures into null or 0, while WriteArp, RemoveArp
 * and RemoveStartMenuShortcut let exceptions reach the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace CookieCleaner;

/// <summary>
/// Windows "Installed apps" / Add or Remove Programs (per-user registration, no elevation).
/// </summary>
internal static class ArpProduct
{
    public const string DisplayName = "Cookie Cleaner";
    public const string Publisher = "Galnozo";
    public const string UninstallKeyName = "CookieCleaner";
    public const string UninstallSubKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKeyName;
    public const string HelpUrl = "https://downloads.galnozo.example/cookie-cleaner/docs/privacy.html";
    public const string StartMenuLinkName = "Cookie Cleaner.lnk";

    /// <summary>
    /// Resolves to %LocalAppData%\Programs\CookieCleaner and is recomputed on every access.
    /// </summary>
    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        UninstallKeyName);

    public static string InstallExe => Path.Combine(InstallDir, "CookieCleaner.exe");

    public static string ProductVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}"
            : "1.0.2";

    /// <summary>
    /// Returns null when the key or value is missing, when the value is not a string, or when the
    /// registry read throws.
    /// </summary>
    public static string? ReadInstalledVersion()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallSubKey);
            return key?.GetValue("DisplayVersion") as string;
        }
        catch
        {
            return null;
        }
    }

    public static void WriteArp(string installDir, string exePath)
    {
        // CreateSubKey also opens an existing key, so running this again overwrites the values in
        // place.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallSubKey, writable: true)
            ?? throw new InvalidOperationException("Could not create Add or Remove Programs uninstall key.");

        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        key.SetValue("DisplayName", DisplayName, RegistryValueKind.String);
        key.SetValue("Publisher", Publisher, RegistryValueKind.String);
        key.SetValue("DisplayVersion", ProductVersion, RegistryValueKind.String);
        key.SetValue("InstallLocation", installDir, RegistryValueKind.String);
        key.SetValue("DisplayIcon", exePath, RegistryValueKind.String);
        key.SetValue("UninstallString", $"\"{exePath}\" --uninstall", RegistryValueKind.String);
        key.SetValue("QuietUninstallString", $"\"{exePath}\" --uninstall --silent", RegistryValueKind.String);
        key.SetValue("HelpLink", HelpUrl, RegistryValueKind.String);
        key.SetValue("URLInfoAbout", HelpUrl, RegistryValueKind.String);
        // These flags hide the Modify and Repair options, leaving only Uninstall.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The size is measured from the folder's current contents, so the files must already be
        // copied.
        key.SetValue("EstimatedSize", EstimateSizeKb(installDir), RegistryValueKind.DWord);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
        key.SetValue("VersionMajor", version?.Major ?? 1, RegistryValueKind.DWord);
        key.SetValue("VersionMinor", version?.Minor ?? 0, RegistryValueKind.DWord);
        key.SetValue("Comments", "Delete specific cookies in Chrome, Firefox, and Edge.", RegistryValueKind.String);
    }

    public static void RemoveArp()
    {
        using var parent = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
            writable: true);
        if (parent == null)
        {
            return;
        }

        // A missing key is not an error, so a repeated uninstall still succeeds.
        parent.DeleteSubKeyTree(UninstallKeyName, throwOnMissingSubKey: false);
    }

    public static void RemoveStartMenuShortcut()
    {
        var lnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            StartMenuLinkName);
        if (File.Exists(lnk))
        {
            File.Delete(lnk);
        }
    }

    /// <summary>
    /// Sums file sizes recursively, skips files it cannot read, and truncates to whole KB, so
    /// 5,000,000 bytes gives 4882. Totals above int.MaxValue clamp to that value, and a missing
    /// folder or a failed enumeration gives 0.
    /// </summary>
    public static int EstimateSizeKb(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
            {
                return 0;
            }

            long bytes = 0;
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    bytes += new FileInfo(file).Length;
                }
                catch
                {
                }
            }

            var kb = bytes / 1024;
            return (int)Math.Min(int.MaxValue, kb);
        }
        catch
        {
            return 0;
        }
    }

    public static void ScheduleDeleteDirectory(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return;
        }

        // Removes double quotes so the path cannot close the quoted rmdir argument early.
        var safe = dir.Replace("\"", "");
        // Not waited on. Pinging localhost twice adds about a second of delay, so the caller can
        // exit and release its executable before rmdir /s /q removes the whole tree.
        _ = Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c ping 127.0.0.1 -n 2 > nul & rmdir /s /q \"{safe}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }
}
