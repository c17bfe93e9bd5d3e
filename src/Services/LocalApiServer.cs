/*
 * Serves a small JSON-over-HTTP API on the loopback interface, using a raw TcpListener and a
 * hand-written HTTP/1.1 parser. Start binds the port, writes a manifest with the port and process
 * id, and starts an accept loop that hands each connection to Handle on its own task. Handle
 * parses one request and answers OPTIONS and health checks without a token. It checks the token
 * for everything else, routes the path to CookieCommands or the MCP JSON-RPC handler, and writes
 * one response before closing. Dispose cancels the shared token source, which ends the accept
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CookieCleaner.Services;

internal sealed class LocalApiServer : IDisposable
{
    public const int Port = 17321;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly string _token;
    /// <summary>
    /// Used only to serialize responses, so anonymous objects come out camelCase, e.g. new { ok =
    /// true } becomes {"ok":true}.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// Raised from Start on the caller's thread and from Handle on thread-pool tasks, so
    /// subscribers that touch UI must marshal.
    /// </summary>
    public event Action<string>? Activity;

    public LocalApiServer()
    {
        _token = ApiToken.LoadOrCreate();
        _listener = new TcpListener(IPAddress.Loopback, Port);
    }

    public void Start()
    {
        _listener.Start();
        // Reached only if the listener bound its port, so no manifest is written when binding
        // throws.
        ApiToken.WriteManifest(Port, Environment.ProcessId);
        _ = Task.Run(AcceptLoop);
        Activity?.Invoke($"Local API listening on http://127.0.0.1:{Port} (loopback only)");
    }

    public void Dispose()
    {
        // Cancelling first makes a pending AcceptTcpClientAsync throw OperationCanceledException,
        // which the loop treats as its exit.
        try { _cts.Cancel(); } catch { }
        try { _listener.Stop(); } catch { }
        _cts.Dispose();
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
                // The handler is not awaited, so a slow client does not hold up accepting new
                // connections.
                _ = Task.Run(() => Handle(client));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // keep accepting
            }
        }
    }

    private async Task Handle(TcpClient client)
    {
        // Read and write block for at most 8 seconds, so a stalled client cannot hold a handler
        // forever; async reads ignore ReceiveTimeout, so ReadRequest waits that long itself.
        using var _ = client;
        client.ReceiveTimeout = 8000;
        client.SendTimeout = 8000;
        using var stream = client.GetStream();

        try
        {
            var req = await ReadRequest(stream).ConfigureAwait(false);
            if (req == null)
            {
                await Write(stream, 400, """{"ok":false,"error":"bad request"}""").ConfigureAwait(false);
                return;
            }

            // Drops the query, trims trailing slashes and lower-cases, so "/V1/Scan/?x=1" becomes
            // "/v1/scan". A bare "/" trims to empty and is restored below.
            var path = req.Path.Split('?', 2)[0].TrimEnd('/').ToLowerInvariant();
            if (path.Length == 0) path = "/";
            // CORS preflight requests carry no custom headers, so OPTIONS is answered before the
            // token check. Write adds the Access-Control headers the browser checks.
            if (req.Method == "OPTIONS")
            {
                await Write(stream, 204, "").ConfigureAwait(false);
                return;
            }

            if (path is "/" or "/health")
            {
                await Write(stream, 200, JsonSerializer.Serialize(new { ok = true, api = "Cookie Cleaner" }, _json)).ConfigureAwait(false);
                return;
            }

            if (!Authorized(req))
            {
                Activity?.Invoke("API 401 (bad or missing token)");
                await Write(stream, 401, """{"ok":false,"error":"unauthorized"}""").ConfigureAwait(false);
                return;
            }

            // An empty or whitespace body becomes an empty object, so every flag below takes its
            // default.
            var body = string.IsNullOrWhiteSpace(req.Body) ? "{}" : req.Body!;
            object result;
            // Method and path are matched together, so a known path with the wrong method falls
            // through to 404.
            if (req.Method == "GET" && path == "/v1/status")
                result = CookieCommands.Status();
            else if ((req.Method == "GET" || req.Method == "POST") && path == "/v1/scan")
            {
                var j = Parse(body);
                result = CookieCommands.Scan(
                    Flag(j, "chrome", true),
                    Flag(j, "edge", true),
                    Flag(j, "firefox", true),
                    Str(j, "query"));
            }
            else if (req.Method == "POST" && path == "/v1/close-browsers")
            {
                var j = Parse(body);
                result = CookieCommands.CloseBrowsers(
                    Flag(j, "chrome", true),
                    Flag(j, "edge", true),
                    Flag(j, "firefox", true));
            }
            else if (req.Method == "POST" && (path == "/v1/clean" || path == "/v1/clean-site"))
            {
                var j = Parse(body);
                // All three browsers default to true. For closeBrowsers the camelCase key wins and
                // close_browsers is only the fallback, so
                // {"closeBrowsers":false,"close_browsers":true} gives false. The other two options
                // are ORed, so either spelling set to true enables them.
                result = CookieCommands.Clean(
                    Str(j, "domain") ?? "",
                    Flag(j, "chrome", true),
                    Flag(j, "edge", true),
                    Flag(j, "firefox", true),
                    Flag(j, "closeBrowsers", Flag(j, "close_browsers", false)),
                    Flag(j, "expiredOnly", false) || Flag(j, "expired_only", false),
                    Flag(j, "authLike", false) || Flag(j, "auth_like", false),
                    Flag(j, "confirm", false));
            }
            else if (req.Method == "POST" && path == "/mcp")
            {
                // MCP over HTTP (JSON-RPC 2.0).
                result = McpStdioServer.HandleJsonRpc(body) ?? new { jsonrpc = "2.0", result = (object?)null };
            }
            else
            {
                await Write(stream, 404, """{"ok":false,"error":"not found"}""").ConfigureAwait(false);
                return;
            }

            AppLog.Info($"API {req.Method} {path}");
            Activity?.Invoke($"{req.Method} {path}");
            await Write(stream, 200, JsonSerializer.Serialize(result, _json)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Also catches the TimeoutException from ReadRequest's WaitAsync. The 500 write is
            // attempted, but its failure is ignored since the connection may be gone.
            Program.Log(ex, false);
            try
            {
                await Write(stream, 500, JsonSerializer.Serialize(new { ok = false, error = ex.Message }, _json)).ConfigureAwait(false);
            }
            catch { }
        }
    }

    private bool Authorized(HttpReq req)
    {
        // The header dictionary ignores case, so either spelling of the name matches, and either
        // header passing ApiToken.Matches is enough.
        if (req.Headers.TryGetValue("authorization", out var auth) && ApiToken.Matches(auth))
            return true;
        if (req.Headers.TryGetValue("x-cookiecleaner-token", out var x) && ApiToken.Matches(x))
            return true;
        return false;
    }

    private JsonElement Parse(string body)
    {
        // Malformed JSON gives an empty object instead of an error, so a body of "not json" acts
        // like {} and all flags take their defaults.
        try { return JsonSerializer.Deserialize<JsonElement>(body); }
        catch { return JsonSerializer.Deserialize<JsonElement>("{}"); }
    }

    private static bool Flag(JsonElement el, string name, bool fallback)
    {
        if (el.ValueKind != JsonValueKind.Object) return fallback;
        foreach (var p in el.EnumerateObject())
        {
            // The first name match, ignoring case, decides. Only JSON true or false counts, so the
            // string "true" or the number 1 gives the fallback.
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return p.Value.ValueKind == JsonValueKind.True ? true
                    : p.Value.ValueKind == JsonValueKind.False ? false
                    : fallback;
        }
        return fallback;
    }

    private static string? Str(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in el.EnumerateObject())
        {
            // Unlike Flag, a same-named property that is not a string is skipped and the search
            // goes on.
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String)
                return p.Value.GetString();
        }
        return null;
    }

    private sealed record HttpReq(string Method, string Path, Dictionary<string, string> Headers, string? Body);

    private static async Task<HttpReq?> ReadRequest(NetworkStream stream)
    {
        var buf = new MemoryStream();
        var tmp = new byte[4096];
        int headerEnd = -1;
        while (headerEnd < 0)
        {
            // Reads 4096-byte chunks until the blank line ending the headers appears. ReadTimeout
            // mirrors the 8000 ms ReceiveTimeout, and a timeout surfaces in Handle as
            // TimeoutException.
            int n = await stream.ReadAsync(tmp).AsTask().WaitAsync(TimeSpan.FromMilliseconds(stream.ReadTimeout));
            if (n <= 0) return null;
            buf.Write(tmp, 0, n);
            headerEnd = IndexOf(buf, "\r\n\r\n"u8.ToArray());
            // Checked after the search, so even a complete header block is rejected once the
            // buffer passes 1,048,576 bytes.
            if (buf.Length > 1_048_576) return null;
        }

        var raw = buf.ToArray();
        // headerEnd is the offset of the terminator, so the head excludes it. Headers are decoded
        // as ASCII, the body as UTF-8.
        var head = Encoding.ASCII.GetString(raw, 0, headerEnd);
        var lines = head.Split("\r\n");
        if (lines.Length == 0) return null;
        var parts = lines[0].Split(' ');
        if (parts.Length < 2) return null;
        var method = parts[0].ToUpperInvariant();
        var path = parts[1];
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            int i = line.IndexOf(':');
            // Lines with no colon, or with a colon first, are skipped, and a repeated header keeps
            // its last value.
            if (i <= 0) continue;
            headers[line[..i].Trim()] = line[(i + 1)..].Trim();
        }

        // A missing or unparsable Content-Length leaves 0, so any body bytes are ignored.
        int contentLen = 0;
        if (headers.TryGetValue("Content-Length", out var cl))
            int.TryParse(cl, out contentLen);

        // Example: headerEnd 100 and Content-Length 20 give bodyStart 104, so reading goes on
        // until raw holds 124 bytes. If the peer closes at 110, Math.Min keeps the 6 bytes that
        // came, and bytes past 124 are dropped.
        int bodyStart = headerEnd + 4;
        while (raw.Length < bodyStart + contentLen)
        {
            int n = await stream.ReadAsync(tmp).AsTask().WaitAsync(TimeSpan.FromMilliseconds(stream.ReadTimeout));
            if (n <= 0) break;
            buf.Write(tmp, 0, n);
            raw = buf.ToArray();
        }

        string? body = contentLen > 0
            ? Encoding.UTF8.GetString(raw, bodyStart, Math.Min(contentLen, raw.Length - bodyStart))
            : "";

        return new HttpReq(method, path, headers, body);
    }

    private static int IndexOf(MemoryStream hay, byte[] needle)
    {
        var b = hay.ToArray();
        for (int i = 0; i <= b.Length - needle.Length; i++)
        {
            bool ok = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (b[i + j] != needle[j]) { ok = false; break; }
            }
            if (ok) return i;
        }
        return -1;
    }

    private static async Task Write(NetworkStream stream, int status, string json)
    {
        string reason = status switch
        {
            200 => "OK",
            204 => "No Content",
            400 => "Bad Request",
            401 => "Unauthorized",
            404 => "Not Found",
            _ => "Error"
        };
        // Content-Length counts UTF-8 bytes, not characters, so non-ASCII error messages are
        // framed correctly.
        var body = Encoding.UTF8.GetBytes(json);
        // Connection: close fits the single request per connection, and the CORS headers let any
        // page origin send the token header.
        var head =
            $"HTTP/1.1 {status} {reason}\r\n" +
            "Content-Type: application/json; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Connection: close\r\n" +
            "Access-Control-Allow-Origin: *\r\n" +
            "Access-Control-Allow-Headers: Authorization, Content-Type, X-CookieCleaner-Token\r\n" +
            "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n\r\n";
        var hb = Encoding.ASCII.GetBytes(head);
        await stream.WriteAsync(hb);
        if (body.Length > 0)
            await stream.WriteAsync(body);
        await stream.FlushAsync();
    }
}
