/*
 * Flags a cookie name as authentication-like when it contains any listed substring, ignoring case;
 * null or empty names never match.
 */
namespace CookieCleaner.Models;

internal static class AuthCookieNames
{
    private static readonly string[] Needles =
    [
        "session", "token", "auth", "sid", "jwt", "csrf", "login", "oauth",
        "access", "refresh", "remember", "ssid", "sso"
    ];

    public static bool Matches(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        foreach (var n in Needles)
        {
            // This is a substring test, so a name like "xsid_pref" also matches.
            if (name.Contains(n, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
