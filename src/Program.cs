/*
 * Picks one run mode from the command line: a stdio server with --mcp, uninstall, install, a
 * headless scan with --scan, or the single-instance WinForms GUI. Crash handlers are hooked first,
 * so exceptions on the UI thread, on other threads or escaping Main all reach ShowCrash, which
 * logs through Log and shows a dialog. Each launch tries to append a line to boot.log before
 * branching. The GUI holds a named mutex while it runs, and a later launch that cannot take it
 * tries to bring the existing window forward instead.
 */
using System;
using System.IO;
using System.Threading;
using CookieCleaner.Services;

namespace CookieCleaner;

static class Program
{
    /// <summary>
    /// WinForms needs a single-threaded apartment for its UI, including the message boxes shown on
    /// a crash.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process, so the handler on the next line can report them.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
        System.Windows.Forms.Application.ThreadException += (_, e) => ShowCrash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is typed as object, so a thrown value that is not an Exception is
            // not reported.
            if (e.ExceptionObject is Exception ex)
                ShowCrash(ex);
        };
        try
        {
            // Boot logging is best effort: any I/O failure is swallowed so startup goes on.
            // Arguments are joined with '|', e.g. --scan x gives args=[--scan|x].
            try
            {
                var bootLog = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CookieCleaner", "boot.log");
                Directory.CreateDirectory(Path.GetDirectoryName(bootLog)!);
                File.AppendAllText(
                    bootLog,
                    DateTime.Now.ToString("u") + " pid=" + Environment.ProcessId + " args=[" + string.Join("|", args) + "]\n");
            }
            catch { }
            // --mcp must match exactly, ignoring case only, unlike install and uninstall, which
            // also accept leading - or /. This branch returns before FreeConsole is called.
            if (Array.Exists(args, a => string.Equals(a, "--mcp", StringComparison.OrdinalIgnoreCase)))
            {
                McpStdioServer.Run();
                return;
            }

            // Uninstall is tested before install, so it wins when both are given, and its result
            // becomes the exit code.
            if (IsUninstall(args))
            {
                ApplicationConfiguration.Initialize();
                Environment.ExitCode = AppUninstall.Run(IsSilent(args));
                return;
            }

            // Accepts install, -install, --install or /install in any case, with surrounding
            // spaces trimmed.
            if (Array.Exists(args, a => string.Equals(a.Trim().TrimStart('-', '/'), "install", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.ExitCode = Install();
                return;
            }

            // Detaches from any console the process was started from; modes after this point do
            // not use it, and a failure is ignored.
            try { FreeConsole(); } catch { }

            // The scan runs without taking the GUI mutex, so it works while a GUI is open.
            if (Array.Exists(args, a => string.Equals(a, "--scan", StringComparison.OrdinalIgnoreCase)))
            {
                HeadlessScan();
                return;
            }

            // initiallyOwned is true, so the first instance holds the mutex until this using scope
            // ends after Application.Run returns.
            using var mutex = new Mutex(true, GuiMutexName, out var createdNew);
            if (!createdNew)
            {
                // Never fall through to MCP — a second instance must not bind :17321
                // or replace the real GUI / token.
                if (ActivateExistingGui())
                    return;

                // Reached when the mutex is held but no other process of this name has a main
                // window, e.g. one that is still starting.
                AppLog.Warn("GUI mutex held and no window found — exit (do not bind :17321 or touch Grok MCP)");
                return;
            }

            ApplicationConfiguration.Initialize();
            AppLog.Info("GUI start pid=" + Environment.ProcessId);
            System.Windows.Forms.Application.Run(new MainForm());
            AppLog.Info("GUI exit pid=" + Environment.ProcessId);
        }
        catch (Exception ex)
        {
            // Exceptions thrown synchronously by whichever mode ran are logged and shown instead
            // of ending the process silently.
            ShowCrash(ex);
        }
    }

    /// <summary>
    /// Matches uninstall or remove in any case after trimming spaces and leading - or / characters,
    /// e.g. " --Remove".
    /// </summary>
    static bool IsUninstall(string[] args) =>
        Array.Exists(args, a => string.Equals(a.Trim().TrimStart('-', '/'), "uninstall", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(a.Trim().TrimStart('-', '/'), "remove", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Copies the files beside the running exe into the install folder, unless it already runs
    /// from there, and registers the app for uninstall. Returns 0, or 1603 on failure as uninstall
    /// does.
    /// </summary>
    static int Install()
    {
        try
        {
            // BaseDirectory ends in a separator, and trimming it lets the comparison below work
            // and makes from.Length + 1 skip exactly that separator. E.g. from C:\app, the file
            // C:\app\sub\a.dll is copied to sub\a.dll under the install folder.
            var from = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var to = Path.GetFullPath(ArpProduct.InstallDir);
            if (!string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
                {
                    var dest = Path.Combine(to, file.Substring(from.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // Existing files are replaced. A locked file throws, and then install returns
                    // 1603 with the files copied so far left in place.
                    File.Copy(file, dest, overwrite: true);
                }
            }
            ArpProduct.WriteArp(to, ArpProduct.InstallExe);
            AppLog.Info("installed " + ArpProduct.ProductVersion + " to " + to);
            return 0;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "install");
            return 1603;
        }
    }

    /// <summary>
    /// Any one match, in any case, turns on silent mode.
    /// </summary>
    static bool IsSilent(string[] args) =>
        Array.Exists(args, a => string.Equals(a.Trim().TrimStart('-', '/'), "S", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(a.Trim().TrimStart('-', '/'), "silent", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(a.Trim().TrimStart('-', '/'), "quiet", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(a.Trim().TrimStart('-', '/'), "q", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The Local\ prefix limits the mutex to the current logon session, so each session can run its
    /// own GUI.
    /// </summary>
    internal const string GuiMutexName = "Local\\Galnozo_CookieCleaner_GUI";

    /// <summary>
    /// ShowWindow command that restores a minimized or maximized window.
    /// </summary>
    const int SwRestore = 9;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool FreeConsole();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr hWnd);

    /// <summary>
    /// Finds a running GUI instance by process name and brings its main window to the front.
    /// </summary>
    static bool ActivateExistingGui()
    {
        // Matches by process name only, and skips the current process.
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("CookieCleaner"))
        {
            if (process.Id == Environment.ProcessId)
                continue;

            try
            {
                // Processes without a top-level window, such as a headless --scan or --mcp run,
                // have a zero handle and are passed over.
                var hwnd = process.MainWindowHandle;
                if (hwnd == IntPtr.Zero)
                    continue;

                if (IsIconic(hwnd))
                    ShowWindow(hwnd, SwRestore);

                ShowWindow(hwnd, SwRestore);
                SetForegroundWindow(hwnd);
                AppLog.Info("second launch — activated existing GUI pid=" + process.Id);
                // The first process that has a window ends the search, and any later matches are
                // not looked at.
                return true;
            }
            catch (Exception ex)
            {
                // Reading the handle can throw, e.g. if the process exited in the meantime. That
                // process is logged and the loop moves on.
                AppLog.Warn("ActivateExistingGui pid=" + process.Id + " " + ex.Message);
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces last-scan.txt with a tab-separated report: header, profile count, each local root,
    /// one line per profile with its cookie count or error, the total, and a note when nothing was
    /// found. Exceptions propagate to Main's catch.
    /// </summary>
    static void HeadlessScan()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CookieCleaner");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "last-scan.txt");
        var lines = new System.Collections.Generic.List<string>
        {
            $"Cookie Cleaner scan {DateTime.Now:u}"
        };
        var result = CookieScan.Run(true, true, true);
        lines.Add($"profiles\t{result.Profiles.Count}");
        foreach (var root in result.LocalRoots)
            lines.Add("local\t" + root);
        foreach (var p in result.Profiles)
        {
            if (p.Error != null)
                lines.Add($"{p.Kind}\t{p.Name}\tERROR\t{p.Error}");
            else
                lines.Add($"{p.Kind}\t{p.Name}\t{p.Cookies} cookies\t{p.CookieDbPath}");
        }
        lines.Add($"total\t{result.Cookies.Count}");
        if (result.Cookies.Count == 0 && result.EmptyExplanation.Length > 0)
            lines.Add("note\t" + result.EmptyExplanation);
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// Logs to app.log through AppLog, then appends a timestamp and the full exception text to
    /// crash.log, with entries separated by a blank line. With dialog set, the box names both log
    /// files. If writing crash.log fails, the box shows the whole exception instead.
    /// </summary>
    internal static void Log(Exception ex, bool dialog = false)
    {
        AppLog.Error(ex);

        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CookieCleaner");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "crash.log");
            File.AppendAllText(path, DateTime.Now.ToString("u") + Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
            if (dialog)
                System.Windows.Forms.MessageBox.Show(
                    ex.Message + "\n\nDetails:\n" + path + "\n" + Path.Combine(dir, "app.log"),
                    "Cookie Cleaner",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
        }
        catch
        {
            if (dialog)
                System.Windows.Forms.MessageBox.Show(ex.ToString(), "Cookie Cleaner", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Used by both global handlers and by Main's catch, and it always shows a dialog.
    /// </summary>
    static void ShowCrash(Exception ex)
    {
        Log(ex, dialog: true);
    }
}
