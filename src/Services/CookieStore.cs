using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using CookieCleaner.Models;

namespace CookieCleaner.Services;

/// <summary>Reads, deletes and backs up the cookie databases of Chrome-family and Firefox profiles.</summary>
internal static class CookieStore
{
    /// <summary>
    /// Per-user location under the local application data folder; Backup creates it on demand and
    /// PruneBackups tolerates it being absent.
    /// </summary>
    public static string BackupRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CookieCleaner", "Backups");

    /// <summary>
    /// Lists a profile's cookies. Tries several ways of reading a database the browser keeps open - in the order they
    /// are most likely to succeed - and returns the first one that yields rows. Only if every method fails does it
    /// throw (so the caller can surface a real error instead of pretending there is nothing to clean).
    /// </summary>
    /// <remarks>
    /// Why so many fallbacks: while the browser is running, the cookie DB is WAL-journaled and locked, and several of
    /// the simpler read paths can fail - a direct <c>SELECT</c> may hit SQLITE_LOCKED/BUSY, and some path spellings
    /// can fail to open the file at all.
    /// </remarks>
    public static List<CookieEntry> List(BrowserProfile profile)
    {
        if (!profile.CookieDbExists) return [];

        // Only the last exception is kept, so a thrown error reflects the final method tried, not
        // the first one that failed.
        Exception? last = null;
        // Holds the first successful but empty result so an empty profile returns empty instead of
        // throwing when a later method fails.
        List<CookieEntry>? firstEmpty = null;
        // Order matters: copies come first so the live file is touched least, and the
        // lock-bypassing live opens are last because nolock and immutable can read inconsistent
        // pages.
        foreach (var attempt in new (string Name, Func<List<CookieEntry>> Run)[]
        {
            ("sqlite-backup", () => ListViaBackup(profile)),   // SQLite online-backup copy
            ("snapshot-wal",  () => ListViaSnapshot(profile, true)),
            ("snapshot-main", () => ListViaSnapshot(profile, false)),
            ("live-ro",       () => Read(profile, profile.CookieDbPath, OpenStyle.ReadOnly)),
            ("live-nolock",   () => Read(profile, profile.CookieDbPath, OpenStyle.NoLock)),
            ("live-immutable",() => Read(profile, profile.CookieDbPath, OpenStyle.Immutable)),
        })
        {
            try
            {
                var rows = attempt.Run();
                AppLog.Info($"List {profile.Kind}/{profile.DisplayName} via {attempt.Name} rows={rows.Count}");
                // A successful read with rows ends the search immediately; later methods are never
                // tried.
                if (rows.Count > 0) return rows;
                firstEmpty ??= rows;   // empty but successful - keep as a fallback, prefer a method that might find rows
            }
            catch (Exception ex)
            {
                last = ex;
                AppLog.Warn($"List {profile.Kind}/{profile.DisplayName} {attempt.Name}: {ex.GetType().Name} {ex.Message}");
            }
        }

        // An empty success outranks any failure, so a locked-but-readable empty DB never raises.
        if (firstEmpty is not null) return firstEmpty;                       // genuinely empty profile
        if (last is not null) throw last;                                    // every method failed - let caller surface it
        // Reached only if the attempt list is empty, since every attempt either succeeds or
        // records an exception.
        return [];
    }

