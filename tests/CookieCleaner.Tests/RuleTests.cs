using System.Text.Json;
using CookieCleaner.Models;
using CookieCleaner.Services;

namespace CookieCleaner.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public sealed class RuleTests
{
    [Fact]
    public void DomainMatchingNormalizesAndRejectsLookalikes()
    {
        Assert.Equal("github.com", DomainMatch.NormalizeHost(" .WWW.GitHub.com "));
        Assert.Equal("github.com", DomainMatch.ExtractDomain("https://www.github.com/login?x=1"));
        Assert.Equal("accounts.google.com", DomainMatch.ExtractDomain("accounts.google.com/signin"));
        Assert.True(DomainMatch.HostMatchesDomain(".api.github.com", "github.com"));
        // Matches only at a label boundary, so a longer name ending in the same letters does not
        // count.
        Assert.False(DomainMatch.HostMatchesDomain("evilgithub.com", "github.com"));
        Assert.False(DomainMatch.HostMatchesDomain("github.com", ""));
        // Backslash is the LIKE escape: \ becomes \\, % becomes \%, and _ becomes \_.
        Assert.Equal(@"a\\b\%c\_d", DomainMatch.LikeEscape(@"a\b%c_d"));
    }

    [Fact]
    public void CleanMatchesTheExactHostAndAppliesItsFilters()
    {
        using var home = new Profiles().WithChrome(
            (".github.com", "_gh_sess", Profiles.Future), ("www.github.com", "pref", Profiles.Future),
            ("github.com", "old_token", Profiles.Past), ("github.com", "stale", Profiles.Past),
            ("api.github.com", "session", Profiles.Future));

        var r = CookieCommands.Clean("github.com", expiredOnly: true, authLike: true, confirm: true);
        Assert.Equal(1, r.Deleted);
        Assert.DoesNotContain("old_token", home.Names(home.ChromeDb, "cookies"));

        // A URL reduces to its host; stale is the one expired cookie left.
        r = CookieCommands.Clean("https://github.com/", expiredOnly: true, confirm: true);
        Assert.Equal(1, r.Deleted);
        // _gh_sess and pref remain for github.com, so 2 go and only api.github.com's cookie stays.
        r = CookieCommands.Clean("github.com", confirm: true);
        Assert.Equal(2, r.Deleted);
        Assert.Equal(["session"], home.Names(home.ChromeDb, "cookies"));

        Assert.Equal("No matching cookies.", CookieCommands.Clean("github.com", confirm: true).Message);
        Assert.Equal("Need a domain or URL.", CookieCommands.Clean("  ", confirm: true).Message);
    }

    [Fact]
    public void EmptyScanExplainsWhatWasFound()
    {
        ProfileScanInfo Info(bool db) => new() { Kind = BrowserKind.Chrome, Name = "Default", CookieDbPath = "x", DbExists = db };
        Assert.StartsWith("No cookie files were found for Edge under",
            CookieScan.BuildEmptyExplanation([], ["Edge"], true, true, false));
        Assert.StartsWith("No cookie files were found for Chrome, Firefox under",
            CookieScan.BuildEmptyExplanation([], [], true, false, true));
        // An empty result with a found profile names it, and the message depends on whether its
        // file exists.
        Assert.StartsWith("Found Chrome / Default but the cookie database is empty.",
            CookieScan.BuildEmptyExplanation([Info(true)], [], true, true, true));
        Assert.StartsWith("Found Chrome / Default but no Cookies file exists yet.",
            CookieScan.BuildEmptyExplanation([Info(false)], [], true, true, true));
        var locked = new ProfileScanInfo { Kind = BrowserKind.Edge, Name = "Default", CookieDbPath = "x", DbExists = true, Locked = true };
        // The locked-file message takes precedence when the profile is marked locked.
        Assert.StartsWith("Edge is running and its cookie file is locked",
            CookieScan.BuildEmptyExplanation([locked], [], true, true, true));
    }

