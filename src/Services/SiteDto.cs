/*
 * Per-host cookie summaries with expired and auth-like counts and browsers, plus the scan totals;
 * the site list serializes as "list".
 */
namespace CookieCleaner.Services;

internal sealed record SiteDto(
    string Host,
    int Cookies,
    int Expired,
    int AuthLike,
    string[] Browsers);

internal sealed class ScanDto
{
    public int Cookies { get; init; }
    public int Sites { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("list")]
    public List<SiteDto> List { get; init; } = new();
    public List<string> Errors { get; init; } = new();
}
