using System.Net.Http;
using System.Text;
using System.Text.Json;
using CookieCleaner.Services;

namespace CookieCleaner.Tests;

/// <summary>The headless jobs, each run the way the program runs it.</summary>
public sealed class JobTests
{
    [Fact]
    public void HeadlessScanWritesEachProfileAndTheTotal()
    {
        // Three cookies in two profiles; the Chrome cookie with expiry 0 is a session cookie and
        // still counts.
        using var home = new Profiles()
            .WithChrome((".github.com", "_gh_sess", Profiles.Future), ("example.com", "pref", 0))
            .WithFirefox((".mozilla.org", "sid", 4102444800));
        Assert.Equal(0, home.Run("--scan").Code);
        var lines = File.ReadAllLines(Path.Combine(home.OwnDir, "last-scan.txt"));
        // Lines are tab-separated, and the file is read back from the program's own folder under
        // HOME.
        Assert.Contains("profiles\t2", lines);
        Assert.Contains(lines, l => l.StartsWith("Chrome\tDefault\t2 cookies\t"));
        Assert.Contains(lines, l => l.StartsWith("Firefox\tdefault\t1 cookies\t"));
        Assert.Contains("total\t3", lines);
    }

    [Fact]
    public void HeadlessScanExplainsAnEmptyResult()
    {
        // With no browser folders at all, the note names all three browsers.
        using var home = new Profiles();
        home.Run("--scan");
        var lines = File.ReadAllLines(Path.Combine(home.OwnDir, "last-scan.txt"));
        Assert.Contains("total\t0", lines);
        Assert.Contains(lines, l => l.StartsWith("note\tNo cookie files were found for Chrome, Edge, Firefox"));
    }

