/*
 * Normalizes hosts and user input to a comparable domain form and tests whether a cookie host
 * falls under a domain.
 */
namespace CookieCleaner.Models;

internal static class DomainMatch
{
    public static string NormalizeHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return "";
        var h = host.Trim().TrimStart('.').ToLowerInvariant();
        if (h.StartsWith("www.", StringComparison.Ordinal))
            h = h[4..];
        return h;
    }

    public static string ExtractDomain(string input)
    {
        var s = input.Trim();
        if (s.Length == 0)
            return "";
        if (Uri.TryCreate(s, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
            !string.IsNullOrEmpty(uri.Host))
            return NormalizeHost(uri.Host);
        if (!s.Contains("://", StringComparison.Ordinal) &&
            Uri.TryCreate("https://" + s, UriKind.Absolute, out uri) &&
            !string.IsNullOrEmpty(uri.Host))
            return NormalizeHost(uri.Host);
        return NormalizeHost(s);
    }

    public static bool HostMatchesDomain(string host, string domain)
    {
        var h = NormalizeHost(host);
        var d = NormalizeHost(domain);
        if (d.Length == 0 || h.Length == 0)
            return false;
        // The suffix test needs a dot boundary: api.github.com matches github.com, but
        // notgithub.com does not.
        return h == d || h.EndsWith("." + d, StringComparison.Ordinal);
    }

    /// <summary>
    /// Backslash is escaped first so that the backslashes added for % and _ are not doubled; a_b%c
    /// becomes a\_b\%c.
    /// </summary>
    public static string LikeEscape(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace("%", "\\%", StringComparison.Ordinal)
             .Replace("_", "\\_", StringComparison.Ordinal);
}
