/*
 * Immutable records for status results: app details, running browsers and each located profile.
 */
using System.Text.Json.Serialization;

namespace CookieCleaner.Services;

internal sealed record StatusDto(
    bool Ok,
    string App,
    string Version,
    int Port,
    string[] BrowsersRunning,
    ProfileDto[] Profiles);

internal sealed record ProfileDto(string Browser, string Name, bool CookieDb);