    [Fact]
    public void ReadsChromiumWithAndWithoutOptionalColumns()
    {
        using var home = new Profiles().WithChrome(("github.com", "a", Profiles.Future), ("github.com", "b", 0));
        var full = CookieStore.List(Profile(BrowserKind.Chrome, home.ChromeDb));
        // Flags are joined with " · "; samesite 1 reads as lax.
        Assert.Equal("Secure · lax", full[0].FlagsText);
        Assert.False(full[0].IsSession);
        Assert.True(full[1].IsSession);

        var old = Path.Combine(home.Home, "old", "Cookies");
        // This schema lacks value and the flag columns; reading still works, FlagsText is empty,
        // and expiry 0 is a session cookie that never counts as expired.
        home.Sql(old, "CREATE TABLE cookies(host_key TEXT, name TEXT, path TEXT, expires_utc INTEGER)",
            ["INSERT INTO cookies VALUES('.x.org','s','/',0)", $"INSERT INTO cookies VALUES('x.org','p','/',{Profiles.Past})"]);
        var rows = CookieStore.List(Profile(BrowserKind.Edge, old));
        Assert.Equal(("x.org", true, "", false), (rows[0].NormalizedHost, rows[0].IsSession, rows[0].FlagsText, rows[0].IsExpired));
        Assert.True(rows[1].IsExpired);
    }

    [Fact]
    public void ReadsFirefoxWithAndWithoutOptionalColumns()
    {
        using var home = new Profiles().WithFirefox((".mozilla.org", "sid", 4102444800), ("mozilla.org", "s", 0));
        var full = CookieStore.List(Profile(BrowserKind.Firefox, home.FirefoxDb));
        Assert.Equal(("HttpOnly · Secure · lax", false, true), (full[0].FlagsText, full[0].IsSession, full[1].IsSession));

        var old = Path.Combine(home.Home, "old", "cookies.sqlite");
        home.Sql(old, "CREATE TABLE moz_cookies(name TEXT, host TEXT, path TEXT, expiry INTEGER, isSecure INTEGER, isHttpOnly INTEGER)",
            ["INSERT INTO moz_cookies VALUES('t','a.org','/',1000,0,0)"]);
        var row = Assert.Single(CookieStore.List(Profile(BrowserKind.Firefox, old)));
        Assert.Equal((1L, true, ""), (row.RowId, row.IsExpired, row.SameSite));
    }

    [Fact]
    public void McpArgumentsFallBackOrFailAsTheProtocolSays()
    {
        using var home = new Profiles().WithChrome(("github.com", "a", Profiles.Future));
        JsonElement Rpc(string json) => JsonDocument.Parse(JsonSerializer.Serialize(McpStdioServer.HandleJsonRpc(json))).RootElement;
        string Tool(string args) => Rpc("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":""" + args + "}")
            .GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;

        // The standard JSON-RPC codes: parse error, invalid request (an array), and method not
        // found.
        Assert.Equal(-32700, Rpc("{nope").GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal(-32600, Rpc("[]").GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal(-32601, Rpc("""{"id":1,"method":"x"}""").GetProperty("error").GetProperty("code").GetInt32());
        // A message without an id is a notification and gets no reply object.
        Assert.Null(McpStdioServer.HandleJsonRpc("""{"method":"notifications/cancelled"}"""));
        // An id that is neither a string nor a number is echoed as null.
        Assert.Equal(JsonValueKind.Null, Rpc("""{"id":{"a":1},"method":"ping"}""").GetProperty("id").ValueKind);
        Assert.Equal("7", Rpc("""{"id":"7","method":"ping"}""").GetProperty("id").GetString());
        Assert.Equal(-32000, Rpc("""{"id":1,"method":"tools/call","params":{"name":"cookie_cleaner_clean_site","arguments":{"domain":5}}}""")
            .GetProperty("error").GetProperty("code").GetInt32());
        // Only a JSON true confirms; "yes" deletes nothing.
        Assert.Contains("Set confirm=true", Tool("""{"name":"cookie_cleaner_clean_site","arguments":{"domain":"github.com","confirm":"yes"}}"""));
        Assert.Contains("\"cookies\":0", Tool("""{"name":"cookie_cleaner_scan","arguments":{"chrome":false}}"""));
        // A null flag counts as absent, so Chrome is scanned by default.
        Assert.Contains("\"cookies\":1", Tool("""{"name":"cookie_cleaner_scan","arguments":{"chrome":null}}"""));
        Assert.Contains("unknown tool nope", Tool("""{"name":"nope"}"""));
        Assert.Equal(["a"], home.Names(home.ChromeDb, "cookies"));
    }

    static BrowserProfile Profile(BrowserKind kind, string db) =>
        new() { Kind = kind, DisplayName = "p", ProfileDir = Path.GetDirectoryName(db)!, CookieDbPath = db };
}
