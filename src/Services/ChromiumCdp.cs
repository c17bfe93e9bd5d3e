/*
 * Clears cookies in a running Chromium-based browser over its DevTools WebSocket, so the browser
 * need not be closed. Ports are read from DevToolsActivePort files under each local app data root.
 * Each port's /json/version endpoint is probed, and the first whose Browser and User-Agent match
 * the requested kind is kept. One WebSocket then carries one Storage.clearDataForOrigin request
 * per derived origin, each waiting for its own reply before the next. All calls block
 * synchronously, and errors during the WebSocket session are logged and turned into a count of 0.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CookieCleaner.Models;

namespace CookieCleaner.Services;

/// <summary>
/// Delete cookies through Chromium DevTools Protocol (no Chrome restart).
/// </summary>
internal static class ChromiumCdp
{
    /// <summary>
    /// Returns a count of cleared origins, not of cookies. It is 0 for an empty host list, when no
    /// matching debug endpoint is found, or when the WebSocket session throws, for example on a
    /// connect timeout.
    /// </summary>
    public static int DeleteHosts(BrowserKind kind, IReadOnlyList<string> hosts)
    {
        if (hosts.Count == 0) return 0;
        var ws = FindBrowserWebSocket(kind);
        if (ws is null)
        {
            AppLog.Info($"CDP {kind} — no debug port (Chrome stays open; using disk delete)");
            return 0;
        }

        try
        {
            return DeleteHostsWs(ws, hosts);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, $"CDP {kind}");
            return 0;
        }
    }

    private static string? FindBrowserWebSocket(BrowserKind kind)
    {
        // Ports are tried in file order, and the first port that passes the browser checks wins;
        // later ports are not probed.
        foreach (var port in CandidatePorts(kind))
        {
            var url = TryVersion(kind, port);
            if (url is not null)
            {
                AppLog.Info($"CDP {kind} port={port}");
                return url;
            }
        }

        return null;
    }

    /// <summary>
    /// Lazily drops repeated ports, so if two app data roots both name 9222, that port is probed
    /// once.
    /// </summary>
    private static IEnumerable<int> CandidatePorts(BrowserKind kind)
    {
        var seen = new HashSet<int>();
        foreach (var p in ReadDevToolsActivePort(kind))
            if (seen.Add(p)) yield return p;
    }

    /// <summary>
    /// Any kind other than Edge uses the Chrome path. Only the file's first line is used: it is
    /// trimmed and accepted if it parses as a positive integer, so a missing, unreadable or
    /// non-numeric file contributes nothing.
    /// </summary>
    private static IEnumerable<int> ReadDevToolsActivePort(BrowserKind kind)
    {
        foreach (var root in UserPaths.LocalAppDataCandidates())
        {
            var path = kind == BrowserKind.Edge
                ? Path.Combine(root, "Microsoft", "Edge", "User Data", "DevToolsActivePort")
                : Path.Combine(root, "Google", "Chrome", "User Data", "DevToolsActivePort");
            if (!File.Exists(path)) continue;
            string? first = null;
            try
            {
                first = File.ReadLines(path).FirstOrDefault();
            }
            catch (Exception ex)
            {
                AppLog.Warn($"DevToolsActivePort {ex.Message}");
            }

            if (int.TryParse(first?.Trim(), out var port) && port > 0)
                yield return port;
        }
    }

    /// <summary>
    /// Uses a 1.5 second timeout. Any exception, such as a refused connection, a timeout or invalid
    /// JSON, is swallowed and yields null.
    /// </summary>
    private static string? TryVersion(BrowserKind kind, int port)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(1.5) };
            var json = http.GetStringAsync($"http://127.0.0.1:{port}/json/version").GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(json);
            var browser = Prop(doc.RootElement, "Browser");
            var ua = Prop(doc.RootElement, "User-Agent");

            if (IsElectronOrGrok(browser, ua))
            {
                AppLog.Warn($"CDP refuse Electron/Grok port={port} Browser={browser}");
                return null;
            }

            if (!LooksLikeTargetBrowser(kind, browser, ua))
            {
                AppLog.Warn($"CDP skip port={port} not {kind} Browser={browser}");
                return null;
            }

            // A response that passes both filters but lacks webSocketDebuggerUrl falls through to
            // null.
            if (doc.RootElement.TryGetProperty("webSocketDebuggerUrl", out var wsProp))
                return wsProp.GetString();
        }
        catch
        {
            // port not listening / not this browser
        }

        return null;
    }

    /// <summary>
    /// A missing or JSON-null property becomes an empty string, so the substring checks never see
    /// null.
    /// </summary>
    private static string Prop(JsonElement root, string name) =>
        root.TryGetProperty(name, out var p) ? p.GetString() ?? "" : "";

    /// <summary>
    /// Joins both fields so a marker in either one matches, ignoring case.
    /// </summary>
    private static bool IsElectronOrGrok(string browser, string ua)
    {
        var s = browser + " " + ua;
        return s.Contains("Electron", StringComparison.OrdinalIgnoreCase)
               || s.Contains("Grok Bot", StringComparison.OrdinalIgnoreCase)
               || s.Contains("Grok/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For Edge, either Edge token is enough. Other kinds need a Chrome or Chromium token and must
    /// lack Edg/, because Edge user agents also contain Chrome/. For example, "Chrome/120 ...
    /// Edg/120" is rejected when Chrome is requested.
    /// </summary>
    private static bool LooksLikeTargetBrowser(BrowserKind kind, string browser, string ua)
    {
        var s = browser + " " + ua;
        if (kind == BrowserKind.Edge)
            return s.Contains("Edg/", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("Edge/", StringComparison.OrdinalIgnoreCase);

        // Must be Chrome/Chromium, not Edge-only UA
        if (!(s.Contains("Chrome/", StringComparison.OrdinalIgnoreCase)
              || s.Contains("Chromium/", StringComparison.OrdinalIgnoreCase)))
            return false;
        return !s.Contains("Edg/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One 12 second token covers the connect, every send and receive, and the close together. Once
    /// it expires, each remaining origin throws, is logged and is not counted.
    /// </summary>
    private static int DeleteHostsWs(string wsUrl, IReadOnlyList<string> hosts)
    {
        using var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        ws.ConnectAsync(new Uri(wsUrl), cts.Token).GetAwaiter().GetResult();

        // Shared request counter; Send increments it by ref so each reply can be matched to its
        // request.
        var id = 0;

        var cleared = 0;
        foreach (var host in hosts)
        {
            foreach (var origin in OriginsFor(host))
            {
                try
                {
                    Send(ws, "Storage.clearDataForOrigin", new { origin, storageTypes = "cookies" }, ref id, cts.Token);
                    // Counted once a reply with the same id arrives, whatever that reply contains.
                    cleared++;
                    AppLog.Info($"CDP clear origin {origin}");
                }
                catch (Exception ex)
                {
                    AppLog.Warn($"CDP origin {origin} {ex.Message}");
                }
            }
        }

        try
        {
            // A failed close is ignored because the count is already final.
            ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", cts.Token).GetAwaiter().GetResult();
        }
        catch
        {
            // ignore
        }

        return cleared;
    }

    private static IEnumerable<string> OriginsFor(string host)
    {
        var normalized = DomainMatch.NormalizeHost(host);
        if (normalized.Length == 0) yield break;
        yield return $"https://{normalized}";
        yield return $"http://{normalized}";
        if (!normalized.StartsWith("www.", StringComparison.Ordinal))
        {
            yield return $"https://www.{normalized}";
            yield return $"http://www.{normalized}";
        }
    }

    /// <summary>
    /// Sends {id, method, params} as a single text frame, then reads frames until one carries the
    /// same id, discarding events that lack it. Each read uses a fresh 1 MB buffer and parses only
    /// that one frame.
    /// </summary>
    private static JsonElement Send(ClientWebSocket ws, string method, object? p, ref int id, CancellationToken ct)
    {
        var msg = new { id = ++id, method, @params = p };
        var json = JsonSerializer.Serialize(msg);
        var bytes = Encoding.UTF8.GetBytes(json);
        ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).GetAwaiter().GetResult();

        while (true)
        {
            var buffer = new byte[1024 * 1024];
            var result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).GetAwaiter().GetResult();
            var text = Encoding.UTF8.GetString(buffer, 0, result.Count);
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.TryGetProperty("id", out var rid) && rid.GetInt32() == id)
                return root.Clone();
            // ignore events
        }
    }
}
