/*
 * Declares a positional record holding two integer counts and a list of note strings.
 */
namespace CookieCleaner.Services;

internal sealed record LiveDeleteResult(int DiskDeleted, int CdpOrigins, List<string> Notes);
