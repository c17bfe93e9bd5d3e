/*
 * Keeps a shared token in api-token.txt under local app data and checks supplied values against
 * it. LoadOrCreate reuses the stored token and creates a new random one only when the file is
 * missing or too short. WriteManifest writes the loopback API and /mcp addresses, the token and a
 * process id to api.json. Matches reads the file again on every call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CookieCleaner.Services;

static class ApiToken
{
    public static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CookieCleaner");

    public static string TokenPath => Path.Combine(Dir, "api-token.txt");
    public static string ManifestPath => Path.Combine(Dir, "api.json");

    public static string LoadOrCreate()
    {
        Directory.CreateDirectory(Dir);
        if (File.Exists(TokenPath))
        {
            var t = File.ReadAllText(TokenPath).Trim();
            // A token shorter than 24 characters after trimming is treated as missing and
            // overwritten below.
            if (t.Length >= 24) return t;
        }

        // The 24 random bytes become 48 lowercase hex characters, e.g. the bytes 0A FF become
        // "0aff".
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        File.WriteAllText(TokenPath, token);
        return token;
    }

    public static void WriteManifest(int port, int pid)
    {
        Directory.CreateDirectory(Dir);
        // Loading here means the token file exists and the manifest lists the same token.
        var token = LoadOrCreate();
        var json = JsonSerializer.Serialize(new
        {
            api = $"http://127.0.0.1:{port}",
            mcp = $"http://127.0.0.1:{port}/mcp",
            token,
            pid,
            listen = "127.0.0.1",
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ManifestPath, json);
    }

    public static bool Matches(string? provided)
    {
        if (string.IsNullOrWhiteSpace(provided)) return false;
        var expected = LoadOrCreate();
        provided = provided.Trim();
        // Accepts the bare token or a "Bearer <token>" value, with the prefix matched in any case,
        // e.g. "bearer abc" becomes "abc".
        if (provided.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            provided = provided["Bearer ".Length..].Trim();
        var a = Encoding.UTF8.GetBytes(expected);
        var b = Encoding.UTF8.GetBytes(provided);
        // FixedTimeEquals compares byte content in constant time, so only a length mismatch
        // returns early.
        if (a.Length != b.Length) return false;
        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}
