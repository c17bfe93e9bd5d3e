/*
 * Carries a cookie-clean outcome: success, deleted count, domain, closed browsers, message.
 */
namespace CookieCleaner.Services;

internal sealed record CleanDto(
    bool Ok,
    int Deleted,
    string Domain,
    List<string> ClosedBrowsers,
    string Message);
