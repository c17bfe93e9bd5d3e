/*
 * Holds one cookie row read from a browser database, with display helpers that turn its expiry and
 * flags into text; Selected is the only settable property.
 */
namespace CookieCleaner.Models;

internal sealed class CookieEntry
{
    public bool Selected { get; set; }
    public required BrowserKind Browser { get; init; }
    public required string ProfileName { get; init; }
    public required string CookieDbPath { get; init; }
    public required long RowId { get; init; }
    public required string Host { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public DateTime? ExpiresUtc { get; init; }
    public bool HasExpires { get; init; }
    public bool Secure { get; init; }
    public bool HttpOnly { get; init; }
    public string SameSite { get; init; } = "";
    public string PartitionKey { get; init; } = "";
    public required string NormalizedHost { get; init; }

    public bool IsSession => !HasExpires;
    /// <summary>
    /// Evaluated against the current clock on each read, so an entry can become expired while it is
    /// displayed.
    /// </summary>
    public bool IsExpired => HasExpires && ExpiresUtc is { } e && e < DateTime.UtcNow;
    public bool IsAuthLike => AuthCookieNames.Matches(Name);

    /// <summary>
    /// The cases are checked in order: no expiry gives Session, an expiry flag without a date gives
    /// a dash, a past date gives Expired, and otherwise the local time is shown.
    /// </summary>
    public string ExpiresText =>
        !HasExpires ? "Session" :
        ExpiresUtc is null ? "—" :
        IsExpired ? "Expired" :
        ExpiresUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public string FlagsText
    {
        get
        {
            var f = new List<string>(3);
            if (HttpOnly) f.Add("HttpOnly");
            if (Secure) f.Add("Secure");
            // SameSite is omitted when blank or "unspecified"; HttpOnly, Secure and Lax together
            // give "HttpOnly · Secure · Lax".
            if (!string.IsNullOrWhiteSpace(SameSite) && !SameSite.Equals("unspecified", StringComparison.OrdinalIgnoreCase))
                f.Add(SameSite);
            return f.Count == 0 ? "" : string.Join(" · ", f);
        }
    }
}
