/*
 * Appends lines with a timestamp and a level tag to app.log under local app data. Info, Warn and
 * both Error overloads all pass through Write, which serializes writes with one lock and swallows
 * every failure, so logging never throws to its callers.
 */
using System;
using System.IO;

namespace CookieCleaner.Services;

/// <summary>
/// Plain-text local log for MCP/API incidents, rotated at about 2 MB.
/// </summary>
static class AppLog
{
    /// <summary>
    /// Guards the size check, the rotation and the append together, so writers in this process
    /// neither interleave lines nor rotate twice.
    /// </summary>
    static readonly object Gate = new();

    public static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CookieCleaner");

    public static string PathFile => Path.Combine(Dir, "app.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    public static void Error(Exception ex, string? context = null)
    {
        // Writes two entries: a summary such as "install — IOException: message", then the full
        // ToString with its stack trace.
        Write("ERROR", (context == null ? "" : context + " — ") + ex.GetType().Name + ": " + ex.Message);
        Write("ERROR", ex.ToString());
    }

    static void Write(string level, string message)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message +
                       Environment.NewLine;
            lock (Gate)
            {
                var fi = new FileInfo(PathFile);
                // Past 2,000,000 bytes, app.log is renamed to app.log.old, replacing any older
                // one, so at most the current file and one previous file are kept.
                if (fi.Exists && fi.Length > 2_000_000)
                {
                    var old = PathFile + ".old";
                    File.Delete(old);
                    File.Move(PathFile, old);
                }
                File.AppendAllText(PathFile, line);
            }
        }
        catch { }
    }
}