    /// <summary>True when the DB write may have failed because the browser had it locked (Windows / SQLite busy).</summary>
    public static bool LooksLocked(Exception ex)
    {
        // Matching on message text covers SQLite, Windows sharing and .NET IO errors alike, but
        // the match depends on English wording.
        var message = ex.Message;
        return message.Contains("locked", StringComparison.OrdinalIgnoreCase)
            || message.Contains("busy", StringComparison.OrdinalIgnoreCase)
            || message.Contains("sharing violation", StringComparison.OrdinalIgnoreCase)
            || message.Contains("being used by another", StringComparison.OrdinalIgnoreCase)
            || message.Contains("process cannot access", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the SQLite journal sidecar (<c>Cookies.sqlite-wal</c>) exists and has bytes in it.</summary>
    public static bool HasWalSidecar(string dbPath) => File.Exists(dbPath + "-wal") && new FileInfo(dbPath + "-wal").Length > 0;

    /// <summary>
    /// Deletes the given cookies from disk, grouped per cookie database, optionally backing each database up first.
    /// A database that cannot be written is logged and skipped. Returns the number of deleted rows.
    /// </summary>
    public static int Delete(IReadOnlyList<CookieEntry> entries, bool backup)
    {
        if (entries.Count == 0) return 0;
        // Groups case-insensitively because Windows paths differ only in casing can name the same
        // file.
        var byDb = entries.GroupBy(e => e.CookieDbPath, StringComparer.OrdinalIgnoreCase);
        var deleted = 0;
        foreach (var group in byDb)
        {
            // Browser and profile name are taken from the first entry, assuming all entries of one
            // DB share them.
            var sample = group.First();
            try
            {
                if (backup)
                {
                    try { Backup(sample.Browser, sample.ProfileName, group.Key); }
                    catch (Exception bex) { AppLog.Warn($"backup skipped: {bex.Message}"); }  // never let a backup failure abort the delete
                }
                // A failure here is logged and the loop continues, so rows already deleted in
                // other databases still count in the total.
                deleted += DeleteInDb(group.Key, sample.Browser, group.ToList());
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, $"Delete {sample.Browser}/{sample.ProfileName}");
            }
        }
        return deleted;
    }

    /// <summary>Copies the cookie database family into the backup folder. Returns the backup file path.</summary>
    public static string Backup(BrowserKind browser, string profileName, string dbPath)
    {
        Directory.CreateDirectory(BackupRoot);
        // Minute resolution: two backups of the same browser and profile within one minute share a
        // name, and the later copy overwrites the earlier.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");
        // Invalid filename characters become "_", e.g. "Work: A/B" yields "Work_ A_B".
        var safeProfile = string.Join("_", profileName.Split(Path.GetInvalidFileNameChars()));
        var dest = Path.Combine(BackupRoot, $"{stamp} - {browser} - {safeProfile} - Cookies.sqlite");
        CopyDbFamily(dbPath, dest, includeWal: true);
        // Runs after the copy so the new backup counts toward the 40 kept.
        PruneBackups(keep: 40);
        return dest;
    }

    // -------------------------------------------------------------------------
    // DB IO
    // -------------------------------------------------------------------------

    /// <summary>
    /// Deletes rows in one per-profile cookie DB, retrying up to 5 times on failure (e.g. SQLITE_LOCKED/BUSY while the
    /// browser runs). After committing it calls <c>wal_checkpoint(TRUNCATE)</c> so the deletion lands in the main DB file.
    /// </summary>
    private static int DeleteInDb(string dbPath, BrowserKind kind, List<CookieEntry> rows)
    {
        if (rows.Count == 0) return 0;
        Exception? last = null;
        // Waits 250, 500, 750, 1000 ms after attempts 1 to 4 (and 1250 ms after the fifth before
        // throwing), on top of the 20 s busy timeout per open.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                using var con = Open(dbPath, readOnly: false);
                // One transaction per attempt: a failure rolls back every row, so a retry never
                // double-counts deletions.
                using var tx = con.BeginTransaction();
                var count = 0;
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Rows are matched on host, name and path rather than RowId, so any duplicates
                    // sharing those three keys, such as differently partitioned copies, are all
                    // deleted.
                    cmd.CommandText = kind == BrowserKind.Firefox
                        ? "DELETE FROM moz_cookies WHERE host = $h AND name = $n AND path = $p"
                        : "DELETE FROM cookies WHERE host_key = $h AND name = $n AND path = $p";
                    var ph = cmd.Parameters.Add("$h", SqliteType.Text);
                    var pn = cmd.Parameters.Add("$n", SqliteType.Text);
                    var pp = cmd.Parameters.Add("$p", SqliteType.Text);
                    foreach (var row in rows)
                    {
                        ph.Value = row.Host; pn.Value = row.Name; pp.Value = row.Path;
                        // Counts affected rows, which may exceed the number of entries when
                        // several rows match one key.
                        count += cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();

                // Force the WAL into the main DB. TRUNCATE = checkpoint AND truncate WAL to zero; the browser may hold
                // its own reader, so this checkpoint can fail; we swallow that since the commit already landed.
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    try { cmd.ExecuteNonQuery(); } catch { /* best effort - commit already durable via WAL */ }
                }

                AppLog.Info($"SQLite delete {Path.GetFileName(Path.GetDirectoryName(dbPath))} rows={count} attempt={attempt}");
                return count;
            }
            catch (Exception ex)
            {
                last = ex;
                AppLog.Warn($"SQLite delete attempt {attempt} {ex.Message}");
                Thread.Sleep(250 * attempt);
            }
        }
        // The fallback IOException only applies if no attempt ever ran.
        throw last ?? new IOException($"Could not write {dbPath}");
    }

    /// <summary>Reads via the SQLite online-backup API into a temporary copy.</summary>
    private static List<CookieEntry> ListViaBackup(BrowserProfile profile)
    {
        var tempDir = NewTempDir();
        try
        {
            var temp = Path.Combine(tempDir, "cookies.db");
            // The source is closed before Read opens the temp copy, so the live DB is held only
            // for the backup step.
            using (var src = Open(profile.CookieDbPath, OpenStyle.ReadOnly))
            using (var dst = Open(temp, OpenStyle.ReadWriteCreate))
                src.BackupDatabase(dst);
            return Read(profile, temp, OpenStyle.ReadOnly);
        }
        finally { TryDeleteDir(tempDir); }
    }

    private static List<CookieEntry> ListViaSnapshot(BrowserProfile profile, bool includeWal)
    {
        var tempDir = NewTempDir();
        try
        {
            var temp = Path.Combine(tempDir, "cookies.db");
            // With includeWal false the copy reflects only checkpointed data, so recent cookies
            // may be missing.
            CopyDbFamily(profile.CookieDbPath, temp, includeWal);
            return Read(profile, temp, OpenStyle.ReadOnly);
        }
        finally { TryDeleteDir(tempDir); }
    }

    /// <summary>
    /// dbPath may be a temp copy, but entries still record profile.CookieDbPath so deletes target
    /// the real file.
    /// </summary>
    private static List<CookieEntry> Read(BrowserProfile profile, string dbPath, OpenStyle style)
    {
        using var conn = Open(dbPath, style);
        return profile.Kind == BrowserKind.Firefox
            ? ReadFirefox(conn, profile)
            : ReadChromium(conn, profile);
    }

    private static string NewTempDir()
    {
        // A fresh GUID folder per read keeps concurrent reads from sharing temp files.
        var dir = Path.Combine(Path.GetTempPath(), "CookieCleaner", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Cleanup failures are ignored so that they never mask the read result or error.
    /// </summary>
    private static void TryDeleteDir(string tempDir) { try { Directory.Delete(tempDir, true); } catch { } }

    private static List<CookieEntry> ReadChromium(SqliteConnection conn, BrowserProfile profile)
    {
        var columns = ColumnNames(conn, "cookies");
        // An empty column set means the table does not exist, which is treated as no cookies.
        if (columns.Count == 0) return [];
        var hasHasExpires = columns.Contains("has_expires");
        var hasSameSite = columns.Contains("samesite");
        var hasPartition = columns.Contains("top_frame_site_key");
        var hasSecure = columns.Contains("is_secure");
        var hasHttpOnly = columns.Contains("is_httponly");

        // Optional columns are selected only when present, so older and newer Chromium schemas
        // both read.
        var sql = $"""
            SELECT rowid AS rid,
                   host_key,
                   name,
                   path,
                   expires_utc
                   {(hasHasExpires ? ", has_expires" : "")}
                   {(hasSecure ? ", is_secure" : "")}
                   {(hasHttpOnly ? ", is_httponly" : "")}
                   {(hasSameSite ? ", samesite" : "")}
                   {(hasPartition ? ", top_frame_site_key" : "")}
            FROM cookies
            """;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var list = new List<CookieEntry>();
        while (reader.Read())
        {
            var host = reader["host_key"] as string ?? "";
            var expires = ChromiumTime(GetInt64(reader, "expires_utc"));
            // Without has_expires a cookie counts as session only if expires_utc is missing or
            // zero.
            var session = hasHasExpires ? GetInt64(reader, "has_expires") == 0 : expires is null;
            list.Add(new CookieEntry
            {
                Browser = profile.Kind,
                ProfileName = profile.DisplayName,
                CookieDbPath = profile.CookieDbPath,
                RowId = GetInt64(reader, "rid"),
                Host = host,
                Name = reader["name"] as string ?? "",
                Path = reader["path"] as string ?? "/",
                ExpiresUtc = expires,
                HasExpires = !session,
                Secure = hasSecure && GetInt64(reader, "is_secure") != 0,
                HttpOnly = hasHttpOnly && GetInt64(reader, "is_httponly") != 0,
                SameSite = hasSameSite ? ChromiumSameSite(GetInt64(reader, "samesite")) : "",
                PartitionKey = hasPartition ? reader["top_frame_site_key"] as string ?? "" : "",
                NormalizedHost = DomainMatch.NormalizeHost(host),
            });
        }
        return list;
    }

    private static List<CookieEntry> ReadFirefox(SqliteConnection conn, BrowserProfile profile)
    {
        var columns = ColumnNames(conn, "moz_cookies");
        if (columns.Count == 0) return [];
        // Uses id when present, otherwise SQLite's implicit rowid.
        var rowIdColumn = columns.Contains("id") ? "id" : "rowid";
        var hasSameSite = columns.Contains("sameSite") || columns.Contains("samesite");
        // Column lookup is case-insensitive, so this chooses the spelling to put in SQL when
        // either exists.
        var sameSiteCol = columns.Contains("sameSite") ? "sameSite" : "samesite";
        var hasOriginAttrs = columns.Contains("originAttributes");

        var sql = $"""
            SELECT {rowIdColumn} AS rid,
                   host,
                   name,
                   path,
                   expiry,
                   isSecure,
                   isHttpOnly
                   {(hasSameSite ? $", {sameSiteCol} AS ss" : "")}
                   {(hasOriginAttrs ? ", originAttributes" : "")}
            FROM moz_cookies
            """;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var list = new List<CookieEntry>();
        while (reader.Read())
        {
            var host = reader["host"] as string ?? "";
            var expiry = GetInt64(reader, "expiry");
            // Expiry of zero or below is treated as a session cookie; positive values are Unix
            // seconds.
            var hasExp = expiry > 0;
            DateTime? expires = hasExp ? DateTimeOffset.FromUnixTimeSeconds(expiry).UtcDateTime : null;
            list.Add(new CookieEntry
            {
                Browser = profile.Kind,
                ProfileName = profile.DisplayName,
                CookieDbPath = profile.CookieDbPath,
                RowId = GetInt64(reader, "rid"),
                Host = host,
                Name = reader["name"] as string ?? "",
                Path = reader["path"] as string ?? "/",
                ExpiresUtc = expires,
                HasExpires = hasExp,
                Secure = GetInt64(reader, "isSecure") != 0,
                HttpOnly = GetInt64(reader, "isHttpOnly") != 0,
                SameSite = hasSameSite ? FirefoxSameSite(GetInt64(reader, "ss")) : "",
                PartitionKey = hasOriginAttrs ? reader["originAttributes"] as string ?? "" : "",
                NormalizedHost = DomainMatch.NormalizeHost(host),
            });
        }
        return list;
    }

    // -------------------------------------------------------------------------
    // Connection / copy helpers
    // -------------------------------------------------------------------------

    /// <summary>How to open a cookie DB - the options trade write access vs. being able to read a live, in-use database.</summary>
    private enum OpenStyle
    {
        /// <summary>Plain read-only - works when the browser is closed.</summary>
        ReadOnly,
        /// <summary>Plain read-write, for the deleting connection.</summary>
        ReadWrite,
        /// <summary>Read-write + create, for the SQLite backup destination temp file.</summary>
        ReadWriteCreate,
        /// <summary>Read-only with <c>nolock</c> - reads without taking the file lock.</summary>
        NoLock,
        /// <summary>Read-only with <c>immutable</c> - treats the file as unchanging.</summary>
        Immutable,
    }

    private static SqliteConnection Open(string dbPath, bool readOnly)
        => Open(dbPath, readOnly ? OpenStyle.ReadOnly : OpenStyle.ReadWrite);

    private static SqliteConnection Open(string dbPath, OpenStyle style)
    {
        return style switch
        {
            OpenStyle.Immutable => OpenCore(dbPath, SqliteOpenMode.ReadOnly, "immutable=1", busyMs: 1500),
            OpenStyle.NoLock => OpenCore(dbPath, SqliteOpenMode.ReadOnly, "nolock=1", busyMs: 1500),
            OpenStyle.ReadWriteCreate => OpenCore(dbPath, SqliteOpenMode.ReadWriteCreate, null, busyMs: 20000),
            OpenStyle.ReadWrite => OpenCore(dbPath, SqliteOpenMode.ReadWrite, null, busyMs: 20000),
            _ => OpenCore(dbPath, SqliteOpenMode.ReadOnly, null, busyMs: 2000),
        };
    }

    private static SqliteConnection OpenCore(string dbPath, SqliteOpenMode mode, string? extra, int busyMs)
    {
        // URI parameters need a file: URI with forward slashes; plain paths are used when no
        // parameter is set.
        var ds = extra is null ? dbPath : $"file:{dbPath.Replace('\\', '/')}?{extra}";
        // Pooling is off so disposing the connection really releases the file handle on the
        // browser's DB.
        var csb = new SqliteConnectionStringBuilder { DataSource = ds, Mode = mode, Cache = SqliteCacheMode.Private, Pooling = false };
        var conn = new SqliteConnection(csb.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Writers wait up to 20 s for the browser's lock; readers give up fast so the next
        // fallback is tried.
        cmd.CommandText = $"PRAGMA busy_timeout={busyMs};";
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Copies the SQLite database family (main file, and with <paramref name="includeWal"/> also -wal + -journal) to
    /// <paramref name="destDb"/>. While the browser runs, the -wal file holds the recent session state, so a copy of
    /// only the main file can miss it. The destination is left without -shm (SQLite recreates it).
    /// </summary>
    internal static void CopyDbFamily(string sourceDb, string destDb, bool includeWal = true)
    {
        CopyShared(sourceDb, destDb);
        // A stale -shm could describe a WAL that no longer matches the copied files.
        TryDelete(destDb + "-shm");                          // rebuild on open; do not carry a stale -shm into the copy
        // Stale -wal or -journal at the destination are removed so an older WAL is not replayed
        // into a main-only snapshot.
        if (!includeWal) { TryDelete(destDb + "-wal"); TryDelete(destDb + "-journal"); return; }
        var srcWal = sourceDb + "-wal";
        if (File.Exists(srcWal)) CopyShared(srcWal, destDb + "-wal");
        var srcJournal = sourceDb + "-journal";
        if (File.Exists(srcJournal)) { try { CopyShared(srcJournal, destDb + "-journal"); } catch (IOException) { /* rollback journal may briefly vanish */ } }
    }
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ } }

    /// <summary>Copy the file opening it with the sharing flags that let the browser keep writing cookies while we copy.</summary>
    private static void CopyShared(string src, string dest)
    {
        IOException? last = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try { CopyViaHandle(src, dest); return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { last = ex as IOException ?? new IOException(ex.Message, ex); }

            // Tries progressively narrower sharing, as some writers refuse readers that ask for
            // write or delete sharing.
            foreach (var share in new[] { FileShare.Read | FileShare.Write | FileShare.Delete, FileShare.ReadWrite, FileShare.Read })
            {
                try
                {
                    using var input = new FileStream(src, FileMode.Open, FileAccess.Read, share, 65536, FileOptions.SequentialScan);
                    using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
                    input.CopyTo(output);
                    return;
                }
                catch (IOException ex) { last = ex; }
            }

            // Backs off 80, 160, 240 ms between rounds.
            Thread.Sleep(80 * attempt);
        }
        throw last ?? new IOException($"Could not copy {src}");
    }

    /// <summary>Copy via a share-everything file handle, reading the file in 64 KB blocks.</summary>
    private static void CopyViaHandle(string src, string dest)
    {
        using var handle = File.OpenHandle(src, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.SequentialScan);
        using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[1 << 16];
        long offset = 0;
        while (true)
        {
            // Positional reads go through RandomAccess, so no stream position is kept on the
            // shared handle.
            var read = RandomAccess.Read(handle, buffer, offset);
            if (read == 0) break;
            output.Write(buffer, 0, read);
            offset += read;
        }
    }

    private static HashSet<string> ColumnNames(SqliteConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        // Table name is interpolated, so callers pass only fixed literals.
        cmd.CommandText = $"PRAGMA table_info({table});";
        using var reader = cmd.ExecuteReader();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) names.Add(reader["name"] as string ?? "");
        return names;
    }

    private static long GetInt64(SqliteDataReader r, string col)
    {
        var i = r.GetOrdinal(col);
        // NULL columns read as 0, which the callers treat as false, session or no expiry.
        return r.IsDBNull(i) ? 0 : r.GetInt64(i);
    }

    /// <summary>Chromium stores microseconds since 1601-01-01 UTC.</summary>
    private static DateTime? ChromiumTime(long microseconds)
    {
        if (microseconds <= 0) return null;
        // Times 10 converts microseconds to 100-ns file-time ticks, e.g. 13_300_000_000_000_000 µs
        // becomes 133_000_000_000_000_000 ticks; overflow or out-of-range values give null.
        try { return DateTime.FromFileTimeUtc(checked(microseconds * 10)); }
        catch { return null; }
    }

    private static string ChromiumSameSite(long v) => v switch
    {
        0 => "no_restriction",
        1 => "lax",
        2 => "strict",
        _ => "unspecified",
    };

    private static string FirefoxSameSite(long v) => v switch
    {
        0 => "none",
        1 => "lax",
        2 => "strict",
        _ => "unspecified",
    };

    private static void PruneBackups(int keep)
    {
        try
        {
            var dir = new DirectoryInfo(BackupRoot);
            // Newest files by creation time are kept; only *.sqlite files are counted, and a pruned
            // backup takes its -wal and -journal copies with it.
            foreach (var old in dir.GetFiles("*.sqlite").OrderByDescending(f => f.CreationTimeUtc).Skip(keep))
                try { old.Delete(); TryDelete(old.FullName + "-wal"); TryDelete(old.FullName + "-journal"); } catch { /* keep backup if pruning fails */ }
        }
        catch { /* Backups retention is best effort. */ }
    }
}
