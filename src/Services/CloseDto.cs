/*
 * Carries browser-close messages plus the entries reported as still running.
 */
namespace CookieCleaner.Services;

internal sealed record CloseDto(
    List<string> Messages,
    string[] StillRunning);
