/*
 * Serves MCP tool calls as JSON-RPC over standard input and output. Run reads raw chunks into a
 * buffer, TryPopMessage cuts complete messages from it in either newline-delimited or
 * Content-Length framing, HandleJsonRpc answers initialize, ping, tools/list and tools/call, and
 * WriteReply frames each reply. Tool calls reach CookieCommands through CallTool, which reads
 * arguments with Bool and Str. The static Ndjson flag is set while reading and decides how replies
 * are framed, so reading and writing share it.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CookieCleaner.Models;

namespace CookieCleaner.Services;

/// <summary>
/// MCP over stdio, aligned with Cursor + StdioClientTransport:
/// - ndjson: one JSON object per line
/// - Content-Length framing acceptable
///
/// Handshake: initialize → initialized notification → tools/list → tools/call
/// </summary>
internal static class McpStdioServer
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// TryPopMessage sets this as soon as a message starts with '{' and never clears it, so from
    /// then on every reply is newline-delimited even if later input uses headers.
    /// </summary>
    private static bool Ndjson;

    public static void Run()
    {
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        // Keeps bytes across reads, because one read can carry part of a message or several
        // messages.
        var buf = new MemoryStream();
        var chunk = new byte[4096];

        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CookieCleaner", "mcp-debug.log");
        void Dbg(string s) { try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\n"); } catch { } }
        Dbg("mcp loop start pid=" + Environment.ProcessId);
        AppLog.Info($"MCP stdio start pid={Environment.ProcessId} — GUI restart must not kill this");
        while (true)
        {
            int n;
            try { n = input.Read(chunk, 0, chunk.Length); } catch (Exception ex) { Dbg("read ex " + ex.Message); break; }
            Dbg("read n=" + n);
            // A read error or a zero-byte read, which marks end of input, ends the loop and Run
            // returns.
            if (n <= 0) break;
            buf.Write(chunk, 0, n);
            Dbg("buf=" + buf.Length + " head=" + Encoding.ASCII.GetString(chunk, 0, Math.Min(n, 80)).Replace('\n', '|').Replace('\r', '^'));

            // Drains every complete message now buffered; an incomplete tail stays in buf for the
            // next read.
            while (TryPopMessage(buf, out var msg))
            {
                Dbg("msg " + msg.Substring(0, Math.Min(120, msg.Length)));
                var reply = HandleJsonRpc(msg);
                // Notifications produce null and get no reply, since JSON-RPC does not answer
                // them.
                if (reply is null)
                {
                    Dbg("no reply");
                    continue;
                }

                var json = JsonSerializer.Serialize(reply, Json);
                Dbg("reply ndjson=" + Ndjson + " " + json.Substring(0, Math.Min(120, json.Length)));
                WriteReply(output, json);
                Dbg("flushed");
            }
        }
        Dbg("mcp loop end pid=" + Environment.ProcessId);
        AppLog.Info($"MCP stdio exit pid={Environment.ProcessId}");
    }

    /// <summary>
    /// Returns the reply object, or null when no reply is due. Invalid JSON gives parse error
    /// -32700 and a non-object gives -32600, both with a null id because no request id can be read.
    /// </summary>
    public static object? HandleJsonRpc(string raw)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(raw);
        }
        catch
        {
            return Err(null, -32700, "parse error");
        }

        if (root is not JsonObject obj)
            return Err(null, -32600, "invalid request");

        var method = obj["method"]?.GetValue<string>() ?? "";
        var id = obj["id"];

        // Any id-less message whose method starts with notifications/ returns here, so the
        // notifications/initialized arm below is reached only when that message carries an id.
        if (id is null && method.StartsWith("notifications/", StringComparison.Ordinal))
            return null;

        try
        {
            return method switch
            {
                "initialize" => Ok(id, new
                {
                    protocolVersion = obj["params"]?["protocolVersion"]?.GetValue<string>() ?? "2024-11-05",
                    capabilities = new { tools = new { } },
                    serverInfo = new { name = "cookie-cleaner", version = ArpProduct.ProductVersion }
                }),
                "notifications/initialized" => null,
                "ping" => Ok(id, new { }),
                "tools/list" => Ok(id, new { tools = Tools() }),
                "tools/call" => Ok(id, CallTool(obj["params"])),
                _ => Err(id, -32601, "method not found: " + method)
            };
        }
        catch (Exception ex)
        {
            Program.Log(ex, false);
            return Err(id, -32000, ex.Message);
        }
    }

    /// <summary>
    /// Missing arguments become an empty object, so every flag takes its default. Example:
    /// arguments {domain: github.com, confirm: true} call Clean("github.com", true, true, true,
    /// false, false, false, true).
    /// </summary>
    private static object CallTool(JsonNode? p)
    {
        var name = p?["name"]?.GetValue<string>() ?? "";
        var args = p?["arguments"] as JsonObject ?? new JsonObject();

        // An unknown tool name yields an ok=false payload rather than a JSON-RPC error.
        object result = name switch
        {
            "cookie_cleaner_status" => CookieCommands.Status(),
            "cookie_cleaner_scan" => CookieCommands.Scan(
                Bool(args, "chrome", true),
                Bool(args, "edge", true),
                Bool(args, "firefox", true),
                Str(args, "query")),
            "cookie_cleaner_close_browsers" => CookieCommands.CloseBrowsers(
                Bool(args, "chrome", true),
                Bool(args, "edge", true),
                Bool(args, "firefox", true)),
            "cookie_cleaner_clean_site" => CookieCommands.Clean(
                Str(args, "domain") ?? "",
                Bool(args, "chrome", true),
                Bool(args, "edge", true),
                Bool(args, "firefox", true),
                Bool(args, "close_browsers", false),
                Bool(args, "expired_only", false),
                Bool(args, "auth_like", false),
                Bool(args, "confirm", false)),
            _ => new { ok = false, message = "unknown tool " + name }
        };

        // The result is serialized to JSON text and wrapped as one text content item with isError
        // false, so failure payloads still reach the client as successful calls.
        var text = JsonSerializer.Serialize(result, Json);
        return new
        {
            content = new[] { new { type = "text", text } },
            isError = false
        };
    }

    /// <summary>
    /// These are the schemas returned by tools/list. Each name must match an arm of the switch in
    /// CallTool, and only the clean-site tool declares required fields.
    /// </summary>
    private static object[] Tools() =>
    [
        Tool("cookie_cleaner_status",
            "Status of Cookie Cleaner on this Windows PC: running browsers and cookie profiles.",
            new
            {
                type = "object",
                properties = new { }
            }),
        Tool("cookie_cleaner_scan",
            "List cookie sites on this PC for Chrome, Edge, and Firefox. Never returns cookie values.",
            new
            {
                type = "object",
                properties = new
                {
                    query = new { type = "string", description = "Domain or URL to filter, e.g. github.com" },
                    chrome = new { type = "boolean" },
                    edge = new { type = "boolean" },
                    firefox = new { type = "boolean" }
                }
            }),
        Tool("cookie_cleaner_clean_site",
            "Delete cookies for one site on this PC. Requires confirm=true. Does NOT close Chrome. Optional close_browsers=true only if the user explicitly asks to close the browser.",
            new
            {
                type = "object",
                properties = new
                {
                    domain = new { type = "string", description = "Site or URL, e.g. accounts.google.com" },
                    confirm = new { type = "boolean", description = "Must be true to actually delete" },
                    chrome = new { type = "boolean" },
                    edge = new { type = "boolean" },
                    firefox = new { type = "boolean" },
                    close_browsers = new { type = "boolean" },
                    expired_only = new { type = "boolean" },
                    auth_like = new { type = "boolean" }
                },
                required = new[] { "domain", "confirm" }
            }),
        Tool("cookie_cleaner_close_browsers",
            "Ask Chrome, Edge, and/or Firefox to close so cookie files can be written.",
            new
            {
                type = "object",
                properties = new
                {
                    chrome = new { type = "boolean" },
                    edge = new { type = "boolean" },
                    firefox = new { type = "boolean" }
                }
            })
    ];

    private static object Tool(string name, string description, object inputSchema) =>
        new
        {
            name,
            description,
            inputSchema
        };

    /// <summary>
    /// Returns the fallback for a missing, null or non-boolean value; the string "true" also falls
    /// back, because GetValue&lt;bool&gt; throws and the catch absorbs it.
    /// </summary>
    private static bool Bool(JsonObject args, string name, bool fallback)
    {
        if (!args.TryGetPropertyValue(name, out var node) || node is null)
            return fallback;
        try { return node.GetValue<bool>(); }
        catch { return fallback; }
    }

    /// <summary>
    /// A missing or null value gives null; a non-string value throws out of this method.
    /// </summary>
    private static string? Str(JsonObject args, string name)
    {
        if (!args.TryGetPropertyValue(name, out var node) || node is null)
            return null;
        return node.GetValue<string>();
    }

    private static object Ok(JsonNode? id, object result) => new
    {
        jsonrpc = "2.0",
        id = Unwrap(id),
        result
    };

    private static object Err(JsonNode? id, int code, string message) => new
    {
        jsonrpc = "2.0",
        id = Unwrap(id),
        error = new { code, message }
    };

    /// <summary>
    /// Turns a string or integer id into a plain string or long so the serializer writes it
    /// unchanged; any other id kind becomes null.
    /// </summary>
    private static object? Unwrap(JsonNode? id) => id switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v when v.GetValueKind() == JsonValueKind.Number => v.GetValue<long>(),
        _ => null
    };

    /// <summary>
    /// Copies the buffer and looks only at the first byte: '{' means newline-delimited JSON, and
    /// anything else is read as a header block. On success the consumed bytes are removed from buf;
    /// otherwise buf is left untouched and false means wait for more data.
    /// </summary>
    private static bool TryPopMessage(MemoryStream buf, out string msg)
    {
        msg = "";
        var data = buf.ToArray();
        if (data.Length == 0)
            return false;

        if (data[0] == (byte)'{')
        {
            Ndjson = true;
            var nl = Array.IndexOf(data, (byte)'\n');
            // Without a newline, the whole buffer is taken only if it already parses as complete
            // JSON; a half-received object fails to parse and waits for more data.
            if (nl < 0)
            {
                try
                {
                    var candidate = Encoding.UTF8.GetString(data);
                    JsonNode.Parse(candidate);
                    msg = candidate.Trim();
                    ResetBuf(buf, data, data.Length);
                    return msg.Length > 0;
                }
                catch { return false; }
            }

            msg = Encoding.UTF8.GetString(data, 0, nl).Trim();
            ResetBuf(buf, data, nl + 1);
            return msg.Length > 0;
        }

        var ascii = Encoding.ASCII.GetString(data);
        var headerEnd = ascii.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (headerEnd < 0)
            return false;

        var headers = ascii[..headerEnd];
        // A missing or unparsable Content-Length leaves 0, which yields an empty body.
        var contentLength = 0;
        foreach (var line in headers.Split("\r\n"))
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                int.TryParse(line["Content-Length:".Length..].Trim(), out contentLength);
        }

        var bodyStart = headerEnd + 4;
        // ASCII decoding maps one byte to one char, so this equals bodyStart. Example: the header
        // "Content-Length: 17" ends at index 18, so the body starts at byte 22 and the message is
        // complete once 39 bytes are buffered.
        var bytesBeforeBody = Encoding.ASCII.GetByteCount(ascii[..bodyStart]);
        if (data.Length < bytesBeforeBody + contentLength)
            return false;

        // The body is decoded as UTF-8 from the raw bytes, so Content-Length counts bytes, not
        // characters.
        msg = Encoding.UTF8.GetString(data, bytesBeforeBody, contentLength);
        ResetBuf(buf, data, bytesBeforeBody + contentLength);
        return true;
    }

    /// <summary>
    /// Moves the unconsumed tail to the start of buf; SetLength(0) also resets Position to 0, so
    /// Write lands at the start.
    /// </summary>
    private static void ResetBuf(MemoryStream buf, byte[] data, int skip)
    {
        buf.SetLength(0);
        if (skip < data.Length)
            buf.Write(data, skip, data.Length - skip);
    }

    private static void WriteReply(Stream output, string json)
    {
        if (Ndjson)
        {
            var line = Encoding.UTF8.GetBytes(json + "\n");
            output.Write(line, 0, line.Length);
        }
        else
        {
            var body = Encoding.UTF8.GetBytes(json);
            // Content-Length is the UTF-8 byte count of the body, which matches how TryPopMessage
            // reads it.
            var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
            output.Write(header, 0, header.Length);
            output.Write(body, 0, body.Length);
        }
        output.Flush();
    }
}
