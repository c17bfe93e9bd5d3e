using System.Diagnostics;
using Microsoft.Data.Sqlite;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CookieCleaner.Tests;

/// <summary>
/// A fresh user folder with browser profiles made by hand. The program reads browsers under
/// USERPROFILE and, when run as a process, keeps its own files under HOME/.local/share (Mono).
/// </summary>
internal sealed class Profiles : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps leftover folders from one run out of the next.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "cc-test-" + Guid.NewGuid().ToString("N"));
    public string ChromeDb => Path.Combine(Home, "AppData", "Local", "Google", "Chrome", "User Data", "Default", "Network", "Cookies");
    public string FirefoxDb => Path.Combine(Home, "AppData", "Roaming", "Mozilla", "Firefox", "Profiles", "abc.default", "cookies.sqlite");
    public string OwnDir => Path.Combine(Home, ".local", "share", "CookieCleaner");

    /// <summary>Chromium microseconds since 1601 for a time in the future and one in the past.</summary>
    public const long Future = 13_500_000_000_000_000, Past = 13_000_000_000_000_000;

    /// <summary>
    /// Full schemas with every optional column; RuleTests also builds reduced ones.
    /// </summary>
    public const string FullChromium = "CREATE TABLE cookies(host_key TEXT, top_frame_site_key TEXT, name TEXT, value TEXT, path TEXT, expires_utc INTEGER, is_secure INTEGER, is_httponly INTEGER, has_expires INTEGER, samesite INTEGER)";
    public const string FullFirefox = "CREATE TABLE moz_cookies(id INTEGER PRIMARY KEY, originAttributes TEXT NOT NULL DEFAULT '', name TEXT, value TEXT, host TEXT, path TEXT, expiry INTEGER, isSecure INTEGER, isHttpOnly INTEGER, sameSite INTEGER)";

    public Profiles()
    {
        Environment.SetEnvironmentVariable("USERPROFILE", Home);
    }

    /// <summary>
    /// An expiry of 0 also sets has_expires to 0, making a session cookie; Future is about late
    /// 2028 and Past about the end of 2012. Values go in unescaped, so they must hold no quotes.
    /// </summary>
    public Profiles WithChrome(params (string Host, string Name, long Expires)[] rows) =>
        Sql(ChromeDb, FullChromium, rows.Select(r =>
            $"INSERT INTO cookies VALUES('{r.Host}','','{r.Name}','v','/',{r.Expires},1,0,{(r.Expires > 0 ? 1 : 0)},1)"));

    public Profiles WithFirefox(params (string Host, string Name, long Expiry)[] rows)
    {
        Directory.CreateDirectory(Path.Combine(Home, "AppData", "Roaming", "Mozilla", "Firefox"));
        // Path is relative to the Firefox folder and must match FirefoxDb.
        File.WriteAllText(Path.Combine(Home, "AppData", "Roaming", "Mozilla", "Firefox", "profiles.ini"),
            "[Profile0]\nName=default\nIsRelative=1\nPath=Profiles/abc.default\n");
        // id is left out, so SQLite numbers the rows 1, 2, and so on.
        return Sql(FirefoxDb, FullFirefox, rows.Select(r =>
            $"INSERT INTO moz_cookies(name,value,host,path,expiry,isSecure,isHttpOnly,sameSite) VALUES('{r.Name}','v','{r.Host}','/',{r.Expiry},1,1,1)"));
    }

    public Profiles Sql(string db, string schema, IEnumerable<string> statements)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(db)!);
        // Without pooling, the file is closed when the connection is disposed, so the program and
        // Dispose can use it.
        using var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Pooling = false }.ToString());
        con.Open();
        // The schema runs first, so calling this twice on one database fails at CREATE TABLE.
        foreach (var sql in new[] { schema }.Concat(statements))
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        return this;
    }

    public List<string> Names(string db, string table)
    {
        using var con = new SqliteConnection("Data Source=" + db + ";Pooling=False");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT name FROM " + table + " ORDER BY name";
        using var r = cmd.ExecuteReader();
        var names = new List<string>();
        while (r.Read()) names.Add(r.GetString(0));
        return names;
    }

    /// <summary>
    /// Runs the built program under Mono as a user would, with this folder as the user's home and
    /// stubs/ (the stand-in for cmd.exe) on PATH.
    /// </summary>
    public (int Code, string Out) Run(string args, string input = "")
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CookieCleaner.exe");
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["USERPROFILE"] = Home;
        var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent!;
        psi.EnvironmentVariables["PATH"] = Path.Combine(root.FullName, "stubs") + Path.PathSeparator + psi.EnvironmentVariables["PATH"];
        using var p = Process.Start(psi)!;
        // Closing stdin gives end of input, which is what lets --mcp finish and exit.
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        // Output is read to the end before waiting, so a full pipe cannot block the child.
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        return (p.ExitCode, output);
    }

    public void Dispose()
    {
        // Best effort: a file still held open leaves the folder behind.
        try { Directory.Delete(Home, true); } catch { }
    }
}
