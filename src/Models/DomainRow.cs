/*
 * Per-host summary row: cookie count, expired count and browser list text.
 */
namespace CookieCleaner.Models;

internal sealed class DomainRow
{
    public required string Host { get; init; }
    public int Count { get; init; }
    public int ExpiredCount { get; init; }
    public string Browsers { get; init; } = "";
}
