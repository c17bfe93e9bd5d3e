/*
 * Describes one browser profile and its cookie database path; CookieDbExists checks the file
 * system on every read, so its value can change between reads.
 */
namespace CookieCleaner.Models;

internal sealed class BrowserProfile
{
    public required BrowserKind Kind { get; init; }
    public required string DisplayName { get; init; }
    public required string ProfileDir { get; init; }
    public required string CookieDbPath { get; init; }
    public bool CookieDbExists => File.Exists(CookieDbPath);
    public string KindName => Kind.ToString();
}

internal enum BrowserKind
{
    Chrome,
    Edge,
    Firefox
}
