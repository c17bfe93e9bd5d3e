/*
 * Keeps up to 20 recent searches in a text file, newest first. Remember reads the list through
 * Load, moves the entry to the front and rewrites the whole file.
 */
namespace CookieCleaner.Services;

internal static class SearchHistory
{
    public const int MaxItems = 20;

    private static string FilePath => Path.Combine(AppLog.Dir, "search-history.txt");

    public static List<string> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return [];
            // Trims each line, drops blank lines and keeps the first of any case-insensitive
            // duplicates; a read error is logged and yields an empty list.
            return File.ReadAllLines(FilePath)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxItems)
                .ToList();
        }
        catch (Exception ex)
        {
            AppLog.Warn("SearchHistory load " + ex.Message);
            return [];
        }
    }

    public static void Remember(string raw)
    {
        var s = raw.Trim();
        // Inputs shorter than two characters after trimming are not stored.
        if (s.Length < 2) return;
        try
        {
            Directory.CreateDirectory(AppLog.Dir);
            var list = Load();
            // A case-insensitive match is replaced, so searching GitHub.com after github.com
            // leaves only GitHub.com, at the top.
            list.RemoveAll(x => x.Equals(s, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, s);
            if (list.Count > MaxItems)
                list = list.Take(MaxItems).ToList();
            File.WriteAllLines(FilePath, list);
        }
        catch (Exception ex)
        {
            AppLog.Warn("SearchHistory save " + ex.Message);
        }
    }
}
