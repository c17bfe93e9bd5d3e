/*
 * Uninstalls the per-user copy of the app. After an optional Yes/No prompt it closes other
 * windowed instances, then removes the Start menu shortcut and the uninstall registry key through
 * ArpProduct. It then deletes every file under the install folder except the running executable,
 * and hands the folder itself to a delayed command-shell removal. Run returns 0 when the steps
 * finish, 1602 when the prompt is declined and 1603 when a step throws. Failed deletions of single
 * files are ignored, so 0 does not mean every file is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using CookieCleaner.Services;

namespace CookieCleaner;

internal static class AppUninstall
{
    public static int Run(bool silent)
    {
        if (!silent)
        {
            var answer = MessageBox.Show(
                "Uninstall Cookie Cleaner from this PC?\n\n" +
                "Windows Settings → Apps will no longer list it.\n" +
                "The Start menu shortcut is removed.\n\n" +
                "Cookie backups under %LocalAppData%\\CookieCleaner are kept.",
                "Uninstall Cookie Cleaner",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                return 1602;
            }
        }

        try
        {
            // Runs first so that other instances release files in the install folder before those
            // files are deleted.
            CloseOtherGui();
            ArpProduct.RemoveStartMenuShortcut();
            ArpProduct.RemoveArp();

            var dir = ArpProduct.InstallDir;
            if (Directory.Exists(dir))
            {
                try
                {
                    foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        // The running executable is skipped because Windows does not let it be
                        // deleted while it runs. The delayed rmdir below is left to remove it.
                        if (IsSelf(file))
                        {
                            continue;
                        }
                        try { File.Delete(file); } catch { }
                    }
                }
                catch
                {
                }

                ArpProduct.ScheduleDeleteDirectory(dir);
            }

            return 0;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "uninstall");
            if (!silent)
            {
                MessageBox.Show(
                    $"Could not uninstall Cookie Cleaner.\n\n{ex.Message}",
                    "Uninstall Cookie Cleaner",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return 1603;
        }
    }

    private static bool IsSelf(string path)
    {
        try
        {
            var me = Environment.ProcessPath;
            // Compares full paths case-insensitively. If the process path is unknown or
            // normalizing a path throws, no file counts as the running executable.
            return me != null &&
                   string.Equals(
                       Path.GetFullPath(path),
                       Path.GetFullPath(me),
                       StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void CloseOtherGui()
    {
        foreach (var proc in Process.GetProcessesByName("CookieCleaner"))
        {
            if (proc.Id == Environment.ProcessId)
            {
                continue;
            }
            try
            {
                if (proc.MainWindowHandle == IntPtr.Zero)
                {
                    continue;
                }
                proc.CloseMainWindow();
                // Waits at most four seconds per process. A window that ignores the close request
                // is left running, and the uninstall continues anyway.
                proc.WaitForExit(4000);
            }
            catch
            {
            }
        }
    }
}
