/*
 * A SQLite store for the Service that holds settings, the package library and folders, target
 * lists, credential profiles, runbooks, schedules, jobs with their per-target rows, access
 * entries, and the migration and audit logs. EnsureCreated has to run first: it creates any
 * missing tables, puts the file in WAL mode and runs Migrate, which adds the job_targets
 * item-count columns and stamps the schema version. Every instance method opens its own
 * short-lived connection through Open, either directly or through another method, and multi-row
 * rewrites run inside one transaction. Times are stored as local invariant text, so plain SQL
 * string comparisons order them correctly. Job and target status moves through CreateJob,
 * SetTargetRunning, SetTargetResult and RecomputeJobStatus.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using AutoDeployKit.Models;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;

namespace AutoDeployKit.ServiceHost;

// The Service's SQLite database. WAL mode, one file, schema
// versioned in meta.
//
// A database stamped with an older schema version (or not stamped at all) is
// wound forward; missing columns are added only after checking the table's
// shape, so the upgrade is safe on either shape.
public sealed class Database
{
    /// <summary>
    /// Migrate stamps this into meta.schema_version whenever the stored value differs. Migrate's
    /// upgrade work is keyed on "version &lt; 2", so raising this number needs a matching block
    /// there; otherwise the stamp would vouch for columns that were never added.
    /// </summary>
    public const int SchemaVersion = 2;

    /// <summary>
    /// Only builds the connection string; no file is touched until Open. ReadWriteCreate lets the
    /// first Open create the file when it is missing. Pooling lets the many short-lived connections
    /// opened per call reuse handles.
    /// </summary>
    public Database(string path)
    {
        FilePath = path;
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true,
        };
        _connectionString = builder.ToString();
    }

    public string FilePath { get; }
    /// <summary>
    /// Built once in the constructor and reused by every Open call.
    /// </summary>
    private readonly string _connectionString;

    public SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        // busy_timeout: WAL + local service makes this cheap insurance.
        using var pragma = c.CreateCommand();
        // SQLite leaves foreign keys off on each new connection. Without this line the ON DELETE
        // CASCADE and SET NULL clauses in Schema do nothing, and DeleteRunbook,
        // ClearFinishedHistory, PruneHistory and DeleteProfile would leave dependent rows behind.
        // busy_timeout makes a blocked write wait up to 10000 ms (10 s) instead of failing at
        // once.
        pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=10000;";
        pragma.ExecuteNonQuery();
        return c;
    }

    // Creates the schema when the file is new. Returns true when this call
    // created the database (nothing existed before).
    public bool EnsureCreated()
    {
        using var c = Open();
        bool isNew;
        using (var q = c.CreateCommand())
        {
            // This check must run before Schema executes, because Schema creates meta; after that
            // the table always exists and no file would ever look new.
            q.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='meta'";
            isNew = Convert.ToInt64(q.ExecuteScalar()) == 0;
        }
        // WAL mode is a permanent property of the database file: the first
        // connection to issue this converts the journal, and it stays in WAL
        // for every later open. Do it before the schema bootstrap so even the
        // very first audit/migration write lands in a WAL-mode file.
        Exec(c, "PRAGMA journal_mode=WAL;");
        // Every statement in Schema is CREATE ... IF NOT EXISTS. On an existing file it only adds
        // missing tables and indexes and never changes existing ones, so column changes belong in
        // Migrate.
        Exec(c, Schema);
        // created_at is written only when the meta table was absent at the check above, so it
        // records the first creation and is never rewritten.
        if (isNew) SetMeta(c, "created_at", Now());
        // Migrate runs on every start, a brand-new file included; a new file also needs the
        // upgrade block, for the reason given there.
        Migrate(c, isNew);
        return isNew;
    }

    // ---- schema evolution ----

    private void Migrate(SqliteConnection c, bool isNew)
    {
        // A new file is treated as version 1, not SchemaVersion, because Schema's job_targets has
        // no items_done, items_skipped or items_failed columns and only the upgrade block adds
        // them. An existing file with a missing or non-numeric stamp is also read as 1. Example: a
        // stamp of "2" skips the block, while a missing stamp runs it.
        var version = isNew ? 1 : (int.TryParse(GetMeta(c, "schema_version"), out var v) ? v : 1);
        // Databases below version 2 (stamped or unstamped) get the missing
        // job_targets columns and a package_type backfill; the current version
        // is stamped afterwards.
        if (version < 2)
        {
            // Stays false for a new file even though the block runs, so it reads true only for a
            // file that already existed below version 2.
            UpgradedFromOlderSchema = !isNew;
            // Older databases may lack these job_targets columns; ALTER once when missing.
            foreach (var col in new[] { "items_done", "items_skipped", "items_failed" })
            {
                // Checking the table's real shape makes the block safe to repeat. A file that
                // already has a column, for instance after a partly finished upgrade, skips that
                // ALTER instead of failing with a duplicate-column error.
                if (!HasColumn(c, "job_targets", col))
                    Exec(c, $"ALTER TABLE job_targets ADD COLUMN {col} INTEGER NULL");
            }
            // Backfill the recorded package type from the stored JSON for rows that predate it.
            using var t = c.BeginTransaction();
            // Query reads every row into a list and closes its reader before any UPDATE runs. Each
            // row's package_type is overwritten from its JSON, including rows that already had a
            // type.
            foreach (var (name, json) in Query(c,
                "SELECT name, json FROM packages", r => (r.GetString(0), r.GetString(1))))
            {
                // The catch covers both deserialization and the update. A row whose JSON is the
                // literal null deserializes to null and is skipped as well, so that row keeps
                // whatever package_type it had.
                try
                {
                    var entry = JsonSerializer.Deserialize<PackageEntry>(json, EntryJson);
                    if (entry is not null)
                        Exec(c, t, "UPDATE packages SET package_type=$t WHERE name=$n",
                            ("$t", entry.PackageType.ToString()), ("$n", name));
                }
                catch { /* a damaged row simply keeps no recorded type */ }
            }
            // The backfilled types become visible together at commit. The ALTERs above ran outside
            // this transaction and are already in place.
            t.Commit();
        }
        // The stamp is written after the upgrade work. If the process stops mid-upgrade, the old
        // stamp stays and the block reruns on the next start, which the HasColumn checks keep
        // harmless.
        if (version != SchemaVersion) SetMeta(c, "schema_version", SchemaVersion.ToString(CultureInfo.InvariantCulture));
    }

    // True when the given table already has the named column. PRAGMA table_info
    // is cheap on a small table and lets the migration check shape rather than
    // assume from a stamped version.
    private static bool HasColumn(SqliteConnection c, string table, string column) =>
        Query(c, $"PRAGMA table_info({table})", r => r.GetString(1))
            .Contains(column, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null both for a missing key and for a NULL value, because Scalar maps DBNull to null
    /// and the as-cast turns anything that is not a string into null.
    /// </summary>
    private string? GetMeta(SqliteConnection c, string key) =>
        Scalar(c, "SELECT value FROM meta WHERE key=$k", ("$k", key)) as string;

    /// <summary>
    /// Set only by Migrate during EnsureCreated, so it means nothing until that call has run.
    /// </summary>
    public bool UpgradedFromOlderSchema { get; private set; }
    /// <summary>
    /// Unlike Migrate, which reads an unstamped file as version 1, this returns 0 for a missing or
    /// unparsable stamp, so callers can tell a file that was never stamped.
    /// </summary>
    public int SchemaVersionInDb()
    {
        using var c = Open();
        return int.TryParse(GetMeta(c, "schema_version"), out var v) ? v : 0;
    }
    // Recorded package type for a library entry, regardless of how it was imported.
    public string? PackageTypeOf(string name)
    {
        using var c = Open();
        // Null when no package has this name or its package_type is NULL. The name column is
        // COLLATE NOCASE, so the match ignores case.
        return Scalar(c, "SELECT package_type FROM packages WHERE name=$n", ("$n", name)) as string;
    }

    // ---- time: invariant local "yyyy-MM-ddTHH:mm:ss", lexicographically sortable ----

    public static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// A null input gives a null result. The fixed-width, zero-padded format has no offset, so for
    /// local times text order equals time order ("T09:05:00" sorts before "T10:00:00" on the same
    /// day). The SQL comparisons on next_run_at, next_retry_at and created_at rely on this.
    /// Fractions of a second are dropped.
    /// </summary>
    public static string? Fmt(DateTime? d) => d?.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// Anything that is not a string, including the null that callers pass for a NULL column,
    /// yields null. So does a string that TryParse rejects.
    /// </summary>
    public static DateTime? Parse(object? v) =>
        v is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    // ---- tiny ADO.NET helpers: raw SQL, parameters always bound ----

    public static void Exec(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        // Runs one statement on the caller's connection outside any transaction. Because it is
        // public, code holding a connection from Open can use it too.
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // A null value is bound as DBNull.Value so it reaches SQLite as NULL. Parameters bind by
        // name, so each "$x" in the SQL needs a matching tuple.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Enlists the command in t, so its write commits or rolls back together with the rest of the
    /// batch.
    /// </summary>
    private static void Exec(SqliteConnection c, SqliteTransaction t, string sql, params (string, object?)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = t;
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// ExecuteScalar returns the first column of the first row, or null when the query returns no
    /// rows.
    /// </summary>
    private static object? Scalar(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var v = cmd.ExecuteScalar();
        // Folding DBNull into null lets callers use a single "as string" or null check for both
        // "no row" and "NULL value".
        return v is DBNull ? null : v;
    }

    /// <summary>
    /// Reads every row into a list before the reader and command are disposed. Callers can
    /// therefore run more statements on the same connection while they walk the result.
    /// </summary>
    private static List<T> Query<T>(SqliteConnection c, string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var rows = new List<T>();
        while (r.Read()) rows.Add(map(r));
        return rows;
    }

    /// <summary>
    /// Columns are looked up by name through GetOrdinal, so these helpers work with SELECT * and do
    /// not depend on column order. A NULL column becomes null.
    /// </summary>
    private static string? Str(SqliteDataReader r, string col)
    { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : r.GetString(i); }
    private static long? Long(SqliteDataReader r, string col)
    { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : r.GetInt64(i); }
    /// <summary>
    /// A NULL column reads as 0. A value outside int range is truncated by the cast rather than
    /// rejected.
    /// </summary>
    private static int Int(SqliteDataReader r, string col) => (int)(Long(r, col) ?? 0);
    /// <summary>
    /// Any non-zero integer is true; NULL reads as false.
    /// </summary>
    private static bool Bool(SqliteDataReader r, string col) => (Long(r, col) ?? 0) != 0;
    /// <summary>
    /// Text dates go through Parse, so a malformed or NULL value becomes null instead of throwing.
    /// </summary>
    private static DateTime? Date(SqliteDataReader r, string col) => Parse(Str(r, col));

    /// <summary>
    /// Upsert keyed on meta.key: the first write inserts the row and later writes replace its
    /// value.
    /// </summary>
    private static void SetMeta(SqliteConnection c, string key, string value) =>
        Exec(c, "INSERT INTO meta(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
            ("$k", key), ("$v", value));

    // ---- settings ----

    public string? GetSetting(string key)
    {
        using var c = Open();
        // Null for a missing key or a NULL value.
        return Scalar(c, "SELECT value FROM settings WHERE key=$k", ("$k", key)) as string;
    }

    public void SetSetting(string key, string? value)
    {
        using var c = Open();
        // A null value deletes the row, after which GetSetting returns null and GetIntSetting its
        // fallback. An empty string, by contrast, is stored as "".
        if (value is null) { Exec(c, "DELETE FROM settings WHERE key=$k", ("$k", key)); return; }
        Exec(c, "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
            ("$k", key), ("$v", value));
    }

    /// <summary>
    /// A missing, empty or non-integer value gives the fallback. NumberStyles.Integer allows
    /// surrounding whitespace and a leading sign, so " 12 " gives 12 and "-3" gives -3, while
    /// "12.5" or "abc" give the fallback.
    /// </summary>
    public int GetIntSetting(string key, int fallback) =>
        int.TryParse(GetSetting(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    // ---- audit ----

    public void Audit(string who, string action, string detail)
    {
        // Every exception is swallowed, including a failure to open the database, so a failed
        // audit write cannot abort the caller's operation. The entry is then simply lost.
        try
        {
            using var c = Open();
            Exec(c, "INSERT INTO audit(at,who,action,detail) VALUES($a,$w,$x,$d)",
                ("$a", Now()), ("$w", who), ("$x", action), ("$d", detail));
        }
        catch { /* audit must never break an operation */ }
    }

    // ---- package library + folders ----

    public (List<PackageEntry> Packages, List<string> Folders) GetLibrary()
    {
        using var c = Open();
        // Entries are rebuilt from the json column alone; the separate folder, type and path
        // columns are not read back. A row whose JSON is the literal null comes back as null and
        // is filtered out, while malformed JSON throws.
        var packages = Query(c, "SELECT json FROM packages ORDER BY name COLLATE NOCASE",
            r => JsonSerializer.Deserialize<PackageEntry>(r.GetString(0), EntryJson)!)
            .Where(p => p is not null).ToList();
        // Sorted ignoring case, matching the NOCASE primary key on path.
        var folders = Query(c, "SELECT path FROM folders ORDER BY path COLLATE NOCASE", r => r.GetString(0));
        return (packages, folders);
    }

    public void SaveLibrary(IEnumerable<PackageEntry> packages, IEnumerable<string> folders)
    {
        using var c = Open();
        // A full replace inside one transaction: other connections see either the old library or
        // the new one, never the empty state between the DELETEs and the inserts.
        using var t = c.BeginTransaction();
        Exec(c, t, "DELETE FROM packages");
        Exec(c, t, "DELETE FROM folders");
        // The case-insensitive Distinct mirrors the NOCASE primary key, and INSERT OR IGNORE
        // guards against any collision that remains.
        foreach (var f in folders.Distinct(StringComparer.OrdinalIgnoreCase))
            Exec(c, t, "INSERT OR IGNORE INTO folders(path) VALUES($p)", ("$p", f));
        // An upsert rather than a plain insert, so two input entries whose names differ only in
        // case do not fail the batch; the later entry wins.
        foreach (var p in packages) UpsertPackage(c, t, p);
        t.Commit();
    }

    private static void UpsertPackage(SqliteConnection c, SqliteTransaction t, PackageEntry p)
    {
        // Each entry is stored twice: whole as JSON, which is what readers deserialize, and as
        // separate name, folder, type and path columns for SQL lookups such as PackageTypeOf. A
        // null Folder is stored as "" for the NOT NULL column, and updated_at is always the
        // current time.
        Exec(c, t, @"INSERT INTO packages(name,folder,package_type,package_path,json,updated_at) VALUES($n,$f,$t,$p,$j,$u)
ON CONFLICT(name) DO UPDATE SET folder=excluded.folder, package_type=excluded.package_type,
  package_path=excluded.package_path, json=excluded.json, updated_at=excluded.updated_at",
            ("$n", p.Name), ("$f", p.Folder ?? ""), ("$t", p.PackageType.ToString()), ("$p", p.PackagePath),
            ("$j", JsonSerializer.Serialize(p, EntryJson)), ("$u", Now()));
    }

    // A single entry by exact name (used by Deploy Now and schedule resolution).
    public PackageEntry? FindPackage(string name)
    {
        using var c = Open();
        // The name column is NOCASE, so the match ignores case. Returns null when no row matches.
        var json = Scalar(c, "SELECT json FROM packages WHERE name=$n", ("$n", name)) as string;
        return json is null ? null : JsonSerializer.Deserialize<PackageEntry>(json, EntryJson);
    }

    // ---- target lists ----

    public List<TargetListDto> GetTargetLists()
    {
        using var c = Open();
        // Lists and hosts are loaded with two queries and joined in memory. A NULL
        // credential_profile_id maps to null.
        var lists = Query(c, "SELECT name, credential_profile_id FROM target_lists ORDER BY name COLLATE NOCASE",
            r => new TargetListDto { Name = r.GetString(0), CredentialProfileId = r.IsDBNull(1) ? null : r.GetInt64(1) });
        // Hosts come back sorted by list and then by ord, so each list's Hosts keep their saved
        // order after the Where filter below.
        var hosts = Query(c, "SELECT list_name, host FROM target_list_hosts ORDER BY list_name, ord",
            r => (List: r.GetString(0), Host: r.GetString(1)));
        // The in-memory match ignores case, like the list_name column. Each list scans the full
        // host list, so the work grows with lists times hosts.
        foreach (var l in lists)
            l.Hosts = hosts.Where(h => string.Equals(h.List, l.Name, StringComparison.OrdinalIgnoreCase))
                .Select(h => h.Host).ToList();
        return lists;
    }

    public void SaveTargetLists(IEnumerable<TargetListDto> lists)
    {
        using var c = Open();
        using var t = c.BeginTransaction();
        // Existing profile ids are captured before the rewrite, so InsertList can drop a reference
        // to a missing profile instead of failing the foreign key.
        var profiles = Query(c, "SELECT id FROM credential_profiles", r => r.GetInt64(0)).ToHashSet();
        // Hosts are deleted before lists. The cascade from target_lists would remove them anyway,
        // but this order does not depend on it.
        Exec(c, t, "DELETE FROM target_list_hosts");
        Exec(c, t, "DELETE FROM target_lists");
        foreach (var l in lists) InsertList(c, t, l, profiles);
        // Nothing is visible to other connections until commit. If an insert throws first, for
        // example when two lists have trimmed names that differ only in case and collide on the
        // primary key, disposing the uncommitted transaction leaves the old lists intact.
        t.Commit();
    }

    private static void InsertList(SqliteConnection c, SqliteTransaction t, TargetListDto l, HashSet<long> validProfiles)
    {
        // A profile id that is not in validProfiles becomes null, so the list is saved with no
        // profile. MergeLibraryAndLists passes an empty set, so the lists it adds never carry a
        // profile.
        var profile = l.CredentialProfileId is { } p && validProfiles.Contains(p) ? p : (long?)null;
        Exec(c, t, "INSERT INTO target_lists(name,credential_profile_id,updated_at) VALUES($n,$p,$u)",
            ("$n", l.Name.Trim()), ("$p", profile), ("$u", Now()));
        // Hosts are trimmed, blank entries dropped and duplicates removed ignoring case before
        // numbering, so ord runs from 0 with no gaps. Example: [" a ", "", "A", "b"] stores a with
        // ord 0 and b with ord 1, and the first spelling wins.
        var i = 0;
        foreach (var host in l.Hosts.Select(h => h.Trim()).Where(h => h.Length > 0)
                                  .Distinct(StringComparer.OrdinalIgnoreCase))
            Exec(c, t, "INSERT OR IGNORE INTO target_list_hosts(list_name,host,ord) VALUES($n,$h,$o)",
                ("$n", l.Name.Trim()), ("$h", host), ("$o", i++));
    }

    // ---- credential profiles ----

    public List<CredentialProfileDto> GetProfiles()
    {
        using var c = Open();
        // Two correlated counts per profile: lists that reference it, and schedules that reference
        // it while in Profile mode. A schedule in another mode is not counted even if it still
        // holds the id. The secret column is never selected, and NULL timestamps become
        // DateTime.MinValue.
        return Query(c, @"SELECT p.id, p.name, p.user_name, p.notes, p.created_at, p.updated_at,
  (SELECT count(*) FROM target_lists l WHERE l.credential_profile_id = p.id) AS lists,
  (SELECT count(*) FROM schedules s WHERE s.credential_profile_id = p.id AND s.credential_mode = 'Profile') AS schedules
FROM credential_profiles p ORDER BY p.name COLLATE NOCASE",
            r => new CredentialProfileDto
            {
                Id = r.GetInt64(0), Name = r.GetString(1), UserName = r.GetString(2), Notes = r.GetString(3),
                CreatedAt = Date(r, "created_at") ?? DateTime.MinValue, UpdatedAt = Date(r, "updated_at") ?? DateTime.MinValue,
                UsedByLists = Int(r, "lists"), UsedBySchedules = Int(r, "schedules"),
            });
    }

    // Returns (userName, protected secret or null, protectedBy or null, name) for the executor.
    public (string UserName, byte[]? Secret, string? ProtectedBy, string Name)? GetProfileSecret(long id)
    {
        using var c = Open();
        // The tuple type is nullable so that FirstOrDefault yields null when no profile has this
        // id, rather than an empty tuple. The secret bytes and protected_by come back exactly as
        // stored; nothing is decoded here.
        return Query<(string UserName, byte[]? Secret, string? ProtectedBy, string Name)?>(c,
            "SELECT user_name, secret, protected_by, name FROM credential_profiles WHERE id=$i", r =>
            (r.GetString(0), r.IsDBNull(1) ? null : (byte[])r[1], r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3)),
            ("$i", id)).FirstOrDefault();
    }

    // secret == null with protectedBy == null keeps the existing password (edit without retyping).
    public long SaveProfile(CredentialProfileSave p, byte[]? secret, string? protectedBy)
    {
        using var c = Open();
        // An Id of zero or less means a new profile.
        if (p.Id <= 0)
        {
            // Both timestamps take the same $t value, so a new profile starts with created_at
            // equal to updated_at.
            Exec(c, "INSERT INTO credential_profiles(name,user_name,notes,secret,protected_by,created_at,updated_at)"
                + " VALUES($n,$u,$o,$s,$b,$t,$t)",
                ("$n", p.Name.Trim()), ("$u", p.UserName.Trim()), ("$o", p.Notes ?? ""), ("$s", secret), ("$b", protectedBy), ("$t", Now()));
            // last_insert_rowid is tracked per connection, so it has to run on the same connection
            // as the INSERT, as it does here; it returns the new AUTOINCREMENT id.
            return Convert.ToInt64(Scalar(c, "SELECT last_insert_rowid()"));
        }
        // Only secret decides the branch. When it is null, secret and protected_by keep their
        // stored values whatever protectedBy holds; when it is non-null, both are replaced. An Id
        // that matches no row changes nothing, and that Id is still returned.
        if (secret is not null)
            Exec(c, "UPDATE credential_profiles SET name=$n,user_name=$u,notes=$o,secret=$s,protected_by=$b,updated_at=$t WHERE id=$i",
                ("$n", p.Name.Trim()), ("$u", p.UserName.Trim()), ("$o", p.Notes ?? ""), ("$s", secret), ("$b", protectedBy),
                ("$t", Now()), ("$i", p.Id));
        else
            Exec(c, "UPDATE credential_profiles SET name=$n,user_name=$u,notes=$o,updated_at=$t WHERE id=$i",
                ("$n", p.Name.Trim()), ("$u", p.UserName.Trim()), ("$o", p.Notes ?? ""), ("$t", Now()), ("$i", p.Id));
        return p.Id;
    }

    public void DeleteProfile(long id)
    {
        using var c = Open();
        // Schedules are moved off Profile mode before the delete. The foreign key's SET NULL would
        // clear only the id and leave credential_mode as 'Profile' with no profile. Target lists
        // rely on that SET NULL alone.
        Exec(c, "UPDATE schedules SET credential_mode='TargetListDefault', credential_profile_id=NULL WHERE credential_profile_id=$i", ("$i", id));
        Exec(c, "DELETE FROM credential_profiles WHERE id=$i", ("$i", id));
    }

    // ---- runbooks ----

    public List<RunbookDto> GetRunbooks()
    {
        using var c = Open();
        var books = Query(c, "SELECT id,name,description,updated_at FROM runbooks ORDER BY name COLLATE NOCASE",
            r => new RunbookDto { Id = r.GetInt64(0), Name = r.GetString(1), Description = r.GetString(2), UpdatedAt = Date(r, "updated_at") ?? DateTime.MinValue });
        // Steps for all runbooks are loaded in one query ordered by runbook and ord, then attached
        // in memory. An unrecognized kind text is read as Package, and a NULL package_name stays
        // null.
        var steps = Query(c, "SELECT runbook_id,kind,package_name,stop_on_error,reboot_wait_minutes FROM runbook_steps ORDER BY runbook_id, ord",
            r => (RunbookId: r.GetInt64(0), Step: new RunbookStepDto { Kind = Enum.TryParse<RunbookStepKind>(r.GetString(1), out var k) ? k : RunbookStepKind.Package, PackageName = r.IsDBNull(2) ? null : r.GetString(2), StopOnError = r.GetInt64(3) != 0, RebootWaitMinutes = (int)r.GetInt64(4) }));
        foreach (var b in books) b.Steps = steps.Where(s => s.RunbookId == b.Id).Select(s => s.Step).ToList();
        return books;
    }

    /// <summary>
    /// Loads every runbook with its steps, then matches the name ignoring case; null when none
    /// matches.
    /// </summary>
    public RunbookDto? FindRunbook(string name) => GetRunbooks().FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    public long SaveRunbook(RunbookDto rb)
    {
        using var c = Open();
        // The header and its steps are written in one transaction, so a failure part way leaves
        // the previous steps in place.
        using var t = c.BeginTransaction();
        var id = rb.Id;
        // An Id of zero or less inserts a new runbook. The new id comes from last_insert_rowid on
        // the same connection, inside the transaction.
        if (id <= 0)
        {
            Exec(c, t, "INSERT INTO runbooks(name,description,updated_at) VALUES($n,$d,$u)",
                ("$n", rb.Name.Trim()), ("$d", rb.Description ?? ""), ("$u", Now()));
            using var cmd = c.CreateCommand(); cmd.Transaction = t; cmd.CommandText = "SELECT last_insert_rowid()";
            id = Convert.ToInt64(cmd.ExecuteScalar());
        }
        else Exec(c, t, "UPDATE runbooks SET name=$n, description=$d, updated_at=$u WHERE id=$i",
            ("$n", rb.Name.Trim()), ("$d", rb.Description ?? ""), ("$u", Now()), ("$i", id));
        // Steps are replaced wholesale: deleted, then reinserted with ord renumbered from 0 in
        // list order, which keeps the (runbook_id, ord) key free of collisions.
        Exec(c, t, "DELETE FROM runbook_steps WHERE runbook_id=$i", ("$i", id));
        var ord = 0;
        // package_name is stored only for Package steps and is NULL otherwise. The reboot wait is
        // clamped to 1..240 minutes, so 0 becomes 1 and 500 becomes 240.
        foreach (var s in rb.Steps)
            Exec(c, t, "INSERT INTO runbook_steps(runbook_id,ord,kind,package_name,stop_on_error,reboot_wait_minutes) VALUES($i,$o,$k,$p,$s,$w)",
                ("$i", id), ("$o", ord++), ("$k", s.Kind.ToString()), ("$p", s.Kind == RunbookStepKind.Package ? s.PackageName : null), ("$s", s.StopOnError ? 1 : 0), ("$w", Math.Clamp(s.RebootWaitMinutes, 1, 240)));
        t.Commit();
        return id;
    }

    public void DeleteRunbook(long id)
    {
        using var c = Open();
        // The steps go too, through ON DELETE CASCADE, which works because Open turns foreign keys
        // on.
        Exec(c, "DELETE FROM runbooks WHERE id=$i", ("$i", id));
    }

    // ---- schedules ----

    private static ScheduleDto MapSchedule(SqliteDataReader r) => new()
    {
        Id = Long(r, "id") ?? 0,
        Name = Str(r, "name") ?? "",
        Enabled = Bool(r, "enabled"),
        ItemKind = Enum.TryParse<JobItemKind>(Str(r, "item_kind"), out var k) ? k : JobItemKind.Package,
        ItemName = Str(r, "item_name") ?? "",
        TargetLists = JsonSerializer.Deserialize<List<string>>(Str(r, "target_lists") ?? "[]") ?? new(),
        Hosts = JsonSerializer.Deserialize<List<string>>(Str(r, "hosts") ?? "[]") ?? new(),
        CredentialMode = Enum.TryParse<CredentialMode>(Str(r, "credential_mode"), out var cm) ? cm : CredentialMode.TargetListDefault,
        CredentialProfileId = Long(r, "credential_profile_id"),
        Recurrence = Enum.TryParse<ScheduleRecurrence>(Str(r, "recurrence"), out var rc) ? rc : ScheduleRecurrence.Once,
        StartAt = Date(r, "start_at") ?? DateTime.Now,
        DaysOfWeek = (JsonSerializer.Deserialize<List<int>>(Str(r, "days_of_week") ?? "[]") ?? new()).Select(d => (DayOfWeek)d).ToList(),
        DayOfMonth = Int(r, "day_of_month"),
        Concurrency = Int(r, "concurrency"),
        RetryOffline = Bool(r, "retry_offline"),
        RetryIntervalMinutes = Int(r, "retry_interval_minutes"),
        RetryExpiryHours = Int(r, "retry_expiry_hours"),
        NextRunAt = Date(r, "next_run_at"),
        LastRunAt = Date(r, "last_run_at"),
        LastJobId = Str(r, "last_job_id"),
        LastJobStatus = Str(r, "last_status"),
    };

    public List<ScheduleDto> GetSchedules()
    {
        using var c = Open();
        // MapSchedule reads every field from s.* by column name, with fallbacks: unknown enum text
        // gives Package, TargetListDefault or Once, and a NULL start_at becomes the current time.
        // Stored day numbers are cast back to DayOfWeek, and NULL JSON columns give empty lists,
        // while malformed JSON throws.
        return Query(c, ScheduleSelect + " ORDER BY s.name COLLATE NOCASE", MapSchedule);
    }

    public ScheduleDto? GetSchedule(long id)
    {
        using var c = Open();
        // Null when no schedule has this id.
        return Query(c, ScheduleSelect + " WHERE s.id=$i", MapSchedule, ("$i", id)).FirstOrDefault();
    }

    public long SaveSchedule(ScheduleDto s, string who)
    {
        using var c = Open();
        // One argument array serves both the UPDATE and the INSERT. The credential profile id is
        // kept only in Profile mode. Days are stored as distinct, sorted ints, so [Friday, Monday,
        // Monday] becomes "[1,5]". Concurrency is clamped to 1..32, the retry interval to 1..1440
        // minutes and the expiry to 1..720 hours. A disabled schedule stores a NULL next_run_at,
        // so DueSchedules never returns it.
        var args = new (string, object?)[]
        {
            ("$n", s.Name.Trim()), ("$e", s.Enabled ? 1 : 0), ("$k", s.ItemKind.ToString()), ("$in", s.ItemName),
            ("$tl", JsonSerializer.Serialize(s.TargetLists)), ("$h", JsonSerializer.Serialize(s.Hosts)),
            ("$cm", s.CredentialMode.ToString()), ("$cp", s.CredentialMode == CredentialMode.Profile ? s.CredentialProfileId : null),
            ("$r", s.Recurrence.ToString()), ("$sa", Fmt(s.StartAt)), ("$dw", JsonSerializer.Serialize(s.DaysOfWeek.Select(d => (int)d).Distinct().OrderBy(d => d))),
            ("$dm", s.DayOfMonth), ("$c", Math.Clamp(s.Concurrency, 1, 32)), ("$ro", s.RetryOffline ? 1 : 0),
            ("$ri", Math.Clamp(s.RetryIntervalMinutes, 1, 1440)), ("$re", Math.Clamp(s.RetryExpiryHours, 1, 720)),
            ("$nr", s.Enabled ? Fmt(s.NextRunAt) : null), ("$by", who), ("$u", Now()),
        };
        if (s.Id > 0)
        {
            // The UPDATE leaves $by unused, so created_by is written only on insert. Append adds
            // $i for this statement only.
            Exec(c, @"UPDATE schedules SET name=$n, enabled=$e, item_kind=$k, item_name=$in, target_lists=$tl, hosts=$h,
  credential_mode=$cm, credential_profile_id=$cp, recurrence=$r, start_at=$sa, days_of_week=$dw, day_of_month=$dm,
  concurrency=$c, retry_offline=$ro, retry_interval_minutes=$ri, retry_expiry_hours=$re, next_run_at=$nr, updated_at=$u
WHERE id=$i", args.Append(("$i", s.Id)).ToArray());
            // An Id that matches no row updates nothing and is still returned.
            return s.Id;
        }
        Exec(c, @"INSERT INTO schedules(name,enabled,item_kind,item_name,target_lists,hosts,credential_mode,credential_profile_id,recurrence,
  start_at,days_of_week,day_of_month,concurrency,retry_offline,retry_interval_minutes,retry_expiry_hours,next_run_at,created_by,updated_at)
VALUES($n,$e,$k,$in,$tl,$h,$cm,$cp,$r,$sa,$dw,$dm,$c,$ro,$ri,$re,$nr,$by,$u)", args);
        // Read on the same connection as the INSERT, as last_insert_rowid requires.
        return Convert.ToInt64(Scalar(c, "SELECT last_insert_rowid()"));
    }

    public void DeleteSchedule(long id)
    {
        using var c = Open();
        // Rows in jobs keep their schedule_id; nothing cascades from schedules.
        Exec(c, "DELETE FROM schedules WHERE id=$i", ("$i", id));
    }

    public void MarkScheduleRan(long id, DateTime ranAt, DateTime? next, string jobId)
    {
        using var c = Open();
        // last_job_id links to the job whose status ScheduleSelect reports as last_status. A null
        // next clears next_run_at, so the schedule is no longer due.
        Exec(c, "UPDATE schedules SET last_run_at=$l, next_run_at=$n, last_job_id=$j WHERE id=$i",
            ("$l", Fmt(ranAt)), ("$n", Fmt(next)), ("$j", jobId), ("$i", id));
    }

    public void SetScheduleNext(long id, DateTime? next)
    {
        using var c = Open();
        // A null next clears next_run_at, which takes the schedule out of DueSchedules.
        Exec(c, "UPDATE schedules SET next_run_at=$n WHERE id=$i", ("$n", Fmt(next)), ("$i", id));
    }

    public List<ScheduleDto> DueSchedules(DateTime now)
    {
        using var c = Open();
        // The <= test compares text, which works because Fmt writes a sortable format; the most
        // overdue schedule comes first. Disabled schedules and schedules with no next time never
        // match.
        return Query(c, ScheduleSelect + " WHERE s.enabled=1 AND s.next_run_at IS NOT NULL AND s.next_run_at <= $n"
            + " ORDER BY s.next_run_at", MapSchedule, ("$n", Fmt(now)));
    }

    /// <summary>
    /// last_status is NULL when no job has run yet or the referenced job has since been deleted,
    /// for example by PruneHistory.
    /// </summary>
    private const string ScheduleSelect = "SELECT s.*, (SELECT status FROM jobs j WHERE j.id = s.last_job_id) AS last_status FROM schedules s";

    // ---- access settings ----

    public AccessSettingsDto GetAccess()
    {
        using var c = Open();
        // The mode is read through GetSetting on a second connection. A missing or unrecognized
        // value means Administrators.
        var mode = Enum.TryParse<AccessMode>(GetSetting("access.mode"), out var m) ? m : AccessMode.Administrators;
        var entries = Query(c, "SELECT sid,name,kind FROM access_entries ORDER BY name COLLATE NOCASE",
            r => new AccessEntryDto { Sid = r.GetString(0), Name = r.GetString(1), Kind = r.GetString(2) });
        return new AccessSettingsDto { Mode = mode, Entries = entries };
    }

    public void SaveAccess(AccessSettingsDto a)
    {
        using var c = Open();
        using var t = c.BeginTransaction();
        // The mode and the entry list change together in one transaction; the entries are replaced
        // wholesale.
        Exec(c, t, "INSERT INTO settings(key,value) VALUES('access.mode',$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
            ("$v", a.Mode.ToString()));
        Exec(c, t, "DELETE FROM access_entries");
        // Duplicate SIDs are collapsed ignoring case, keeping the first. The sid primary key
        // compares case-sensitively, so without this step two spellings that differ only in case
        // would both be stored.
        foreach (var e in a.Entries.GroupBy(e => e.Sid, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
            Exec(c, t, "INSERT INTO access_entries(sid,name,kind) VALUES($s,$n,$k)", ("$s", e.Sid), ("$n", e.Name), ("$k", e.Kind));
        t.Commit();
    }

    // ---- migration log ----

    public void LogMigration(string source, string summary)
    {
        using var c = Open();
        Exec(c, "INSERT INTO migration_log(at,source,summary) VALUES($a,$s,$m)", ("$a", Now()), ("$s", source), ("$m", summary));
    }

    public bool WasMigrated(string source)
    {
        using var c = Open();
        // The source is compared ignoring case through COLLATE NOCASE; any matching row at all
        // counts as migrated.
        return Convert.ToInt64(Scalar(c, "SELECT count(*) FROM migration_log WHERE source=$s COLLATE NOCASE", ("$s", source))) > 0;
    }

    public List<string> GetMigrationLog()
    {
        using var c = Open();
        // The 50 newest entries by insert id. The 'T' in the stored timestamp is swapped for a
        // space for display.
        return Query(c, "SELECT at, source, summary FROM migration_log ORDER BY id DESC LIMIT 50",
            r => $"{r.GetString(0).Replace('T', ' ')}  {r.GetString(1)}: {r.GetString(2)}");
    }

    // Merges imported library and target lists into the store (only fills gaps).
    // Returns (packagesAdded, foldersAdded, listsAdded).
    public (int Packages, int Folders, int Lists) MergeLibraryAndLists(
        IEnumerable<PackageEntry> packages, IEnumerable<string> folders, IEnumerable<TargetList> lists)
    {
        using var c = Open();
        using var t = c.BeginTransaction();
        // fAdded counts only paths from the folders argument. Ancestor folders created for new
        // packages below are not counted.
        int pAdded = 0, fAdded = 0, lAdded = 0;
        foreach (var f in folders)
        {
            using var cmd = c.CreateCommand(); cmd.Transaction = t;
            cmd.CommandText = "INSERT OR IGNORE INTO folders(path) VALUES($p)";
            cmd.Parameters.AddWithValue("$p", f);
            // ExecuteNonQuery returns 1 when OR IGNORE inserted the path and 0 when it already
            // existed (ignoring case), so the sum counts only new folders.
            fAdded += cmd.ExecuteNonQuery();
        }
        foreach (var p in packages)
        {
            // Idempotent: a new entry inserts; an existing one is left untouched.
            using var cmd = c.CreateCommand(); cmd.Transaction = t;
            // INSERT OR IGNORE never overwrites: an existing name, matched ignoring case, keeps
            // its stored entry.
            cmd.CommandText = @"INSERT OR IGNORE INTO packages(name,folder,package_type,package_path,json,updated_at) VALUES($n,$f,$t,$p,$j,$u)";
            cmd.Parameters.AddWithValue("$n", p.Name);
            cmd.Parameters.AddWithValue("$f", p.Folder ?? "");
            cmd.Parameters.AddWithValue("$t", p.PackageType.ToString());
            cmd.Parameters.AddWithValue("$p", p.PackagePath);
            cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(p, EntryJson));
            cmd.Parameters.AddWithValue("$u", Now());
            var inserted = cmd.ExecuteNonQuery();
            pAdded += inserted;
            // Only a package that was actually inserted adds its folder paths, one for each path
            // returned by PackageFolder.AncestorsAndSelf. A package with no folder adds none.
            if (inserted > 0 && !string.IsNullOrEmpty(p.Folder))
                foreach (var anc in PackageFolder.AncestorsAndSelf(p.Folder))
                    Exec(c, t, "INSERT OR IGNORE INTO folders(path) VALUES($p)", ("$p", anc));
        }
        // Existing list names are loaded once. The set grows as lists are added, so of two
        // imported lists with the same trimmed name (ignoring case) only the first is added.
        var have = Query(c, "SELECT name FROM target_lists", r => r.GetString(0)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var l in lists)
            if (!string.IsNullOrWhiteSpace(l.Name) && !have.Contains(l.Name.Trim()))
            {
                // An empty profile set means imported lists never get a credential profile;
                // InsertList trims, dedupes and numbers the hosts.
                InsertList(c, t, new TargetListDto { Name = l.Name.Trim(), Hosts = l.Hosts }, new HashSet<long>());
                have.Add(l.Name.Trim()); lAdded++;
            }
        t.Commit();
        return (pAdded, fAdded, lAdded);
    }

    // ---- jobs: create / progress ----

    public void CreateJob(JobRecord job, IEnumerable<JobTargetRecord> targets)
    {
        using var c = Open();
        using var t = c.BeginTransaction();
        // The job row and its targets are written in one transaction, so other connections never
        // see a job without its targets. The snapshot is stored as JSON with EntryJson, the same
        // options GetJobRecord uses to read it.
        Exec(c, t, @"INSERT INTO jobs(id,source,schedule_id,name,item_kind,item_name,package_path,status,created_at,concurrency,
  credential_mode,credential_profile_id,credential_label,requested_by,retry_offline,retry_interval_minutes,retry_expires_at,snapshot)
VALUES($id,$src,$sid,$n,$k,$in,$pp,$st,$c,$cc,$cm,$cp,$cl,$by,$ro,$ri,$re,$snap)",
            ("$id", job.Id), ("$src", job.Source), ("$sid", job.ScheduleId), ("$n", job.Name), ("$k", job.ItemKind.ToString()),
            ("$in", job.ItemName), ("$pp", job.PackagePath), ("$st", job.Status), ("$c", Fmt(job.CreatedAt)), ("$cc", job.Concurrency),
            ("$cm", job.CredentialMode.ToString()), ("$cp", job.CredentialProfileId), ("$cl", job.CredentialLabel), ("$by", job.RequestedBy),
            ("$ro", job.RetryOffline ? 1 : 0), ("$ri", job.RetryIntervalMinutes), ("$re", Fmt(job.RetryExpiresAt)), ("$snap", JsonSerializer.Serialize(job.Snapshot, EntryJson)));
        // INSERT OR IGNORE drops a second target that matches an earlier one ignoring case, but
        // ord still advances, so ord can have gaps while order is kept. Example: ["a", "A", "b"]
        // stores a at 0 and b at 2.
        var ord = 0;
        foreach (var tg in targets)
            Exec(c, t, @"INSERT OR IGNORE INTO job_targets(job_id,target,ord,status,credential_profile_id,credential_label) VALUES($j,$t,$o,$s,$p,$l)",
                ("$j", job.Id), ("$t", tg.Target), ("$o", ord++), ("$s", tg.Status), ("$p", tg.CredentialProfileId), ("$l", tg.CredentialLabel));
        t.Commit();
    }

    public JobRecord? GetJobRecord(string id)
    {
        using var c = Open();
        // Null when no job has this id. Missing text columns fall back to "", created_at to the
        // current time, and a NULL snapshot to a default object.
        return Query(c, "SELECT * FROM jobs WHERE id=$i", r => new JobRecord
        {
            Id = Str(r, "id")!, Source = Str(r, "source") ?? "", ScheduleId = Long(r, "schedule_id"), Name = Str(r, "name") ?? "",
            ItemKind = Enum.TryParse<JobItemKind>(Str(r, "item_kind"), out var k) ? k : JobItemKind.Package, ItemName = Str(r, "item_name") ?? "",
            PackagePath = Str(r, "package_path") ?? "", Status = Str(r, "status") ?? "", CreatedAt = Date(r, "created_at") ?? DateTime.Now,
            Concurrency = Int(r, "concurrency"), CredentialMode = Enum.TryParse<CredentialMode>(Str(r, "credential_mode"), out var cm) ? cm : CredentialMode.TargetListDefault,
            CredentialProfileId = Long(r, "credential_profile_id"), CredentialLabel = Str(r, "credential_label") ?? "", RequestedBy = Str(r, "requested_by") ?? "",
            RetryOffline = Bool(r, "retry_offline"), RetryIntervalMinutes = Int(r, "retry_interval_minutes"), RetryExpiresAt = Date(r, "retry_expires_at"),
            Snapshot = JsonSerializer.Deserialize<JobSnapshot>(Str(r, "snapshot") ?? "{}", EntryJson) ?? new(),
        }, ("$i", id)).FirstOrDefault();
    }

    public List<JobTargetRecord> GetJobTargetRecords(string jobId, params string[] statuses)
    {
        using var c = Open();
        var all = Query(c, "SELECT target,status,attempts,credential_profile_id,credential_label,next_retry_at FROM job_targets WHERE job_id=$j ORDER BY ord",
            r => new JobTargetRecord { Target = r.GetString(0), Status = r.GetString(1), Attempts = (int)r.GetInt64(2),
                CredentialProfileId = r.IsDBNull(3) ? null : r.GetInt64(3), CredentialLabel = r.GetString(4), NextRetryAt = Parse(r.IsDBNull(5) ? null : r.GetString(5)) }, ("$j", jobId));
        // Filtering happens in memory with case-sensitive matches. Passing no statuses returns all
        // targets in ord order.
        return statuses.Length == 0 ? all : all.Where(t => statuses.Contains(t.Status)).ToList();
    }

    public void SetJobStatus(string id, string status, bool started = false, bool finished = false)
    {
        using var c = Open();
        // With started set, started_at is filled only while still NULL, so repeated calls keep the
        // first start time. Without finished, finished_at is cleared, so a job that goes back to
        // Running loses its finish time. Both columns use the same $n timestamp.
        Exec(c, "UPDATE jobs SET status=$s" + (started ? ", started_at=COALESCE(started_at,$n)" : "")
            + (finished ? ", finished_at=$n" : ", finished_at=NULL") + " WHERE id=$i",
            ("$s", status), ("$n", Now()), ("$i", id));
    }

    public void SetTargetRunning(string jobId, string target, int attempts)
    {
        using var c = Open();
        // Clearing next_retry_at keeps a running target out of JobsWithDueRetries. attempts is
        // written exactly as given; the count comes from the caller.
        Exec(c, @"UPDATE job_targets SET status='Running', attempts=$a, started_at=$n, next_retry_at=NULL WHERE job_id=$j AND target=$t",
            ("$a", attempts), ("$n", Now()), ("$j", jobId), ("$t", target));
    }

    public void SetTargetResult(string jobId, string target, string status, int? exitCode, string? message,
                                DateTime? nextRetry, string? logPath, string? localLog, string? steps, bool finished,
                                int? itemsDone = null, int? itemsSkipped = null, int? itemsFailed = null)
    {
        using var c = Open();
        // log_path, local_log, steps and the three item counts use COALESCE, so passing null keeps
        // the stored value. status, exit_code, message and next_retry_at are always taken from the
        // arguments. finished_at is set to now when finished is true and cleared otherwise.
        Exec(c, @"UPDATE job_targets SET status=$s, exit_code=$e, message=$m, next_retry_at=$r,
  log_path=COALESCE($l, log_path), local_log=COALESCE($ll, local_log), steps=COALESCE($st, steps),
  items_done=COALESCE($id, items_done), items_skipped=COALESCE($is, items_skipped), items_failed=COALESCE($if, items_failed),
  finished_at=CASE WHEN $f=1 THEN $n ELSE NULL END
WHERE job_id=$j AND target=$t",
            ("$s", status), ("$e", exitCode), ("$m", message), ("$r", Fmt(nextRetry)), ("$l", logPath), ("$ll", localLog), ("$st", steps),
            ("$id", itemsDone), ("$is", itemsSkipped), ("$if", itemsFailed),
            ("$f", finished ? 1 : 0), ("$n", Now()), ("$j", jobId), ("$t", target));
    }

    // Recomputes the job's overall status from its targets. Cancelled wins.
    public string RecomputeJobStatus(string jobId)
    {
        // Targets and the job are read on separate connections.
        var targets = GetJobTargetRecords(jobId);
        var job = GetJobRecord(jobId);
        // A missing job returns "Failed" without writing anything.
        if (job is null) return "Failed";
        string status;
        // Precedence: Cancelled beats everything, then any Running or Pending target gives
        // Running, then any WaitingRetry target gives WaitingRetry, then Succeeded needs at least
        // one target with every target passing TargetStatus.IsSuccess, and anything else is
        // Failed. Example: [Installed, WaitingRetry] gives WaitingRetry; no targets gives Failed.
        if (job.Status == "Cancelled") status = "Cancelled";
        else if (targets.Any(t => t.Status is "Running" or "Pending")) status = "Running";
        else if (targets.Any(t => t.Status == "WaitingRetry")) status = "WaitingRetry";
        else if (targets.Count > 0 && targets.All(t => TargetStatus.IsSuccess(t.Status))) status = "Succeeded";
        else status = "Failed";
        // started: true fills started_at if it is still empty. A status that is not final clears
        // finished_at through SetJobStatus.
        var finished = status is "Succeeded" or "Failed" or "Cancelled";
        SetJobStatus(jobId, status, started: true, finished: finished);
        return status;
    }

    // Jobs that have at least one target whose retry time has come.
    public List<string> JobsWithDueRetries(DateTime now)
    {
        using var c = Open();
        // DISTINCT because one job can have several due targets. next_retry_at is compared as
        // text, a NULL value never matches, and cancelled jobs are excluded even if their targets
        // still say WaitingRetry.
        return Query(c, @"SELECT DISTINCT t.job_id FROM job_targets t JOIN jobs j ON j.id = t.job_id
WHERE t.status='WaitingRetry' AND t.next_retry_at <= $n AND j.status <> 'Cancelled'", r => r.GetString(0), ("$n", Fmt(now)));
    }

    // Jobs the queue worker should pick up: queued or running, other than Deploy Now jobs.
    public List<string> JobsToResume()
    {
        using var c = Open();
        // DeployNow jobs are excluded, and the oldest jobs come first. Jobs in WaitingRetry status
        // are not listed here.
        return Query(c, "SELECT id FROM jobs WHERE status IN ('Queued','Running') AND source <> 'DeployNow' ORDER BY created_at",
            r => r.GetString(0));
    }

    // On startup: targets that were mid-flight when the Service stopped are re-queued.
    public void RecoverInterruptedTargets()
    {
        using var c = Open();
        // For jobs other than DeployNow, each Running target becomes WaitingRetry when its job has
        // retry_offline = 1, and Failed otherwise. next_retry_at is set to now, so a waiting
        // target is due at once. Every Running target is treated as orphaned, so this has to run
        // before any work is restarted.
        Exec(c, @"UPDATE job_targets SET status = CASE
    WHEN (SELECT retry_offline FROM jobs j WHERE j.id = job_targets.job_id) = 1 THEN 'WaitingRetry' ELSE 'Failed' END,
  next_retry_at = $n,
  message = 'Interrupted: AutoDeployKit Service stopped while this target was running.'
WHERE status='Running' AND job_id IN (SELECT id FROM jobs WHERE source <> 'DeployNow')", ("$n", Now()));
        // DeployNow jobs still Queued or Running are closed as Failed instead; their target rows
        // are left as they were.
        Exec(c, "UPDATE jobs SET status='Failed', finished_at=$n WHERE source='DeployNow' AND status IN ('Queued','Running')", ("$n", Now()));
    }

    public void CancelJob(string id)
    {
        using var c = Open();
        // Only a job that is still active is cancelled; a finished job keeps its status and finish
        // time.
        Exec(c, "UPDATE jobs SET status='Cancelled', finished_at=$n WHERE id=$i AND status IN ('Queued','Running','WaitingRetry')",
            ("$n", Now()), ("$i", id));
        // Pending and WaitingRetry targets are cancelled, and Running targets are not touched.
        // This statement has no job-status condition, so it runs even when the update above
        // matched nothing.
        Exec(c, "UPDATE job_targets SET status='Cancelled', message='Cancelled.', next_retry_at=NULL, finished_at=$n"
            + " WHERE job_id=$i AND status IN ('Pending','WaitingRetry')", ("$n", Now()), ("$i", id));
    }

    public int RetryNow(string id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Moves every waiting target's retry time to now, so the next JobsWithDueRetries call
        // returns the job. Returns how many targets changed, which is 0 for an unknown job.
        cmd.CommandText = "UPDATE job_targets SET next_retry_at=$n WHERE job_id=$i AND status='WaitingRetry'";
        cmd.Parameters.AddWithValue("$n", Now()); cmd.Parameters.AddWithValue("$i", id);
        return cmd.ExecuteNonQuery();
    }

    public void Acknowledge(IReadOnlyCollection<string> ids)
    {
        using var c = Open();
        if (ids.Count == 0)
        {
            // An empty collection acknowledges every Failed job. A non-empty one marks the given
            // ids whatever their status, one statement each and with no transaction.
            Exec(c, "UPDATE jobs SET acknowledged=1 WHERE status='Failed'");
            return;
        }
        foreach (var id in ids) Exec(c, "UPDATE jobs SET acknowledged=1 WHERE id=$i", ("$i", id));
    }

    // ---- job reads (UI and IPC) ----

    private static JobDto MapJob(SqliteDataReader r)
    {
        // Failed is derived, not counted: total minus ok minus waiting, floored at 0 and forced to
        // 0 while the job is Running or Queued. Example: total 10, ok 6, waiting 2 gives Failed 2.
        // Pending or Running targets of a job in any other status are counted as failed by this
        // arithmetic.
        var total = Int(r, "total");
        var ok = Int(r, "ok");
        var waiting = Int(r, "waiting");
        var status = Str(r, "status") ?? "";
        return new JobDto
        {
            Id = Str(r, "id"), Source = Str(r, "source") ?? "", ScheduleId = Long(r, "schedule_id"), Name = Str(r, "name") ?? "",
            ItemKind = Enum.TryParse<JobItemKind>(Str(r, "item_kind"), out var k) ? k : JobItemKind.Package, ItemName = Str(r, "item_name") ?? "",
            Status = status, CreatedAt = Date(r, "created_at") ?? DateTime.MinValue, StartedAt = Date(r, "started_at"), FinishedAt = Date(r, "finished_at"),
            Concurrency = Int(r, "concurrency"), CredentialLabel = Str(r, "credential_label") ?? "", RequestedBy = Str(r, "requested_by") ?? "",
            RetryOffline = Bool(r, "retry_offline"), RetryIntervalMinutes = Int(r, "retry_interval_minutes"), RetryExpiresAt = Date(r, "retry_expires_at"),
            Total = total, Succeeded = ok, Waiting = waiting, Failed = status is "Running" or "Queued" ? 0 : Math.Max(0, total - ok - waiting),
            Acknowledged = Bool(r, "acknowledged"),
        };
    }

    /// <summary>
    /// ok counts targets in any of the five listed statuses, matched exactly. Every other status
    /// counts only toward total, and waiting counts only WaitingRetry.
    /// </summary>
    private const string JobSelect = @"SELECT j.*,
  (SELECT count(*) FROM job_targets t WHERE t.job_id=j.id) AS total,
  (SELECT count(*) FROM job_targets t WHERE t.job_id=j.id AND t.status IN ('Succeeded','Installed','Skipped','InstalledRebootRequired','InstalledRebooting')) AS ok,
  (SELECT count(*) FROM job_targets t WHERE t.job_id=j.id AND t.status = 'WaitingRetry') AS waiting
FROM jobs j";

    public List<JobDto> GetJobs(int limit, bool failedOnly)
    {
        using var c = Open();
        // failedOnly adds a status filter; results are newest first and the limit is clamped to
        // 1..5000.
        var sql = JobSelect + (failedOnly ? " WHERE j.status='Failed'" : "") + " ORDER BY j.created_at DESC LIMIT $l";
        return Query(c, sql, MapJob, ("$l", Math.Clamp(limit, 1, 5000)));
    }

    public JobDto? GetJob(string id)
    {
        using var c = Open();
        var job = Query(c, JobSelect + " WHERE j.id=$i", MapJob, ("$i", id)).FirstOrDefault();
        if (job is null) return null;
        // Targets are read on the same connection once the job is found. NULL exit codes and item
        // counts stay null through Long.
        job.Targets = Query(c, "SELECT * FROM job_targets WHERE job_id=$i ORDER BY ord", r => new JobTargetDto
        {
            Target = Str(r, "target"), Status = Str(r, "status") ?? "", ExitCode = (int?)Long(r, "exit_code"),
            Message = Str(r, "message") ?? "", Attempts = Int(r, "attempts"), NextRetryAt = Date(r, "next_retry_at"),
            FinishedAt = Date(r, "finished_at"), LogFilePath = Str(r, "log_path") ?? "", Steps = Str(r, "steps") ?? "",
            CredentialLabel = Str(r, "credential_label") ?? "",
            ItemsDone = (int?)Long(r, "items_done"), ItemsSkipped = (int?)Long(r, "items_skipped"), ItemsFailed = (int?)Long(r, "items_failed"),
        }, ("$i", id));
        return job;
    }

    public (int Running, int Waiting, int UnacknowledgedFailures) Counts()
    {
        using var c = Open();
        // Running counts jobs, Waiting counts individual targets, and the third value counts only
        // unacknowledged Failed jobs.
        return (Convert.ToInt32(Scalar(c, "SELECT count(*) FROM jobs WHERE status IN ('Queued','Running')")),
                Convert.ToInt32(Scalar(c, "SELECT count(*) FROM job_targets WHERE status='WaitingRetry'")),
                Convert.ToInt32(Scalar(c, "SELECT count(*) FROM jobs WHERE status='Failed' AND acknowledged=0")));
    }

    public (int Schedules, int Runbooks, int Profiles, ScheduleDto? NextRun) Totals()
    {
        // Schedules are loaded first, on their own connection. NextRun is the enabled schedule
        // with the earliest next_run_at, or null when there is none.
        var s = GetSchedules();
        using var c = Open();
        return (s.Count, Convert.ToInt32(Scalar(c, "SELECT count(*) FROM runbooks")), Convert.ToInt32(Scalar(c, "SELECT count(*) FROM credential_profiles")), s.Where(x => x.Enabled && x.NextRunAt is not null).OrderBy(x => x.NextRunAt).FirstOrDefault());
    }

    // v1 Deploy Now history, imported as `source = DeployNow` jobs the first time
    // the UI reports them. Idempotent on job id.
    public void UpsertHistoryJob(HistoryJob h, string requestedBy, string source = "DeployNow")
    {
        using var c = Open();
        using var t = c.BeginTransaction();
        // No FinishedAt gives Running. Otherwise the job is Succeeded only when it has at least
        // one target and DeploymentResult.IsSuccess holds for every target's Status; anything else
        // is Failed.
        var status = h.FinishedAt is null ? "Running"
            : h.Targets.Count > 0 && h.Targets.All(x => new DeploymentResult { Status = x.Status }.IsSuccess) ? "Succeeded" : "Failed";
        // created_at and started_at both take StartedAt. On a repeat import only status,
        // finished_at and package_path change; all other columns keep the values from the first
        // import.
        Exec(c, t, @"INSERT INTO jobs(id,source,name,item_kind,item_name,package_path,status,created_at,started_at,finished_at,concurrency,credential_label,requested_by)
VALUES($id,$src,$n,'Package',$n,$pp,$st,$c,$c,$f,$cc,$cl,$by)
ON CONFLICT(id) DO UPDATE SET status=excluded.status, finished_at=excluded.finished_at, package_path=excluded.package_path",
            ("$id", h.Id), ("$src", source), ("$n", h.PackageName), ("$pp", h.PackagePath), ("$st", status), ("$c", Fmt(h.StartedAt)), ("$f", Fmt(h.FinishedAt)),
            ("$cc", h.Concurrency), ("$cl", source == "DeployNow" ? "Prompted in the app (not stored)" : ""), ("$by", requestedBy));
        var ord = 0;
        // Targets upsert on (job_id, target), so a re-import refreshes their results. attempts is
        // set to 1 only on insert, and ord is taken from input order only for new rows.
        foreach (var tg in h.Targets)
            Exec(c, t, @"INSERT INTO job_targets(job_id,target,ord,status,exit_code,message,log_path,local_log,finished_at,attempts,items_done,items_skipped,items_failed)
VALUES($j,$t,$o,$s,$e,$m,$l,$ll,$f,1,$id,$is,$if)
ON CONFLICT(job_id,target) DO UPDATE SET status=excluded.status, exit_code=excluded.exit_code, message=excluded.message,
  log_path=excluded.log_path, local_log=excluded.local_log, finished_at=excluded.finished_at,
  items_done=excluded.items_done, items_skipped=excluded.items_skipped, items_failed=excluded.items_failed",
                ("$j", h.Id), ("$t", tg.Target), ("$o", ord++), ("$s", tg.Status.ToString()), ("$e", tg.ExitCode),
                ("$m", tg.Message ?? ""), ("$l", tg.LogFilePath ?? ""), ("$ll", tg.LocalLogCopyPath), ("$f", Fmt(tg.FinishedAt)),
                ("$id", tg.ItemsDone), ("$is", tg.ItemsSkipped), ("$if", tg.ItemsFailed));
        t.Commit();
    }

    // True only when a job with this id has already reached the Service store.
    public bool JobExists(string id)
    {
        using var c = Open();
        // Ids are compared exactly, because jobs.id has no NOCASE collation.
        return Convert.ToInt64(Scalar(c, "SELECT count(*) FROM jobs WHERE id=$i", ("$i", id))) > 0;
    }

    // HistoryJob form, for any UI built against the history shape.
    public List<HistoryJob> GetHistory(int limit)
    {
        // The target subquery below uses the same clamp and created_at DESC order as
        // GetJobs(limit, false), so it covers the jobs listed here.
        var jobs = GetJobs(limit, false);
        using var c = Open();
        // MapStatus uses a stored text that parses as a DeploymentStatus as is. Otherwise
        // Succeeded maps to Installed, Offline and WaitingRetry to ConnectionFailed, Cancelled and
        // NotRun to Cancelled, and anything else to Failed. Message goes through DescribeTarget
        // with the raw stored status.
        var targets = Query(c, @"SELECT job_id, target, status, exit_code, message, log_path, local_log, finished_at, next_retry_at, steps,
  items_done, items_skipped, items_failed
FROM job_targets WHERE job_id IN (SELECT id FROM jobs ORDER BY created_at DESC LIMIT $l) ORDER BY job_id, ord",
            r => (JobId: r.GetString(0), Target: new HistoryTarget
            {
                Target = r.GetString(1),
                Status = MapStatus(r.GetString(2)),
                ExitCode = r.IsDBNull(3) ? null : (int)r.GetInt64(3),
                Message = DescribeTarget(r.GetString(2), r.GetString(4), Parse(r.IsDBNull(8) ? null : r.GetString(8))),
                LogFilePath = r.GetString(5),
                LocalLogCopyPath = r.IsDBNull(6) ? null : r.GetString(6),
                FinishedAt = Parse(r.IsDBNull(7) ? null : r.GetString(7)),
                ItemsDone = r.IsDBNull(10) ? null : (int)r.GetInt64(10),
                ItemsSkipped = r.IsDBNull(11) ? null : (int)r.GetInt64(11),
                ItemsFailed = r.IsDBNull(12) ? null : (int)r.GetInt64(12),
            }), ("$l", Math.Clamp(limit, 1, 5000)));
        // Jobs with no target rows get an empty list below.
        var byJob = targets.GroupBy(x => x.JobId).ToDictionary(g => g.Key, g => g.Select(x => x.Target).ToList());
        // SourceText maps DeployNow to "Deploy Now". Schedule and RunNow name the schedule, and
        // the runbook as well for runbook items. Any other source gives "Runbook: " or "Service
        // job: " plus the item name. PackageName falls back to the job name when the item name is
        // empty, and StartedAt falls back to CreatedAt.
        return jobs.Select(j => new HistoryJob
        {
            Id = j.Id,
            StartedAt = j.StartedAt ?? j.CreatedAt,
            FinishedAt = j.FinishedAt,
            PackageName = j.ItemName.Length > 0 ? j.ItemName : j.Name,
            PackagePath = j.ItemKind == JobItemKind.Runbook ? "Runbook: " + j.ItemName : j.ItemName,
            Source = SourceText(j),
            State = j.Status,
            Concurrency = j.Concurrency,
            Targets = byJob.TryGetValue(j.Id, out var ts) ? ts : new(),
        }).ToList();
    }

    // One source of truth for the "what ran" column, used by both the v1
    // Deploy Now history and the v2 job list.
    public static string SourceText(JobDto j) => j.Source switch
    {
        "DeployNow" => "Deploy Now",
        "Schedule" => j.ItemKind == JobItemKind.Runbook ? $"Runbook: {j.ItemName} (schedule {j.Name})" : $"Schedule: {j.Name}",
        "RunNow" => j.ItemKind == JobItemKind.Runbook ? $"Runbook: {j.ItemName} (schedule {j.Name}, run now)" : $"Schedule: {j.Name} (run now)",
        _ => j.ItemKind == JobItemKind.Runbook ? "Runbook: " + j.ItemName : "Service job: " + j.ItemName,
    };

    // Job-level status names stored on targets are mapped onto the closest
    // deployment status rather than all landing on Failed.
    private static DeploymentStatus MapStatus(string s) =>
        Enum.TryParse<DeploymentStatus>(s, out var d) ? d : s switch
        {
            "Succeeded" => DeploymentStatus.Installed,
            "Failed" => DeploymentStatus.Failed,
            "Offline" or "WaitingRetry" => DeploymentStatus.ConnectionFailed,
            "Cancelled" or "NotRun" => DeploymentStatus.Cancelled,
            _ => DeploymentStatus.Failed,
        };

    /// <summary>
    /// The WaitingRetry text formats nextRetry with "g" in the current culture; a null time prints
    /// nothing, and Trim drops the trailing space when message is empty. Pending and Running get
    /// fixed texts, and every other status shows the stored message.
    /// </summary>
    private static string DescribeTarget(string status, string? message, DateTime? nextRetry) => status switch
    {
        "WaitingRetry" => $"Offline - next retry {nextRetry:g}. {message}".Trim(),
        "Pending" => "Waiting to start.",
        "Running" => "Running...",
        _ => message ?? "",
    };

    public void ClearFinishedHistory()
    {
        using var c = Open();
        // Only finished jobs are deleted; their targets go through the job_targets cascade, which
        // Open enables.
        Exec(c, "DELETE FROM jobs WHERE status IN ('Succeeded','Failed','Cancelled')");
    }

    public int PruneHistory(int keepDays)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM jobs WHERE status IN ('Succeeded','Failed','Cancelled') AND created_at < $d";
        // At least 7 days are always kept: keepDays of 3 or below zero uses 7, and keepDays of 30
        // deletes finished jobs created more than 30 days ago. The return value counts deleted job
        // rows only, not the target rows removed by cascade.
        cmd.Parameters.AddWithValue("$d", Fmt(DateTime.Now.AddDays(-Math.Max(7, keepDays))));
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies PipeProtocol.Json's settings into a separate instance with indentation off. It is
    /// used to write and read package entries and job snapshots.
    /// </summary>
    private static readonly JsonSerializerOptions EntryJson = new(PipeProtocol.Json) { WriteIndented = false };

    /// <summary>
    /// Runs on every EnsureCreated, and each statement is IF NOT EXISTS. job_targets here has no
    /// item-count columns; Migrate adds them. Names, hosts, folders and targets use NOCASE, so
    /// those keys ignore case, while access_entries.sid and jobs.id compare case-sensitively.
    /// </summary>
    private const string Schema = @"CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS folders(path TEXT PRIMARY KEY COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS packages(
    name TEXT PRIMARY KEY COLLATE NOCASE,
    folder TEXT NOT NULL DEFAULT '',
    package_type TEXT, package_path TEXT,
    json TEXT NOT NULL,
    updated_at TEXT);
CREATE TABLE IF NOT EXISTS credential_profiles(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    user_name TEXT NOT NULL,
    notes TEXT NOT NULL DEFAULT '',
    secret BLOB,
    protected_by TEXT,
    created_at TEXT, updated_at TEXT);
CREATE TABLE IF NOT EXISTS target_lists(
    name TEXT PRIMARY KEY COLLATE NOCASE,
    credential_profile_id INTEGER NULL REFERENCES credential_profiles(id) ON DELETE SET NULL,
    updated_at TEXT);
CREATE TABLE IF NOT EXISTS target_list_hosts(
    list_name TEXT NOT NULL COLLATE NOCASE REFERENCES target_lists(name) ON DELETE CASCADE ON UPDATE CASCADE,
    host TEXT NOT NULL COLLATE NOCASE,
    ord INTEGER NOT NULL,
    PRIMARY KEY(list_name, host));
CREATE TABLE IF NOT EXISTS runbooks(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    description TEXT NOT NULL DEFAULT '',
    updated_at TEXT);
CREATE TABLE IF NOT EXISTS runbook_steps(
    runbook_id INTEGER NOT NULL REFERENCES runbooks(id) ON DELETE CASCADE,
    ord INTEGER NOT NULL,
    kind TEXT NOT NULL,
    package_name TEXT,
    stop_on_error INTEGER NOT NULL DEFAULT 1,
    reboot_wait_minutes INTEGER NOT NULL DEFAULT 15,
    PRIMARY KEY(runbook_id, ord));
CREATE TABLE IF NOT EXISTS schedules(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    enabled INTEGER NOT NULL DEFAULT 1,
    item_kind TEXT NOT NULL, item_name TEXT NOT NULL,
    target_lists TEXT NOT NULL DEFAULT '[]', hosts TEXT NOT NULL DEFAULT '[]',
    credential_mode TEXT NOT NULL,
    credential_profile_id INTEGER NULL REFERENCES credential_profiles(id) ON DELETE SET NULL,
    recurrence TEXT NOT NULL, start_at TEXT NOT NULL,
    days_of_week TEXT NOT NULL DEFAULT '[]', day_of_month INTEGER NOT NULL DEFAULT 0,
    concurrency INTEGER NOT NULL DEFAULT 8,
    retry_offline INTEGER NOT NULL DEFAULT 1,
    retry_interval_minutes INTEGER NOT NULL DEFAULT 30,
    retry_expiry_hours INTEGER NOT NULL DEFAULT 24,
    next_run_at TEXT, last_run_at TEXT, last_job_id TEXT,
    created_by TEXT, updated_at TEXT);
CREATE TABLE IF NOT EXISTS jobs(
    id TEXT PRIMARY KEY,
    source TEXT NOT NULL,
    schedule_id INTEGER NULL,
    name TEXT NOT NULL,
    item_kind TEXT NOT NULL, item_name TEXT NOT NULL,
    package_path TEXT NOT NULL DEFAULT '',
    status TEXT NOT NULL,
    created_at TEXT NOT NULL, started_at TEXT, finished_at TEXT,
    concurrency INTEGER NOT NULL DEFAULT 1,
    credential_mode TEXT, credential_profile_id INTEGER NULL, credential_label TEXT NOT NULL DEFAULT '',
    requested_by TEXT NOT NULL DEFAULT '',
    retry_offline INTEGER NOT NULL DEFAULT 0,
    retry_interval_minutes INTEGER NOT NULL DEFAULT 30,
    retry_expires_at TEXT,
    acknowledged INTEGER NOT NULL DEFAULT 0,
    snapshot TEXT);
CREATE INDEX IF NOT EXISTS ix_jobs_created ON jobs(created_at DESC);
CREATE INDEX IF NOT EXISTS ix_jobs_status ON jobs(status);
CREATE TABLE IF NOT EXISTS job_targets(
    job_id TEXT NOT NULL REFERENCES jobs(id) ON DELETE CASCADE,
    target TEXT NOT NULL COLLATE NOCASE,
    ord INTEGER NOT NULL DEFAULT 0,
    status TEXT NOT NULL,
    exit_code INTEGER NULL,
    message TEXT NOT NULL DEFAULT '',
    attempts INTEGER NOT NULL DEFAULT 0,
    next_retry_at TEXT, started_at TEXT, finished_at TEXT,
    log_path TEXT NOT NULL DEFAULT '', local_log TEXT,
    steps TEXT NOT NULL DEFAULT '',
    credential_profile_id INTEGER NULL,
    credential_label TEXT NOT NULL DEFAULT '',
    PRIMARY KEY(job_id, target));
CREATE INDEX IF NOT EXISTS ix_job_targets_retry ON job_targets(status, next_retry_at);
CREATE TABLE IF NOT EXISTS access_entries(sid TEXT PRIMARY KEY, name TEXT NOT NULL, kind TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS migration_log(id INTEGER PRIMARY KEY AUTOINCREMENT, at TEXT, source TEXT, summary TEXT);
CREATE TABLE IF NOT EXISTS audit(id INTEGER PRIMARY KEY AUTOINCREMENT, at TEXT, who TEXT, action TEXT, detail TEXT);";
}