    [Fact]
    public void McpServerAnswersOverNdjsonAndCleansOnlyWithConfirm()
    {
        using var home = new Profiles().WithChrome((".github.com", "_gh_sess", Profiles.Future), ("example.com", "pref", 0));
        string Call(int id, string tool, string args) =>
            "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + args + "}}";
        // One request per line; the notification gets no reply, so eight ids come back for nine
        // lines.
        var input = string.Join("\n",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"ping"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/list"}""",
            Call(4, "cookie_cleaner_status", "{}"),
            Call(5, "cookie_cleaner_scan", """{"query":"github.com"}"""),
            Call(6, "cookie_cleaner_close_browsers", "{}"),
            Call(7, "cookie_cleaner_clean_site", """{"domain":"github.com"}"""),
            Call(8, "cookie_cleaner_clean_site", """{"domain":"https://github.com/login","confirm":true}""")) + "\n";
        var (code, output) = home.Run("--mcp", input);
        Assert.Equal(0, code);
        var replies = output.Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        // Replies keep request order, so replies[i] answers the (i+1)th id.
        Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6, 7, 8 }, replies.Select(r => r.GetProperty("id").GetInt64()));
        Assert.Equal("1.0.2", replies[0].GetProperty("result").GetProperty("serverInfo").GetProperty("version").GetString());
        Assert.Equal(4, replies[2].GetProperty("result").GetProperty("tools").GetArrayLength());
        // A tool result is JSON text inside the first content item; Tool(3) is status (id 4) and
        // Tool(6) is the clean call without confirm.
        JsonElement Tool(int i) => JsonDocument.Parse(replies[i].GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;
        Assert.Equal("Chrome", Tool(3).GetProperty("profiles")[0].GetProperty("browser").GetString());
        Assert.Equal("github.com", Tool(4).GetProperty("list")[0].GetProperty("host").GetString());
        Assert.Equal(0, Tool(5).GetProperty("stillRunning").GetArrayLength());
        Assert.Equal("Set confirm=true to delete.", Tool(6).GetProperty("message").GetString());
        // Call 8 passes a URL that is cut down to github.com, so only _gh_sess goes and
        // example.com's pref stays.
        Assert.Equal(1, Tool(7).GetProperty("deleted").GetInt32());
        Assert.Equal(["pref"], home.Names(home.ChromeDb, "cookies"));
        // Cleaning first copies the database into Backups, one file per cleaned profile.
        Assert.Single(Directory.GetFiles(Path.Combine(home.OwnDir, "Backups"), "*Chrome - Default - Cookies.sqlite"));
    }

    [Fact]
    public void McpServerAnswersContentLengthFraming()
    {
        using var home = new Profiles();
        // Content-Length counts UTF-8 bytes rather than characters; the two differ only for
        // non-ASCII text.
        string Frame(string json) => $"Content-Length: {Encoding.UTF8.GetByteCount(json)}\r\n\r\n{json}";
        var (_, output) = home.Run("--mcp",
            Frame("""{"jsonrpc":"2.0","id":1,"method":"ping"}""")
            + Frame("""{"jsonrpc":"2.0","method":"notifications/initialized"}""")
            + Frame("""{"jsonrpc":"2.0","id":"b","method":"tools/list"}"""));
        // Framed requests get framed replies, and the notification gets none, so two parts remain.
        var parts = output.Split(["Content-Length: "], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, parts.Length);
        Assert.EndsWith("\r\n\r\n{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{}}", parts[0]);
        // A string id is echoed as a string, not turned into a number.
        Assert.Contains("\"id\":\"b\"", parts[1]);
    }

    [Fact]
    public void InstallRegistersAndSilentUninstallRemovesEverything()
    {
        using var home = new Profiles();
        var dir = Path.Combine(home.Home, ".local", "share", "Programs", "CookieCleaner");
        // Under Mono, the CurrentUser registry is stored under ~/.mono/registry, with lower-cased
        // key names and the values in values.xml.
        var key = Path.Combine(home.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "cookiecleaner");
        Assert.Equal(0, home.Run("/INSTALL").Code);
        Assert.True(File.Exists(Path.Combine(dir, "CookieCleaner.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "docs", "privacy.html")));
        var values = File.ReadAllText(Path.Combine(key, "values.xml"));
        Assert.Contains("1.0.2", values);
        // values.xml holds XML-escaped text, so the quoted command line is escaped the same way
        // before searching.
        Assert.Contains(System.Security.SecurityElement.Escape($"\"{dir}/CookieCleaner.exe\" --uninstall --silent"), values);

        Assert.Equal(0, home.Run("--uninstall --silent").Code);
        Assert.False(Directory.Exists(key));
        // The folder can disappear after the uninstall process has returned, so this polls for up
        // to 10 s (50 × 200 ms).
        for (var i = 0; i < 50 && Directory.Exists(dir); i++) Thread.Sleep(200);
        Assert.False(Directory.Exists(dir));
        // A second uninstall with nothing installed still exits 0.
        Assert.Equal(0, home.Run("--uninstall --silent").Code);
    }

    [Fact]
    public void LocalApiNeedsItsTokenAndServesEveryRoute()
    {
        using var home = new Profiles().WithChrome((".github.com", "_gh_sess", Profiles.Future), ("github.com", "old", Profiles.Past));
        // The server runs in this process, so it sees the USERPROFILE that Profiles set.
        using var api = new LocalApiServer();
        api.Start();
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:17321") };
        (int, JsonElement) Send(HttpMethod method, string path, string? body = null, bool token = true)
        {
            var req = new HttpRequestMessage(method, path);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (token) req.Headers.Add("Authorization", "Bearer " + File.ReadAllText(ApiToken.TokenPath));
            var res = http.SendAsync(req).GetAwaiter().GetResult();
            return ((int)res.StatusCode, JsonDocument.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement);
        }

        // Only /health answers without a token; /v1 routes return 401.
        Assert.Equal(200, Send(HttpMethod.Get, "/health", token: false).Item1);
        Assert.Equal(401, Send(HttpMethod.Get, "/v1/status", token: false).Item1);
        Assert.Equal("http://127.0.0.1:17321", JsonDocument.Parse(File.ReadAllText(ApiToken.ManifestPath)).RootElement.GetProperty("api").GetString());
        var (code, status) = Send(HttpMethod.Get, "/v1/status");
        Assert.Equal(200, code);
        Assert.Equal(17321, status.GetProperty("port").GetInt32());
        // A malformed body falls back to the defaults and scans every browser: the 2 Chrome
        // cookies.
        Assert.Equal(2, Send(HttpMethod.Post, "/v1/scan", "{not json").Item2.GetProperty("cookies").GetInt32());
        // Keys match regardless of case, so CHROME:false leaves nothing to count; a non-boolean
        // edge value does not fail the request.
        Assert.Equal(0, Send(HttpMethod.Post, "/v1/scan", "{\"CHROME\":false,\"edge\":\"no\"}").Item2.GetProperty("cookies").GetInt32());
        Assert.Equal(0, Send(HttpMethod.Post, "/v1/close-browsers", "{}").Item2.GetProperty("stillRunning").GetArrayLength());
        Assert.False(Send(HttpMethod.Post, "/v1/clean", "{\"domain\":\"github.com\"}").Item2.GetProperty("ok").GetBoolean());
        // "old" is expired but not auth-like, so the two filters together match nothing.
        Assert.Equal(0, Send(HttpMethod.Post, "/v1/clean-site", "{\"domain\":\"github.com\",\"expiredOnly\":true,\"authLike\":true,\"confirm\":true}").Item2.GetProperty("deleted").GetInt32());
        // The snake_case key is accepted too; only the expired "old" cookie goes.
        Assert.Equal(1, Send(HttpMethod.Post, "/v1/clean-site", "{\"domain\":\"github.com\",\"expired_only\":true,\"confirm\":true}").Item2.GetProperty("deleted").GetInt32());
        Assert.Equal(["_gh_sess"], home.Names(home.ChromeDb, "cookies"));
        Assert.Equal(4, Send(HttpMethod.Post, "/mcp", """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""").Item2.GetProperty("result").GetProperty("tools").GetArrayLength());
        Assert.Equal(404, Send(HttpMethod.Get, "/v1/nothing").Item1);
    }
}
