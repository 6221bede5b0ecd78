/*
 * Finds the D3D shader cache folders that belong to a game, checks their SQLite databases, and
 * merges freshly compiled shader databases into them. It calls the system SQLite library directly
 * through P/Invoke, and Query, Rows, Step, Text and Exec form the thin layer that everything else
 * uses. A folder is matched to a game by reading the exe paths stored in each database's app_id
 * table, or by scanning WAL bytes, and comparing them with the Game. MergeInto settles the
 * registry identity and then calls MergeDb for each compiled file. MergeDb moves or copies a new
 * database, inserts missing rows inside one transaction, or fills the compile database and swaps
 * the two files behind a marker file that RecoverSwap either finishes or undoes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using BelraRex.Core.Games;

namespace BelraRex.Core.App;

/// <summary>
/// The game-side D3D shader cache folders: finding a game's folder, checking
/// its databases and merging freshly compiled shaders into them.
/// </summary>
public static class D3DSCache
{
    /// <summary>
    /// Caches each PSDB's compiler_id text under "fullpath|length|write ticks", so a rewritten file
    /// gets a new key and is queried again. A query that returns no text is cached as "", which
    /// Fits still treats as unknown.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> PsdbCompilers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a cache folder to a stamp of its .dxcache names, lengths and write times, together with
    /// the exe paths read from their app_id tables. IsGames reuses the entry until the stamp
    /// changes. Entries are replaced but never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Stamp, HashSet<string> Paths)> DbPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matches a GUID file name with an optional adapter suffix
    /// (_VEN_…&amp;DEV_…&amp;SUBSYS_…&amp;REV_…), followed by one of the runtime extensions or this
    /// code's own -old and -swap leftovers. MergeDb refuses any source whose name does not match,
    /// and CacheFiles uses the same pattern to size a folder.
    /// </summary>
    private static readonly Regex CacheFile = new(
        @"^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}" +
        @"(_VEN_[0-9A-F]+&DEV_[0-9A-F]+&SUBSYS_[0-9A-F]+&REV_[0-9A-F]+)?" +
        @"\.(dxcache(-shm|-wal|\.belrarex-old|\.belrarex-swap)?|idx|val|lock)$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// FullDue asks for a full quick_check of a game database once its last recorded full check is
    /// this old.
    /// </summary>
    private static readonly TimeSpan FullEvery = TimeSpan.FromDays(7);
    /// <summary>
    /// Holds the registry key names that Lookup has already warned about, so Warn fires once per
    /// key for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Unreadable = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The library name every SQLite import uses. The static constructor below redirects it to the
    /// system's libsqlite3 when the code is not running on Windows.
    /// </summary>
    internal const string Sqlite = "winsqlite3.dll";

    /// <summary>Off Windows, winsqlite3 is the system's own SQLite.</summary>
    static D3DSCache() => NativeLibrary.SetDllImportResolver(typeof(D3DSCache).Assembly, (name, asm, path) =>
        name == Sqlite && !OperatingSystem.IsWindows() && NativeLibrary.TryLoad("libsqlite3.so.0", out var h) ? h : 0);
    /// <summary>
    /// FoldKeysOf samples this many keys, spread evenly over the key id range, to later test
    /// whether the old keys survived.
    /// </summary>
    private const int SampleKeys = 8;
    /// <summary>
    /// {0} is a schema name such as main, s or g. It joins name:sql of every schema object, ordered
    /// by name, so two databases can be compared by plain string equality.
    /// </summary>
    private const string SchemaSql = "select group_concat(name || ':' || sql, '|') from (select name, sql from {0}.sqlite_master order by name)";
    /// <summary>
    /// Joins every compiler_id row in id order. Two databases have the same compiler only when
    /// these strings are equal.
    /// </summary>
    private const string CompilerSql = "select group_concat(abi || ':' || version || ':' || family, '|') from (select * from {0}.compiler_id order by id)";
    private const string GameStarted = "the game started";
    private const string AnotherCompiler = "the game's db names another compiler";
    /// <summary>
    /// Ten GiB (10·1024³ bytes) that Room and RoomFor always leave free on the target drive, on top
    /// of the room a merge itself needs.
    /// </summary>
    public const long DiskFloor = 10737418240L;
    private const string NoRoomWhy = "not enough free disk space";
    private const string FromBefore = "the game's db is from before its shader delivery";
    /// <summary>
    /// Suffix appended to a game database path in checkedDbs. Its value is "identityhex|ticks" from
    /// the last full quick_check, or the Again marker.
    /// </summary>
    private const string FullKey = "|full";
    /// <summary>
    /// Prefix that FullAgain writes. The value does not split into exactly two parts on '|', so
    /// FullDue reports a full check as due.
    /// </summary>
    public const string Again = "again ";
    private const string SwapMarker = ".belrarex-swap";
    private const string SwapOld = ".belrarex-old";
    private const string InUse = "the game's db is in use by another process";
    /// <summary>
    /// A compile database must be at least one GiB (1024³ bytes) before the swap strategy is even
    /// considered.
    /// </summary>
    private const long SwapFrom = 1073741824L;
    /// <summary>
    /// Counts the key/val pairs in schema {0} that have a non-null key. This is the number
    /// ReadBackSql must reach.
    /// </summary>
    private const string StagedRowsSql = "select count(*) from {0}.keys k cross join {0}.vals sv on sv.keyid = k.keyid where k.key is not null";
    /// <summary>
    /// {1} is the source schema, {2} the target, and {0} the highest vals rowid before the insert.
    /// Each source pair with a matching key and type in the target is counted either when the
    /// target row is new (rowid above {0}) and holds an identical value, or when it already existed
    /// and its last byte can be read. An equal count to StagedRowsSql therefore means every staged
    /// pair is present. For example, with last = 500, a matching row 501 must equal the source
    /// value, while row 420 only has to be readable.
    /// </summary>
    private const string ReadBackSql = "select count(*) from {1}.keys k cross join {1}.vals sv on sv.keyid = k.keyid cross join {2}.keys m on m.key = k.key cross join {2}.vals v on v.keyid = m.keyid and v.type = sv.type where k.key is not null and (v.rowid > {0} and v.value is sv.value or v.rowid <= {0} and (v.value is null or substr(v.value, -1) is not null))";
    /// <summary>
    /// Suffix appended to a game database path in checkedDbs. It records an identity refusal as the
    /// held identities, the registration, and the file stamp, separated by newlines.
    /// </summary>
    private const string HeldKey = "|identity";
    /// <summary>
    /// Produces a sorted, distinct, SQL-quoted list of the identities found in main.app_id. Shown
    /// formats a registration the same way, so the two can be compared as text.
    /// </summary>
    private const string IdentitiesSql = "select group_concat(i, '|') from (select distinct quote(app_name) || ',' || quote(engine_name) || ',' || quote(app_version) || ',' || quote(engine_version) as i from main.app_id order by i)";
    /// <summary>
    /// Registry subkey prefix followed by a process id. Lookup skips these subkeys, and
    /// SweepWarmRegistrations deletes those whose process is gone.
    /// </summary>
    private const string WarmInstaller = "BelraRex-Warm-";
    private const string WarmOwner = "BelraRexOwner";
    private const string CleanupHandler = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\D3D Shader Cache";
    /// <summary>
    /// Registry value beside Autorun that holds the Autorun value as it was before
    /// KeepFromCleanup(true) changed it. -1 stands for "there was no Autorun value".
    /// </summary>
    private const string KeptAutorun = "BelraRexAutorun";
    /// <summary>
    /// SQLite's result code for a statement that ran to completion. Rows treats only this code as
    /// success.
    /// </summary>
    private const int Done = 101;

    /// <summary>
    /// Receives warnings that should not fail the operation, such as unreadable registry keys or a
    /// registration that couldn't be removed.
    /// </summary>
    public static Action<string>? Warn;

    /// <summary>
    /// Mirrors the Win32 IO_COUNTERS struct that GetProcessIoCounters fills in. Only
    /// ReadTransferCount is read, by ReadBytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
        public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    /// <summary>
    /// Signature of SQLite's progress callback. Returning nonzero interrupts the running statement.
    /// </summary>
    private delegate int Progress(nint arg);
    /// <summary>
    /// Signature of SQLite's update hook. table points at the UTF-8 name of the table that received
    /// the row.
    /// </summary>
    private delegate void Update(nint arg, int op, nint db, nint table, long rowid);

    [DllImport("kernel32.dll")]
    private static extern bool GetProcessIoCounters(nint process, out IoCounters counters);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileExW(string from, string to, int flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    /// <summary>
    /// Used by Written to read the disk performance counters of a volume handle.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, nint input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

    [DllImport(Sqlite)]
    private static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string file, out nint db, int flags, nint vfs);

    [DllImport(Sqlite)]
    private static extern int sqlite3_close_v2(nint db);

    [DllImport(Sqlite)]
    private static extern int sqlite3_prepare_v2(nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int bytes, out nint stmt, nint tail);

    [DllImport(Sqlite)]
    private static extern int sqlite3_step(nint stmt);

    [DllImport(Sqlite)]
    internal static extern nint sqlite3_column_text(nint stmt, int col);

    [DllImport(Sqlite)]
    internal static extern long sqlite3_column_int64(nint stmt, int col);

    [DllImport(Sqlite)]
    internal static extern nint sqlite3_column_blob(nint stmt, int col);

    [DllImport(Sqlite)]
    internal static extern int sqlite3_column_bytes(nint stmt, int col);

    [DllImport(Sqlite)]
    private static extern int sqlite3_finalize(nint stmt);

    [DllImport(Sqlite)]
    private static extern nint sqlite3_errstr(int rc);

    /// <summary>
    /// Passing null for check removes the handler. Rollback does this so a stop request cannot
    /// interrupt the rollback itself.
    /// </summary>
    [DllImport(Sqlite)]
    private static extern void sqlite3_progress_handler(nint db, int ops, Progress? check, nint arg);

    /// <summary>
    /// MergeDb installs this hook to count the rows inserted into vals, which drives its progress
    /// estimate.
    /// </summary>
    [DllImport(Sqlite)]
    private static extern nint sqlite3_update_hook(nint db, Update? row, nint arg);

    /// <summary>
    /// Snapshots the adapter database with the most keys, recording its highest key id, key count
    /// and up to eight sampled keys. It returns null if any adapter database has a non-empty WAL or
    /// fails a query, because Query opens files as immutable and would miss the WAL. It also
    /// returns null on IO or access errors. When no database has keys, it returns null.
    /// </summary>
    public static FoldKeys? FoldKeysOf(string dir, DateTimeOffset at)
    {
        FoldKeys? best = null;
        try
        {
            foreach (var db in Directory.EnumerateFiles(dir, "*_VEN_*.dxcache"))
            {
                if (File.Exists(db + "-wal") && new FileInfo(db + "-wal").Length > 0) return null;
                long max = 0, count = 0;
                if (!Query(db, "select coalesce(max(keyid), 0), count(*) from keys", st =>
                    {
                        max = sqlite3_column_int64(st, 0);
                        count = sqlite3_column_int64(st, 1);
                    }))
                    return null;
                // Files are visited in enumeration order, and one with an equal or smaller key
                // count is skipped, so a tie keeps the file found first.
                if (count == 0 || best != null && best.Count >= count) continue;
                var sample = new List<string>();
                for (var n = 1; n <= SampleKeys; n++)
                {
                    // Takes the first key at or above each eighth of the id range. With max = 800
                    // the thresholds are 100, 200, …, 800. Repeated or empty results are removed
                    // when the FoldKeys is built.
                    if (!Query(db, $"select hex(key) from keys where keyid >= {max * n / SampleKeys} order by keyid limit 1",
                            st => sample.Add(Marshal.PtrToStringUTF8(sqlite3_column_text(st, 0)) ?? "")))
                        return null;
                }
                best = new FoldKeys(Path.GetFileName(dir), Path.GetFileName(db), max, count, sample.Where(s => s.Length > 0).Distinct().ToArray(), at);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return best;
    }

    /// <summary>
    /// Chooses where the identity stamped into game databases comes from. A matching identity rule
    /// wins, but only on Windows, with a readable registry, configured rules, and a resolvable exe
    /// identity path. Otherwise the registry read decides: one registered identity is used,
    /// differing registrations are refused, and an unreadable registry with more than one identity
    /// is refused. Every other case, including unreadable with zero or one identity, yields "none".
    /// </summary>
    public static IdentityStamp Decide(RegistryRead read, string exe, string? package, Planning.RulesFile rules)
    {
        if (OperatingSystem.IsWindows() && read.Kind != "unreadable" && rules.Identities.Count > 0
            && GameFiles.Identity(exe)?.Item2 is { } path && rules.IdentityFor(path, package, read) is { } rule)
            return new IdentityStamp("rule", rule.Writes, read, rule.Id);
        return read.Kind switch
        {
            "registered" => new IdentityStamp("registry", read.Registered[0], read, null),
            "differ" => new IdentityStamp("refused", null, read, null),
            "unreadable" when read.Registered.Length > 1 => new IdentityStamp("refused", null, read, null),
            _ => new IdentityStamp("none", null, read, null),
        };
    }

    /// <summary>
    /// Returns the compiler string of the first adapter database, in ordinal name order, that
    /// reports a non-empty one. It returns null when none does or the folder can't be listed.
    /// </summary>
    public static string? CompilerOf(string dir)
    {
        try
        {
            return Directory.EnumerateFiles(dir, "*_VEN_*.dxcache").Order(StringComparer.Ordinal).Select(Compiler).FirstOrDefault(c => !string.IsNullOrEmpty(c));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A three-state answer. It is true as soon as any PSDB's compiler string equals compiler. It
    /// is false only when every PSDB was read and none matched. It is null when compiler is null,
    /// when there are no PSDBs, or when some PSDB couldn't be read and none matched.
    /// </summary>
    public static bool? Fits(Delivery d, string? compiler)
    {
        if (compiler == null || d.Psdbs.Count == 0) return null;
        var unknown = false;
        foreach (var psdb in d.Psdbs)
        {
            string? found;
            try
            {
                var info = new FileInfo(psdb);
                var key = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
                string? read = null;
                // A missing PSDB, or one with a non-empty WAL, counts as unknown, because the
                // immutable Query would not see rows that live in the WAL.
                if (!info.Exists || File.Exists(psdb + "-wal") && new FileInfo(psdb + "-wal").Length > 0)
                    found = null;
                else if (PsdbCompilers.TryGetValue(key, out var known))
                    found = known;
                else if (!Query(info.FullName, string.Format(CompilerSql, "main"), st => read = Marshal.PtrToStringUTF8(sqlite3_column_text(st, 0))))
                    found = null;
                else
                    found = PsdbCompilers[key] = read ?? "";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                found = null;
            }
            if (!string.IsNullOrEmpty(found) && found == compiler) return true;
            unknown |= string.IsNullOrEmpty(found);
        }
        return unknown ? null : false;
    }

    /// <summary>
    /// Returns the path only when the folder holds exactly one adapter database. Zero or several
    /// give null.
    /// </summary>
    public static string? AdapterDb(string dir)
    {
        try
        {
            return Directory.GetFiles(dir, "*_VEN_*.dxcache") is [var only] ? only : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a query for PostExit that appends one AppIdentity per app_id row to into.
    /// </summary>
    public static DbQuery AppIdQuery(ICollection<AppIdentity> into) =>
        new("select app_name, engine_name, app_version, engine_version from app_id",
            r => into.Add(new AppIdentity(r.Text(0), r.Text(1), r.Long(2), r.Long(3))));

    /// <summary>
    /// Reads a game database after the game has exited, returning each query's success in order, or
    /// null when the database can't be opened or read. A non-empty WAL is only readable together
    /// with its -shm file, so without one the method gives up.
    /// </summary>
    public static bool[]? PostExit(string db, params DbQuery[] queries)
    {
        try
        {
            var wal = File.Exists(db + "-wal") && new FileInfo(db + "-wal").Length > 0;
            if (wal && !File.Exists(db + "-shm")) return null;
            var uri = Immutable(db);
            // Swaps the immutable flag for readonly_shm, so SQLite reads the committed pages still
            // sitting in the WAL without writing to the -shm file. The slice relies on Immutable
            // always ending in "?immutable=1".
            if (wal) uri = uri[..^"?immutable=1".Length] + "?readonly_shm=1";
            var rc = sqlite3_open_v2(uri, out var handle, 65, 0);
            try
            {
                return rc == 0 ? queries.Select(q => Rows(handle, q.Sql, st => q.Row(new DbRow(st)))).ToArray() : null;
            }
            finally
            {
                sqlite3_close_v2(handle);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lists the direct subfolders of root that IsGames confirms. A null answer, meaning unreadable
    /// or no paths, counts as not the game's.
    /// </summary>
    public static IReadOnlyList<string> FoldersOf(string root, Game g)
    {
        var folders = new List<string>();
        if (!Directory.Exists(root)) return folders;
        foreach (var dir in Directory.EnumerateDirectories(root))
            if (IsGames(dir, g).GetValueOrDefault()) folders.Add(dir);
        return folders;
    }

    /// <summary>
    /// Returns true when every exe path found, both committed app_id rows and paths scanned from
    /// WAL bytes, belongs to the game. It returns false when any path does not. It returns null
    /// when a database can't be read, when no path is found, or on IO or access errors.
    /// </summary>
    public static bool? IsGames(string dir, Game g)
    {
        try
        {
            var files = new DirectoryInfo(dir).GetFiles();
            var dbs = files.Where(f => f.Name.EndsWith(".dxcache", StringComparison.OrdinalIgnoreCase)).ToList();
            var stamp = string.Join('|', dbs.Select(f => $"{f.Name}:{f.Length}:{f.LastWriteTimeUtc.Ticks}"));
            if (!DbPaths.TryGetValue(dir, out var cached) || cached.Stamp != stamp)
            {
                var read = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!dbs.All(f => ReadAppIds(f.FullName, read))) return null;
                DbPaths[dir] = cached = (stamp, read);
            }
            // Checks the committed paths before the WAL scan, so a folder that names another exe
            // returns false without reading any WAL bytes.
            if (!cached.Paths.All(p => IsGameExe(p, g))) return false;
            // Copies the set so that paths found in the WAL never enter the cached set, which only
            // reflects committed databases.
            var paths = new HashSet<string>(cached.Paths, StringComparer.OrdinalIgnoreCase);
            foreach (var wal in files.Where(f => f.Name.EndsWith(".dxcache-wal", StringComparison.OrdinalIgnoreCase)))
                ReadWal(wal.FullName, paths);
            return paths.Count != 0 ? paths.All(p => IsGameExe(p, g)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Single-folder form of Made, with no game to fall back on.
    /// </summary>
    public static IReadOnlyList<string> Made(string root, string dir, DateTime since, IReadOnlySet<string>? skip = null, ICollection<string>? doubt = null) =>
        Made(root, [dir], since, skip, doubt, null);

    /// <summary>
    /// Lists the cache folders under root created since the given time (with two seconds of slack)
    /// and not named in skip, whose exe paths all lie inside dirs. When a game is given, a path may
    /// instead be the game's exe, provided the folder isn't the game's own hashed folder. Folders
    /// that can't be read, or whose raw paths don't fit, go to doubt instead.
    /// </summary>
    public static IReadOnlyList<string> Made(string root, IReadOnlyList<string> dirs, DateTime since, IReadOnlySet<string>? skip = null, ICollection<string>? doubt = null, Game? game = null)
    {
        // Adding the trailing separator stops a path like C:\Build2\x.exe from matching the folder
        // C:\Build.
        var unders = dirs.Select(dir => Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar).ToList();
        bool Under(string p) => unders.Any(u => p.StartsWith(u, StringComparison.OrdinalIgnoreCase));

        var made = new List<string>();
        if (!Directory.Exists(root)) return made;
        var fresh = new DirectoryInfo(root).EnumerateDirectories()
            .Where(d => FileTimes.CreatedUtc(d) >= since.ToUniversalTime().AddSeconds(-2) && skip?.Contains(d.Name) != true);
        foreach (var d in fresh)
        {
            try
            {
                var paths = ExePaths(d.FullName);
                // When SQLite can't read app_id and the caller wants doubts, raw paths are taken
                // from the file bytes instead. The folder is accepted only if every raw path lies
                // under dirs and one of them hashes to the folder's own name.
                if (paths == null && doubt != null && RawPaths(d.FullName) is { } raw)
                {
                    if (raw.All(Under) && raw.Any(p => FolderName(p) == d.Name)) made.Add(d.FullName);
                    else doubt.Add(d.FullName);
                    continue;
                }
                if (paths == null)
                    doubt?.Add(d.FullName);
                else if (paths.Count > 0 && paths.All(p => Under(p) || game != null && IsGameExe(p, game) && FolderName(p) != d.Name))
                    made.Add(d.FullName);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                doubt?.Add(d.FullName);
            }
        }
        return made;
    }

    /// <summary>
    /// Collects the exe paths named by a folder's databases and adds the paths found by scanning
    /// its WAL files. It returns null as soon as a .dxcache can't be read through SQLite.
    /// </summary>
    public static HashSet<string>? ExePaths(string dir)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            if (file.EndsWith(".dxcache", StringComparison.OrdinalIgnoreCase))
            {
                if (!ReadAppIds(file, paths)) return null;
            }
            else if (file.EndsWith(".dxcache-wal", StringComparison.OrdinalIgnoreCase))
            {
                ReadWal(file, paths);
            }
        }
        return paths;
    }

    /// <summary>
    /// Like ExePaths, but scans the raw bytes of both databases and WALs, so it works when SQLite
    /// can't open a file. It returns null when nothing is found.
    /// </summary>
    private static HashSet<string>? RawPaths(string dir)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(dir))
            if (file.EndsWith(".dxcache", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".dxcache-wal", StringComparison.OrdinalIgnoreCase))
                ReadWal(file, paths);
        return paths.Count > 0 ? paths : null;
    }

    /// <summary>
    /// Finds exe paths in raw SQLite bytes by searching for ':\' after an ASCII letter and asking
    /// RowPath to parse the record that begins with that drive letter. The buffer is capped at 16
    /// MiB plus 64 KiB. The last 64 KiB of each pass is moved to the front before the next read, so
    /// a record cut by a read boundary is still seen. The set removes the duplicates this overlap
    /// causes.
    /// </summary>
    private static void ReadWal(string file, HashSet<string> paths)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var buffer = new byte[Math.Min(stream.Length, 16L * 1024 * 1024 + 65536)];
        var kept = 0;
        int read;
        while ((read = stream.ReadAtLeast(buffer.AsSpan(kept), buffer.Length - kept, false)) > 0)
        {
            var span = buffer.AsSpan(0, kept + read);
            // Starting at index 1 guarantees that the drive letter at found − 1 lies inside the
            // span.
            var at = 1;
            int found;
            while (at < span.Length && (found = span[at..].IndexOf(":\\"u8)) >= 0)
            {
                if (char.IsAsciiLetter((char)span[at + found - 1]) && RowPath(span, at + found - 1) is { } path)
                    paths.Add(path);
                at += found + 2;
            }
            // Keeps up to 64 KiB of overlap. When that is the whole buffer, the next read has no
            // room, returns 0, and the scan ends.
            kept = Math.Min(65536, span.Length);
            span[^kept..].CopyTo(buffer);
        }
    }

    /// <summary>
    /// Treats b[at] as the start of a SQLite record body and looks backwards for its header. Header
    /// sizes 3 to 64 are tried, and the byte at at − header must equal the header size as a
    /// one-byte varint. The first serial type must be 0, 8 or 9, which store no body bytes, so the
    /// second column, a text of odd serial type N ≥ 13 and length (N − 13) / 2, starts exactly at
    /// at. For example, a 20-byte path gives serial type 53, and a 3-byte header reads 3, 0, 53.
    /// </summary>
    private static string? RowPath(ReadOnlySpan<byte> b, int at)
    {
        for (var header = 3; header <= Math.Min(at, 64); header++)
        {
            if (b[at - header] != header) continue;
            var types = new List<long>();
            var i = at - header + 1;
            while (i < at) types.Add(Varint(b, ref i, at));
            // A varint that ran past the header (−1), an even or too-small second type, or a first
            // column that occupies body bytes rules out this header size.
            if (types.Count < 2 || types.Contains(-1) || types[0] is not (0 or 8 or 9) || types[1] < 13 || types[1] % 2 == 0) continue;
            var length = (int)Math.Min((types[1] - 13) / 2, int.MaxValue);
            if (length > b.Length - at || !System.Text.Unicode.Utf8.IsValid(b.Slice(at, length))) continue;
            var text = Encoding.UTF8.GetString(b.Slice(at, length));
            // Only valid UTF-8 text without control characters that ends in .exe is taken as a
            // path.
            if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !text.Any(char.IsControl)) return text;
        }
        return null;
    }

    /// <summary>
    /// Decodes a SQLite varint: each of the first eight bytes adds 7 bits and a set high bit means
    /// more bytes follow, while a ninth byte adds all 8 bits. For example, 0x81 0x00 gives 128. It
    /// returns −1 if the bytes end before the varint does.
    /// </summary>
    private static long Varint(ReadOnlySpan<byte> b, ref int i, int end)
    {
        long value = 0;
        for (var n = 0; n < 9; n++)
        {
            if (i >= end) return -1;
            var next = b[i++];
            if (n == 8) return value << 8 | next;
            value = value << 7 | (next & 127);
            if (next < 128) return value;
        }
        return value;
    }

    /// <summary>
    /// Lists the files in dir that look like runtime cache files. RoomFor uses their sizes.
    /// </summary>
    public static IEnumerable<FileInfo> CacheFiles(string dir) =>
        new DirectoryInfo(dir).EnumerateFiles().Where(f => CacheFile.IsMatch(f.Name));

    public static bool IsGameExe(string path, Game g)
    {
        if (path.Equals(g.ExePath, StringComparison.OrdinalIgnoreCase)) return true;
        if (Path.GetFileName(path).Equals(Path.GetFileName(g.ExePath), StringComparison.OrdinalIgnoreCase)
            && GameFiles.Identity(path)?.Item1 is { } id
            && GameFiles.Identity(g.ExePath)?.Item1 is { } gameId
            && id.AsSpan().SequenceEqual(gameId))
            return true;
        if (g.Store != Store.Xbox || !g.Id.StartsWith("xbox:", StringComparison.Ordinal)) return false;
        var parts = path.Split('\\');
        var apps = Array.FindIndex(parts, p => p.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase));
        if (apps < 0 || apps + 2 >= parts.Length) return false;
        var package = parts[apps + 1].Split('_');
        return package.Length == 5
            && (package[0] + "_" + package[4]).Equals(g.Id["xbox:".Length..], StringComparison.OrdinalIgnoreCase)
            && string.Join('\\', parts[(apps + 2)..]).Equals(Path.GetRelativePath(g.InstallDir, g.ExePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds each non-empty exe_path from app_id to paths. It returns false when the file can't be
    /// opened immutably or queried. A database with no app_id table counts as read with no paths.
    /// </summary>
    private static bool ReadAppIds(string file, HashSet<string> paths)
    {
        var rc = sqlite3_open_v2(Immutable(file), out var db, 65, 0);
        try
        {
            if (rc != 0) return false;
            long tables = 0;
            if (!Rows(db, "select count(*) from sqlite_master where type='table' and name='app_id'", st => tables = sqlite3_column_int64(st, 0)))
                return false;
            return tables == 0 || Rows(db, "select exe_path from app_id", st =>
            {
                var path = Marshal.PtrToStringUTF8(sqlite3_column_text(st, 0));
                if (!string.IsNullOrEmpty(path)) paths.Add(path);
            });
        }
        finally
        {
            sqlite3_close_v2(db);
        }
    }

    /// <summary>
    /// Hashes the UTF-16 bytes of the exe path with a bitwise 64-bit shift-and-xor loop and returns
    /// it as lowercase hex without leading zeros. GameFolder and Made compare this value with cache
    /// folder names.
    /// </summary>
    public static string FolderName(string exePath)
    {
        var hash = 81985529234382576UL;
        foreach (var b in MemoryMarshal.AsBytes(exePath.AsSpan()))
        {
            hash ^= b;
            for (var bit = 0; bit < 8; bit++)
                hash = (hash & 1) != 0 ? hash >> 1 ^ 10576213780027488676UL : hash >> 1;
        }
        return hash.ToString("x");
    }

    /// <summary>
    /// Finds the game's own cache folder among the folders FoldersOf confirms, considering only
    /// folders that Followed resolves, newest target first. A folder qualifies when its databases
    /// name exactly one exe, that exe is the game's and exists, and the folder name equals that
    /// path's hash.
    /// </summary>
    public static (string Dir, string Exe)? GameFolder(string root, Game g)
    {
        var folders = FoldersOf(root, g)
            .Select(d => (Dir: new DirectoryInfo(d), Target: Followed(d, out _)))
            .Where(d => d.Target != null)
            .OrderByDescending(d => new DirectoryInfo(d.Target!).LastWriteTimeUtc)
            .Select(d => d.Dir);
        foreach (var folder in folders)
        {
            var paths = ExePaths(folder.FullName);
            if (paths is { Count: 1 } && IsGameExe(paths.Single(), g) && File.Exists(paths.Single()) && FolderName(paths.Single()) == folder.Name)
                return (folder.FullName, paths.Single());
        }
        return null;
    }

    /// <summary>
    /// Returns dir itself when it is not a reparse point. For a link it returns the target only
    /// when the target is on a fixed local drive letter, exists, lies outside the link's parent
    /// folder, has no reparse point on its path, and shares both identity and resolved path with
    /// the link. Otherwise it returns null. why is set before each test, so a failed test returns
    /// with its own reason.
    /// </summary>
    public static string? Followed(string dir, out string? why)
    {
        why = null;
        try
        {
            var info = new DirectoryInfo(dir);
            if (!info.Exists || !info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return dir;
            why = "links to a folder that isn't there";
            if (info.LinkTarget is not { } link) return null;
            var target = Path.GetFullPath(link, Path.GetDirectoryName(info.FullName)!);
            why = "links to a network or removable drive";
            var drive = Path.GetPathRoot(target);
            // Accepts only roots of the form "X:\" on a fixed drive. UNC paths, removable drives
            // and network drives are refused.
            if (drive is not { Length: 3 } || !char.IsAsciiLetter(drive[0]) || drive[1..] != ":\\" || new DriveInfo(drive).DriveType != DriveType.Fixed)
                return null;
            why = "links to a folder that isn't there";
            if (!Directory.Exists(target)) return null;
            why = "links to another folder in D3DSCache";
            var parent = Path.GetDirectoryName(info.FullName);
            // Compares against the parent both as given and as its final resolved path, so a link
            // cannot point back into the same cache folder through another spelling.
            if (parent != null && (GameFiles.Inside(parent, target) || GameFiles.FinalPath(parent) is { } finalParent && GameFiles.Inside(finalParent, target)))
                return null;
            why = "links to another link";
            var at = target;
            // Checks the target and every ancestor below the drive root for reparse points,
            // refusing chains of links.
            while (Path.GetDirectoryName(at) is { } up)
            {
                if (File.GetAttributes(at).HasFlag(FileAttributes.ReparsePoint)) return null;
                at = up;
            }
            var linked = GameFiles.Identity(dir);
            if (linked?.Item1 is not { } linkId || linked?.Item2 is not { } linkPath
                || GameFiles.Identity(target)?.Item1 is not { } targetId
                || !linkId.AsSpan().SequenceEqual(targetId)
                || !string.Equals(linkPath, Path.TrimEndingDirectorySeparator(target), StringComparison.OrdinalIgnoreCase))
                return null;
            why = null;
            return target;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            why = "links to a folder that can't be read";
            return null;
        }
    }

    /// <summary>
    /// Merges every .dxcache in from into the game's folder to. The stop callback is checked before
    /// each file, and errors are reported through refused without halting the loop. It returns
    /// false if any file was refused. RecoverSwaps runs first, so a swap interrupted earlier is
    /// finished or undone before anything else touches the folder. stamped is called only after at
    /// least one adapter database merged, or when the identity was refused.
    /// </summary>
    public static bool MergeInto(string from, string to, string exe, Action<long>? added = null, Func<bool>? stop = null, Action<string>? refused = null, string? package = null, Action<IdentityStamp>? stamped = null, Action<long>? progress = null, IDictionary<string, string>? checkedDbs = null, Action<bool>? past = null)
    {
        var ok = true;
        Lookup(exe, out var read);
        var identity = Decide(read, exe, package, Planning.RulesFile.Current);
        if (identity.Source == "refused")
        {
            stamped?.Invoke(identity);
            refused?.Invoke("the game's shader delivery registrations differ");
            return false;
        }
        RecoverSwaps(to);
        var vendorMerged = false;
        foreach (var db in Directory.GetFiles(from, "*.dxcache"))
        {
            string? why;
            try
            {
                why = stop != null && stop()
                    ? GameStarted
                    : MergeDb(db, Path.Combine(to, Path.GetFileName(db)), exe, added, stop, identity.Stamped, identity.Source == "rule", progress, checkedDbs, past);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An IO or access error in one file becomes that file's refusal reason, and the
                // loop moves on to the next file.
                why = e.Message;
            }
            vendorMerged |= why == null && Path.GetFileName(db).Contains("_VEN_", StringComparison.OrdinalIgnoreCase);
            if (why != null)
            {
                refused?.Invoke(why);
                ok = false;
            }
        }
        if (vendorMerged) stamped?.Invoke(identity);
        return ok;
    }

    /// <summary>
    /// Returns the .dxcache files in dir that SQLite finds damaged. doubt receives the first reason
    /// a file couldn't be judged, such as being held by another process, failing to open, or
    /// failing with another error. A file is healthy only when quick_check says "ok", both keys and
    /// vals exist, and a full join over them completes.
    /// </summary>
    public static List<string> Damaged(string dir, out string? doubt)
    {
        var damaged = new List<string>();
        string? first = null;
        foreach (var file in Directory.GetFiles(dir, "*.dxcache"))
        {
            var name = Path.GetFileName(file);
            if (Held(file))
            {
                first ??= name + " is open in another process";
                continue;
            }
            if (sqlite3_open_v2(file, out var db, 1, 0) != 0)
            {
                sqlite3_close_v2(db);
                first ??= name + " can't be opened";
                continue;
            }
            try
            {
                string? check = null, tables = null;
                var rc = Step(db, "pragma quick_check", st => check = Marshal.PtrToStringUTF8(sqlite3_column_text(st, 0)));
                if (rc == Done)
                    rc = Step(db, "select count(*) from sqlite_master where name in ('keys', 'vals')", st => tables = Marshal.PtrToStringUTF8(sqlite3_column_text(st, 0)));
                if (rc == Done && tables == "2")
                    rc = Step(db, "select count(*) from keys k join vals v on v.keyid = k.keyid", _ => { });
                if (rc == Done && check == "ok") continue;
                // A check that completed with something other than "ok", or a primary result code
                // (the low byte of the extended code) of 11 or 26, marks the file as damaged. Any
                // other error only adds a doubt.
                if (rc == Done || (rc & 255) is 11 or 26)
                    damaged.Add(file);
                else
                    first ??= name + " couldn't be read (" + Marshal.PtrToStringUTF8(sqlite3_errstr(rc)) + ")";
            }
            finally
            {
                sqlite3_close_v2(db);
            }
        }
        doubt = first;
        return damaged;
    }

    /// <summary>
    /// Returns the compile's adapter databases whose counterpart in the game folder exists, is not
    /// a link, and reports compiler current, while the compile's own database names a different,
    /// non-empty compiler.
    /// </summary>
    public static List<string> OtherCompiler(string from, string to, string? current) =>
        Directory.GetFiles(from, "*_VEN_*.dxcache").Where(f =>
        {
            var game = Path.Combine(to, Path.GetFileName(f));
            if (!File.Exists(game) || LinkedDb(f) || LinkedDb(game)) return false;
            var own = Compiler(f);
            return !string.IsNullOrEmpty(own) && Compiler(game) == current && own != current;
        }).ToList();

    /// <summary>
    /// Opens the file directly by path rather than immutably and returns its joined compiler_id
    /// text. It returns null when the file won't open.
    /// </summary>
    private static string? Compiler(string file)
    {
        if (sqlite3_open_v2(file, out var db, 1, 0) != 0)
        {
            sqlite3_close_v2(db);
            return null;
        }
        try
        {
            return Text(db, string.Format(CompilerSql, "main"));
        }
        finally
        {
            sqlite3_close_v2(db);
        }
    }

    /// <summary>
    /// True for refusals that concern the compile's own database, except when that database is
    /// merely open elsewhere, and for a failed write of the rows.
    /// </summary>
    public static bool OwnDbRefusal(string why) =>
        why.StartsWith("the compile's db", StringComparison.Ordinal) && why != "the compile's db is open in another process"
        || why == "the rows couldn't be written";

    public static bool NoRoom(string why) => why.StartsWith(NoRoomWhy, StringComparison.Ordinal);

    /// <summary>
    /// Needs twice the largest cache file plus DiskFloor. An empty folder needs just DiskFloor,
    /// because the empty set defaults to 0.
    /// </summary>
    public static long RoomFor(string dir) => 2 * CacheFiles(dir).Select(f => f.Length).DefaultIfEmpty().Max() + DiskFloor;

    /// <summary>
    /// copy is true for a database the game folder doesn't have yet. On the same volume it is moved
    /// and needs no room. Otherwise a new copy needs size plus DiskFloor, and a merge into an
    /// existing database needs twice size plus DiskFloor. For example, 3 GiB merged into an
    /// existing database needs 16 GiB free. When free space can't be read, the merge is not
    /// refused.
    /// </summary>
    private static string? Room(string from, string to, bool copy, long size)
    {
        var needed = !copy ? 2 * size + DiskFloor : SameVolume(from, to) ? 0 : size + DiskFloor;
        if (needed > 0 && FreeBytes(to) is { } free && free < needed)
            return $"{NoRoomWhy}: it needs {Format.Bytes(needed)} free on {Drive(to)}";
        return null;
    }

    public static string Drive(string path) => Volume(path)?.TrimEnd('\\') ?? path;

    /// <summary>
    /// On Windows this is the root of the resolved final path, so a folder link counts as being on
    /// its target's drive. On Linux GameFiles.VolumeOf decides, and on other systems the result is
    /// null.
    /// </summary>
    private static string? Volume(string path)
    {
        if (OperatingSystem.IsWindows()) return Path.GetPathRoot(Final(path));
        return OperatingSystem.IsLinux() ? GameFiles.VolumeOf(Path.GetFullPath(path)) : null;
    }

    /// <summary>
    /// Walks up to the nearest existing ancestor before resolving, so paths that don't exist yet
    /// still map to a drive. If the resolved form is missing or not fully qualified, the unresolved
    /// path is kept.
    /// </summary>
    private static string Final(string path)
    {
        var at = Path.GetFullPath(path);
        while (!Path.Exists(at) && Path.GetDirectoryName(at) is { } up) at = up;
        var resolved = GameFiles.FinalPath(at);
        return resolved == null || !Path.IsPathFullyQualified(resolved) ? at : resolved;
    }

    /// <summary>
    /// Returns the free bytes on the path's drive, or null on error. This includes the case where
    /// Volume finds no root on Windows, because the resulting argument exception is caught. When
    /// BELRAREX_TEST_DISK_FREE names a file, the number in that file is returned instead.
    /// </summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            var test = Environment.GetEnvironmentVariable("BELRAREX_TEST_DISK_FREE");
            if (!string.IsNullOrEmpty(test))
                return long.TryParse(File.ReadAllText(test).Trim(), out var free) ? free : null;
            if (OperatingSystem.IsWindows())
                return new DriveInfo(Volume(path)!).AvailableFreeSpace;
            var dir = Path.GetFullPath(path);
            while (!Directory.Exists(dir) && Path.GetDirectoryName(dir) is { } up) dir = up;
            return new DriveInfo(dir).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Refusals that repeat on every retry until the game's database changes: a different schema, a
    /// different exe, or a different compiler.
    /// </summary>
    public static bool Lasting(string why) =>
        why == "the game's db has another schema" || why == "the game's db names another exe" || why.StartsWith(AnotherCompiler, StringComparison.Ordinal);

    /// <summary>
    /// Matches a compiler refusal whose game compiler is non-empty (the text after ": " does not
    /// start with ",") and whose compile compiler is own. For example, "…another compiler: A, the
    /// compile's B" with own = "B" gives true.
    /// </summary>
    public static bool RunRewrites(string why, string own) =>
        why.StartsWith("the game's db names another compiler: ", StringComparison.Ordinal)
        && !why.StartsWith("the game's db names another compiler: ,", StringComparison.Ordinal)
        && why.EndsWith(", the compile's " + own, StringComparison.Ordinal);

    /// <summary>
    /// Merges one compile database into its game counterpart and returns null on success or a
    /// reason on refusal. A missing game database is moved into place on the same volume, or copied
    /// through a temp file otherwise. An existing one either receives the missing keys and vals in
    /// a single exclusive transaction, or, when a swap was planned, the game's rows go into the
    /// compile database, which then replaces the game file through SwapIn. Progress is reported as
    /// bytes of the estimate from Work.
    /// </summary>
    private static string? MergeDb(string from, string to, string exe, Action<long>? added, Func<bool>? stop, AppIdentity? asd = null, bool byRule = false, Action<long>? progress = null, IDictionary<string, string>? checkedDbs = null, Action<bool>? past = null)
    {
        var vendor = Path.GetFileName(from).Contains("_VEN_", StringComparison.OrdinalIgnoreCase);
        // Only adapter databases, whose names contain _VEN_, get the shader delivery identity
        // stamped in.
        var stamp = vendor ? asd : null;
        if (!CacheFile.IsMatch(Path.GetFileName(from))) return "not a runtime cache file";
        if (LinkedDb(from) || LinkedDb(to)) return "a db is a link";
        if (Held(from) || Held(from + "-wal")) return "the compile's db is open in another process";
        DropTmp(to);
        var isNew = !File.Exists(to);
        var size = new FileInfo(from).Length;
        var gameSize = isNew ? 0 : new FileInfo(to).Length;
        // A swap is planned only for an existing game database. It is confirmed again after
        // attaching, and once more inside the write transaction.
        var swap = !isNew && SwapPlanned(from, to, size, gameSize);
        var work = Work(size, isNew ? null : gameSize, SameVolume(from, to), !isNew && FullDue(checkedDbs, to), swap);
        long reported = 0;
        // gate orders the Report calls coming from the timer threads in Measured against those
        // from this thread, and guards reported.
        var gate = new Lock();
        long inserted = 0;
        var stopped = false;
        // Once stop returns true, stopped stays true for the rest of the merge. An exception
        // thrown by stop counts as "keep going".
        var check = stop == null ? null : new Progress(_ =>
        {
            try
            {
                return (stopped |= stop()) ? 1 : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        });
        var halt = check == null ? null : new Func<bool>(() => check(0) != 0);

        if (!Open(from, out var src, true)) return "the compile's db can't be opened";
        // Lets SQLite ask check every 10000 virtual machine steps, so a long query on the compile
        // database can be interrupted.
        if (check != null) sqlite3_progress_handler(src, 10000, check, 0);
        long rows = 0;
        (long Keys, long Vals)? lacking = null;
        try
        {
            long busy = -1;
            // A new database is moved or copied as a single file, so everything must first be
            // checkpointed out of its WAL. A checkpoint that reports busy is refused.
            if (isNew && (!Rows(src, "pragma wal_checkpoint(TRUNCATE)", st => busy = sqlite3_column_int64(st, 0)) || busy != 0))
                return "the compile's db WAL can't be checkpointed";
            var compileSchema = Text(src, string.Format(SchemaSql, "main"));
            if (compileSchema == null || !compileSchema.Contains("keys:") || !compileSchema.Contains("vals:") || !compileSchema.Contains("app_id:"))
                return "the compile's db fails SQLite's check";
            if (!isNew)
                lacking = Exec(src, "attach database " + Quote(Immutable(to)) + " as g") ? Lacking(src, "main", "g") : null;
            swap = swap && lacking != (0, 0) && Swappable(src, "main", "g");
            // Disk room and the compile's quick_check only matter when rows may be added. When
            // nothing is lacking, the merge goes on to the transaction without them.
            if (lacking != (0, 0))
            {
                var room = Room(from, to, isNew, swap ? gameSize : new FileInfo(from).Length + (File.Exists(from + "-wal") ? new FileInfo(from + "-wal").Length : 0));
                if (room != null) return room;
            }
            if (lacking != (0, 0) && Measured(size, () => QuickCheck(src, "main", from, halt)) != "ok")
                return stop?.Invoke() ?? false ? GameStarted : "the compile's db fails SQLite's check";
            Rows(src, "select count(*) from keys", st => rows = sqlite3_column_int64(st, 0));
        }
        finally
        {
            sqlite3_close_v2(src);
            // Keeps the progress delegate alive until the native handle that points at it is
            // closed.
            GC.KeepAlive(check);
        }

        if (isNew)
        {
            // A database created from scratch carries no earlier identity refusal, so any held
            // entry for it is cleared.
            checkedDbs?.Remove(to + HeldKey);
            if (File.Exists(to + "-wal") || File.Exists(from + "-wal") && new FileInfo(from + "-wal").Length > 0)
                return "a WAL is left beside a db";
            if (SameVolume(from, to))
            {
                if (stop?.Invoke() ?? false) return GameStarted;
                if (!Open(from, out var own, false)) return "the compile's db can't be opened";
                try
                {
                    if (!NameFor(own, exe)) return "the compile's db can't be named for the game";
                    if (vendor && !Stamp(own, stamp ?? AppIdentity.None)) return "the compile's db can't take the game's shader delivery identity";
                }
                finally
                {
                    sqlite3_close_v2(own);
                }
                // Sleeps for the milliseconds given in BELRAREX_TEST_FOLD_PAUSE_MS, if set.
                TestPause();
                // Checked again after the handle was closed, because another process may have
                // opened the compile database in the meantime.
                if (File.Exists(from + "-wal") || Held(from)) return "the compile's db is open in another process";
                if (stop?.Invoke() ?? false) return GameStarted;
                File.Move(from, to);
                File.Delete(from + "-shm");
                added?.Invoke(rows);
                Report(work);
                return null;
            }
            // Temp files carry 32 hex characters so that DropTmp can recognise and remove
            // leftovers later.
            var tmp = to + "." + Guid.NewGuid().ToString("N") + ".belrarex-tmp";
            FileStream? hold = null;
            try
            {
                using (var source = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var copy = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // The WAL is checked again while the source is held open for reading, just
                    // before copying.
                    if (File.Exists(from + "-wal") && new FileInfo(from + "-wal").Length > 0) return "a WAL is left beside a db";
                    var buffer = new byte[1024 * 1024];
                    long copied = 0;
                    int read;
                    while ((read = source.Read(buffer)) > 0)
                    {
                        copy.Write(buffer, 0, read);
                        // The copy fills the second half of the 2·size estimate for a new database
                        // on another volume. For example, halfway through a 4 GiB copy it reports
                        // 6 GiB out of 8.
                        Report(size + (long)(size * Math.Min(1d, (double)(copied += read) / Math.Max(1L, source.Length))));
                    }
                }
                // The extra handle keeps the temp file from being deleted or renamed by others
                // while it is renamed and stamped. It is released just before the move, which
                // would otherwise fail on this handle.
                hold = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (!Open(tmp, out var copiedDb, false)) return "the copied db can't be opened";
                try
                {
                    if (!NameFor(copiedDb, exe)) return "the compile's db can't be named for the game";
                    if (vendor && !Stamp(copiedDb, stamp ?? AppIdentity.None)) return "the compile's db can't take the game's shader delivery identity";
                }
                finally
                {
                    sqlite3_close_v2(copiedDb);
                }
                if (File.Exists(tmp + "-wal")) return "a WAL is left beside a db";
                if (stop?.Invoke() ?? false) return GameStarted;
                hold.Dispose();
                File.Move(tmp, to);
                added?.Invoke(rows);
                Report(work);
                return null;
            }
            finally
            {
                hold?.Dispose();
                File.Delete(tmp);
                File.Delete(tmp + "-wal");
                File.Delete(tmp + "-shm");
            }
        }

        if (Held(to) || Held(to + "-wal")) return "the game's db is open in another process";
        var wal = File.Exists(to + "-wal") && new FileInfo(to + "-wal").Length > 0;
        // The stamp is taken only without a WAL. Without a stamp, a swap is refused below and a
        // held refusal can't compare stamps.
        var seen = wal ? null : CheckStamp(to);
        if (!Open(to, out var t, false)) return "the game's db can't be opened";
        string? held = null;
        if (check != null) sqlite3_progress_handler(t, 10000, check, 0);
        // Counts only rows written to tables whose name starts with 'v', meaning vals, so the
        // insert phase can report its share of progress.
        var update = progress == null ? null : new Update((_, _, _, table, _) =>
        {
            if (Marshal.ReadByte(table) == 'v') Interlocked.Increment(ref inserted);
        });
        if (update != null) sqlite3_update_hook(t, update, 0);
        try
        {
            TestPause();
            // Exclusive locking plus a read of the schema takes the lock at once. Failure means
            // another process holds the file.
            if (!Exec(t, "pragma main.locking_mode=exclusive") || !Exec(t, "select count(*) from main.sqlite_master")) return InUse;
            // checkedBefore is true when the database passed the check last time and its stamp is
            // unchanged. The entry is removed either way and is stored again only after a
            // successful commit.
            var checkedBefore = checkedDbs != null && checkedDbs.TryGetValue(to, out var was) && checkedDbs.Remove(to) && was == CheckStamp(to);
            if (!Exec(t, "attach database " + Quote(from) + " as s")) return "the compile's db can't be attached";
            var schema = Text(t, string.Format(SchemaSql, "main"));
            if (schema == null || schema != Text(t, string.Format(SchemaSql, "s"))) return "the game's db has another schema";
            // Compiler strings must be non-empty and identical. The refusal text carries both
            // values, which RunRewrites parses later.
            if (schema.Contains("compiler_id:"))
            {
                var gameCompiler = Text(t, string.Format(CompilerSql, "main"));
                var compileCompiler = Text(t, string.Format(CompilerSql, "s"));
                if (string.IsNullOrEmpty(gameCompiler) || gameCompiler != compileCompiler)
                    return $"{AnotherCompiler}: {gameCompiler}, the compile's {compileCompiler}";
            }
            if (stop?.Invoke() ?? false) return GameStarted;
            // In a swap the attached compile file becomes the game's database, so its writes must
            // be fully synced.
            if (swap && !Exec(t, "pragma s.synchronous=FULL")) return "the compile's db can't be attached";
            // begin immediate takes the write lock before the counts, so nothing changes between
            // counting and inserting.
            if (!Exec(t, "begin immediate")) return "the game's db is locked";
            var missing = Lacking(t, "s", "main");
            if (stop?.Invoke() ?? false)
            {
                Rollback(t);
                return GameStarted;
            }
            var adds = missing != (0, 0);
            // Swappable is checked again under the lock, because the game database may have
            // changed since SwapPlanned checked it.
            if (swap && (seen == null || !Swappable(t, "s", "main")))
            {
                Rollback(t);
                return "the game's db changed during the merge";
            }
            string? refusal = null;
            // The compile was only checked earlier when something was lacking. If rows became
            // lacking since then, it is checked now.
            if (adds && lacking == (0, 0) && Measured(size, () => QuickCheck(t, "s", from, halt)) != "ok")
                refusal = "the compile's db fails SQLite's check";
            // A full check of the game file is forced by a swap, by an overdue or voided full
            // check, by free pages, or by auto_vacuum being on.
            var full = swap || FullDue(checkedDbs, to) || FreePages(t) != 0 || Text(t, "pragma main.auto_vacuum") != "0";
            if (adds && refusal == null && (full || !checkedBefore))
            {
                // A passing full check is recorded with the file's identity and the current time,
                // so FullDue stays false for a week.
                if (full && Measured(gameSize, () => QuickCheck(t, "main", to, halt)) == "ok")
                {
                    if (checkedDbs != null && FullStamp(to, DateTime.UtcNow) is { } fullStamp)
                        checkedDbs[to + FullKey] = fullStamp;
                }
                else if (full || !Sane(t, to, wal))
                {
                    refusal = "the game's db fails SQLite's check";
                }
            }
            // other means the game's database holds a named identity that differs from the
            // registered one. Rows with both name and engine null don't count.
            var other = stamp != null && !byRule
                && Text(t, "select count(*) from main.app_id where not (app_name is null and engine_name is null) and not (" + stamp.Is + ")") != "0";
            if (!other) checkedDbs?.Remove(to + HeldKey);
            var identities = other ? Text(t, IdentitiesSql) : null;
            var heldAs = identities != null ? identities + "\n" + Shown(stamp!) + "\n" : null;
            // heldBefore means the same identities were refused against the same registration
            // before, and the file has since gained a WAL or changed its stamp. In that case the
            // stamped identity is allowed through.
            var heldBefore = heldAs != null && checkedDbs != null && checkedDbs.TryGetValue(to + HeldKey, out var heldStamp)
                && heldStamp.StartsWith(heldAs, StringComparison.Ordinal)
                && (wal || seen != null && heldStamp[heldAs.Length..] != seen);
            // Refusals are tried in order: wrong exe, identity that differs from a rule's,
            // unaccepted other identity, then a failed stamp. A swap stamps later, inside
            // IntoStaged.
            if (refusal == null)
            {
                if (Text(t, "select count(*) from main.app_id where exe_path is not " + Quote(exe)) != "0")
                    refusal = "the game's db names another exe";
                else if (stamp != null && byRule && Text(t, "select count(*) from main.app_id where not (" + stamp.Is + ")") != "0")
                    refusal = "the game's db holds another identity than its rule's";
                else if (other && !heldBefore)
                    refusal = $"{FromBefore} (it holds {identities ?? "an unreadable identity"}, the registration {Shown(stamp!)})";
                else if (stamp != null && !byRule && !other && !swap && !Stamp(t, stamp))
                    refusal = "the game's db can't take its shader delivery identity";
            }
            if (refusal != null)
            {
                // A failed check or stamp voids the full-check record, so the next merge checks
                // everything. A merge stopped by request does not.
                if (!stopped && (refusal == "the game's db fails SQLite's check" || refusal == "the game's db can't take its shader delivery identity"))
                    FullAgain(checkedDbs, to);
                // The refused identities are stored in the finally block, together with the file
                // stamp read after closing.
                if (other && !heldBefore) held = heldAs;
                Rollback(t);
                return refusal;
            }

            var freshKeys = Fresh("s", "main");
            rows = 0;
            long last = 0, vals = 0;
            // Counts the keys the game lacks and their vals before inserting. This key count is
            // what added later receives.
            if (adds)
                Rows(t, "select count(*), coalesce(sum((select count(*) from s.vals v where v.keyid = k.keyid)), 0) from " + freshKeys, st =>
                {
                    rows = sqlite3_column_int64(st, 0);
                    vals = sqlite3_column_int64(st, 1);
                });
            long key = 0;
            var into = swap ? "s" : "main";
            // The highest vals rowid and key id before inserting let the read-back and the insert
            // of vals tell new rows from old ones.
            if (adds) Rows(t, "select coalesce(max(rowid), 0) from " + into + ".vals", st => last = sqlite3_column_int64(st, 0));
            if (adds) Rows(t, "select coalesce(max(keyid), 0) from " + into + ".keys", st => key = sqlite3_column_int64(st, 0));
            var inserts = Math.Max(1L, vals + (missing?.Vals ?? 0));
            // The plain merge inserts the missing keys, then the vals of the new keys (key ids
            // above key), then vals missing by type under existing keys. A read-back confirms each
            // step. A swap does the same in the opposite direction inside IntoStaged.
            var merged = !adds || (swap
                ? Measured(gameSize, () => IntoStaged(t, stamp != null && !byRule && !other ? stamp : null, key, last))
                : Measured(size, () =>
                      Exec(t, "insert into main.keys(key, last_accessed) select k.key, k.last_accessed from " + freshKeys)
                      && Exec(t, "insert into main.vals(keyid, type, value) select m.keyid, v.type, v.value from main.keys m join s.keys k on k.key = m.key " +
                                 $"join s.vals v on v.keyid = k.keyid where m.keyid > {key}")
                      && Exec(t, "insert into main.vals(keyid, type, value) select m.keyid, v.type, v.value from s.keys k join s.vals v on v.keyid = k.keyid " +
                                 $"join main.keys m on m.key = k.key where m.keyid <= {key} and not exists (select 1 from main.vals x where x.keyid = m.keyid and x.type = v.type)"),
                      _ => (double)Interlocked.Read(ref inserted) / inserts)
                  && Measured(size, () =>
                  {
                      var readBack = Text(t, string.Format(ReadBackSql, last, "s", "main"));
                      return readBack != null && readBack == Text(t, string.Format(StagedRowsSql, "s"));
                  }, read => read / (3.5 * size)));
            var stoppedNow = merged && (stop?.Invoke() ?? false);
            var walFile = new FileInfo((swap ? from : to) + "-wal");
            var frames = Math.Max(1L, walFile.Exists ? walFile.Length : 0);
            // Opens the game's volume so the commit can be measured by bytes written to the disk.
            // Elsewhere an invalid handle makes Written return 0.
            using var volume = OperatingSystem.IsWindows() && Volume(to) is { } root
                ? CreateFileW(@"\\.\" + root.TrimEnd('\\'), 0, 3, 0, 3, 0, 0)
                : new SafeFileHandle(0, false);
            var flushed = Written(volume);
            // Commit progress is the volume bytes written since the start, set against twice the
            // WAL size seen before the commit.
            if (merged && !stoppedNow && Measured(2 * (swap ? gameSize : size), () => Exec(t, "commit"), _ => (Written(volume) - flushed) / (2d * frames)))
            {
                if (swap && adds)
                {
                    // The handle is zeroed so that closing it again in finally does nothing. The
                    // swap needs the file closed.
                    sqlite3_close_v2(t);
                    t = 0;
                    var swapped = GameFiles.Identity(from)?.Item1;
                    var why = SwapIn(from, to, seen, stop);
                    if (why != null) return why;
                    // The staged file passed its full check inside Swappable and IntoStaged, so
                    // its identity is recorded as freshly checked.
                    if (checkedDbs != null && swapped != null)
                        checkedDbs[to + FullKey] = $"{Convert.ToHexString(swapped)}|{DateTime.UtcNow.Ticks}";
                    added?.Invoke(rows);
                    Report(work);
                    return null;
                }
                // Checkpointing first leaves no WAL, so CheckStamp returns a stamp that the next
                // merge can use as checkedBefore.
                if (checkedDbs != null && (adds || checkedBefore)
                    && Measured(0, () => Rows(t, "pragma main.wal_checkpoint(TRUNCATE)", _ => { }))
                    && CheckStamp(to) is { } checkedStamp)
                    checkedDbs[to] = checkedStamp;
                added?.Invoke(rows);
                Report(work);
                return null;
            }
            // Any failure after the transaction started rolls back, voids the full check, and runs
            // quick_check only to decide which reason to give.
            Rollback(t);
            if (!stoppedNow && !stopped) FullAgain(checkedDbs, to);
            if (stop?.Invoke() ?? false) return GameStarted;
            if (check != null) sqlite3_progress_handler(t, 10000, check, 0);
            var verdict = Measured(gameSize, () => QuickCheck(t, "main", to, halt));
            return stop?.Invoke() ?? false ? GameStarted : verdict != "ok" ? "the game's db fails SQLite's check" : "the rows couldn't be written";
        }
        finally
        {
            sqlite3_close_v2(t);
            GC.KeepAlive(check);
            GC.KeepAlive(update);
            if (held != null && checkedDbs != null)
            {
                var heldStamp = CheckStamp(to);
                if (heldStamp != null) checkedDbs[to + HeldKey] = held + heldStamp;
            }
        }

        // Reports only growth beyond the last reported total, so the progress callback sees
        // positive steps that never add past done. Exceptions from the callback are ignored.
        void Report(long done)
        {
            lock (gate)
            {
                if (done <= reported) return;
                var step = done - reported;
                reported = done;
                try
                {
                    progress?.Invoke(step);
                }
                catch (Exception)
                {
                }
            }
        }

        // Runs the step while a one-second timer reports its share of bytes, estimated from
        // process read bytes since the start or from share when given. past(true) fires once the
        // estimate reaches bytes, and past(false) fires when the step ends if it had. Afterwards
        // the whole byte count is reported.
        T Measured<T>(long bytes, Func<T> run, Func<long, double>? share = null)
        {
            var at = reported;
            var start = ReadBytes();
            var ended = false;
            var over = false;
            Interlocked.Exchange(ref inserted, 0);
            T result;
            using (progress == null ? null : new Timer(_ =>
                   {
                       lock (gate)
                       {
                           if (ended) return;
                           var read = ReadBytes() - start;
                           if (share != null) read = (long)(bytes * Math.Min(1d, share(read)));
                           Report(at + Math.Clamp(read, 0, bytes));
                           if (read >= bytes && !over)
                           {
                               try
                               {
                                   past?.Invoke(over = true);
                               }
                               catch (Exception)
                               {
                               }
                           }
                       }
                   }, null, 1000, 1000))
            {
                try
                {
                    result = run();
                }
                finally
                {
                    lock (gate)
                    {
                        ended = true;
                        if (over)
                        {
                            try
                            {
                                past?.Invoke(false);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            Report(at + bytes);
            return result;
        }
    }

    private static string? QuickCheck(nint db, string schema, string file, Func<bool>? stop)
    {
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
            var buffer = new byte[4 * 1024 * 1024];
            while (stop == null || !stop())
            {
                try
                {
                    if (stream.Read(buffer) == 0) break;
                }
                catch (IOException)
                {
                    stream.Position += buffer.Length;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return stop == null || !stop() ? Text(db, "pragma " + schema + ".quick_check") : null;
    }

    /// <summary>
    /// Returns -1 when the page count can't be read. Any nonzero value forces a full check.
    /// </summary>
    private static long FreePages(nint t) => long.TryParse(Text(t, "pragma main.freelist_count"), out var pages) ? pages : -1;

    /// <summary>
    /// False only when the FullKey entry is "id|ticks", the id matches the file's current identity,
    /// and the ticks lie within the last seven days and not in the future. For example, a check
    /// three days ago on the same file gives false, and one eight days ago gives true.
    /// </summary>
    private static bool FullDue(IEnumerable<KeyValuePair<string, string>>? checkedDbs, string db)
    {
        var now = DateTime.UtcNow;
        var parts = checkedDbs?.FirstOrDefault(e => e.Key.Equals(db + FullKey, StringComparison.OrdinalIgnoreCase)).Value?.Split('|');
        return parts is not [var id, var ticks]
            || FullStamp(db, now)?.Split('|')[0] != id
            || !long.TryParse(ticks, out var at)
            || at > now.Ticks
            || at <= (now - FullEvery).Ticks;
    }

    private static void FullAgain(IDictionary<string, string>? checkedDbs, string db)
    {
        if (checkedDbs != null) checkedDbs[db + FullKey] = Again + Guid.NewGuid().ToString("N");
    }

    internal static string? FullStamp(string db, DateTime at) =>
        GameFiles.Identity(db)?.Item1 is { } id ? $"{Convert.ToHexString(id)}|{at.Ticks}" : null;

    /// <summary>
    /// For example, a 2 GiB compile swaps with a game database of up to about 205 MiB (one tenth of
    /// it), and only on the same volume.
    /// </summary>
    private static bool Swaps(long size, long game, bool sameVolume) => sameVolume && size >= SwapFrom && game <= size / 10;

    /// <summary>
    /// Also refuses when a swap marker is left over or the game has a non-empty WAL. It then
    /// attaches both files immutably and checks Swappable.
    /// </summary>
    private static bool SwapPlanned(string from, string to, long size, long game)
    {
        if (!Swaps(size, game, SameVolume(from, to)) || File.Exists(to + SwapMarker) || File.Exists(to + "-wal") && new FileInfo(to + "-wal").Length > 0)
            return false;
        var rc = sqlite3_open_v2(Immutable(from), out var db, 65, 0);
        try
        {
            return rc == 0 && Exec(db, "attach database " + Quote(Immutable(to)) + " as g") && Swappable(db, "main", "g");
        }
        finally
        {
            sqlite3_close_v2(db);
        }
    }

    private static void TestSwap(string point)
    {
    }

    private static bool Swappable(nint db, string s, string g)
    {
        var schema = Text(db, string.Format(SchemaSql, g));
        return schema != null && schema == Text(db, string.Format(SchemaSql, s))
            && Text(db, "select count(*) from " + g + ".sqlite_master where type = 'table' and name not in ('keys', 'vals', 'groupkeys', 'groups', 'app_id', 'compiler_id')") == "0"
            && new[] { "user_version", "application_id", "page_size", "auto_vacuum" }.All(p => Text(db, "pragma " + g + "." + p) is { } value && value == Text(db, "pragma " + s + "." + p))
            && (!schema.Contains("groupkeys:") || new[] { s, g }.All(d => Text(db, $"select (select count(*) from {d}.groupkeys) + (select count(*) from {d}.groups)") == "0"))
            && Text(db, $"select (select count(*) from {g}.keys where key is null) + (select count(*) from {g}.vals v where not exists (select 1 from {g}.keys k where k.keyid = v.keyid))") == "0";
    }

    /// <summary>
    /// Copies the game's missing keys and vals into the compile database, replaces its app_id with
    /// the game's, and optionally stamps it. It then reads every row back. The app_id counts must
    /// match and be non-zero, and the contents must match exactly, apart from stamped columns,
    /// which must match the stamp.
    /// </summary>
    private static bool IntoStaged(nint t, AppIdentity? stamp, long key, long last)
    {
        if (!Exec(t, "insert into s.keys(key, last_accessed) select k.key, k.last_accessed from " + Fresh("main", "s"))
            || !Exec(t, "insert into s.vals(keyid, type, value) select m.keyid, v.type, v.value from s.keys m join main.keys k on k.key = m.key " +
                        $"join main.vals v on v.keyid = k.keyid where m.keyid > {key}")
            || !Exec(t, "insert into s.vals(keyid, type, value) select m.keyid, v.type, v.value from main.keys k join main.vals v on v.keyid = k.keyid " +
                        $"join s.keys m on m.key = k.key where m.keyid <= {key} and not exists (select 1 from s.vals x where x.keyid = m.keyid and x.type = v.type)")
            || !Exec(t, "delete from s.app_id")
            || !Exec(t, "insert into s.app_id select * from main.app_id")
            || stamp != null && !Exec(t, "update s.app_id set " + stamp.Set))
            return false;
        var readBack = Text(t, string.Format(ReadBackSql, last, "main", "s"));
        if (readBack == null || readBack != Text(t, string.Format(StagedRowsSql, "main"))) return false;
        var ids = Text(t, "select count(*) from main.app_id");
        if (ids == null || ids == "0" || ids != Text(t, "select count(*) from s.app_id")) return false;
        return Text(t, stamp == null
            ? "select count(*) from (select * from main.app_id except select * from s.app_id)"
            : "select (select count(*) from (select id, exe_path from main.app_id except select id, exe_path from s.app_id)) + (select count(*) from s.app_id where not (" + stamp.Is + "))") == "0";
    }

    /// <summary>
    /// Replaces the game file with the staged compile file. The game file is held open so that no
    /// one else can write to it, and its stamp must be unchanged. Both identities are written to a
    /// write-through marker, the game file is renamed to .belrarex-old, and the staged file is
    /// moved into place. RecoverSwap then either deletes the old file or moves it back, and success
    /// requires the staged identity at to.
    /// </summary>
    private static string? SwapIn(string from, string to, string? seen, Func<bool>? stop)
    {
        TestSwap("closed");
        byte[]? staged = null;
        FileStream? marker = null;
        try
        {
            FileStream game;
            try
            {
                // Sharing only read and delete keeps writers out while still letting this code
                // rename the file.
                game = new FileStream(to, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            }
            catch (IOException)
            {
                return InUse;
            }
            using (game)
            {
                if (CheckStamp(to) != seen) return "the game's db changed during the merge";
                if (new[] { to + "-wal", from + "-wal" }.Any(f => File.Exists(f) && new FileInfo(f).Length > 0)) return "a WAL is left beside a db";
                // Only empty WAL and shm files remain at this point, and they are deleted so they
                // cannot attach to the wrong file after the rename.
                foreach (var f in new[] { to + "-wal", to + "-shm", from + "-wal", from + "-shm" })
                    File.Delete(f);
                var old = GameFiles.Identity(to)?.Item1;
                staged = GameFiles.Identity(from)?.Item1;
                if (old == null || staged == null) return "the game's db can't be read";
                marker = new FileStream(to + SwapMarker, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough);
                marker.Write(Encoding.ASCII.GetBytes(Convert.ToHexString(old) + "\n" + Convert.ToHexString(staged) + "\n"));
                marker.Flush(true);
                TestSwap("marker");
                if (stop != null && stop()) return GameStarted;
                // Renaming fails when another process holds the game file without delete sharing,
                // which is reported as in use.
                if (!MoveFileExW(to, to + SwapOld, 0)) return InUse;
            }
            TestSwap("moved");
            // The result is not checked here. The identity test on the final line decides the
            // outcome.
            MoveFileExW(from, to, 0);
            TestSwap("swapped");
        }
        finally
        {
            marker?.Dispose();
            RecoverSwap(to);
        }
        return staged != null && GameFiles.Identity(to)?.Item1 is { } now && now.AsSpan().SequenceEqual(staged) ? null : InUse;
    }

    /// <summary>
    /// Runs RecoverSwap for every marker in dir. IO and access errors are ignored.
    /// </summary>
    public static void RecoverSwaps(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (var marker in Directory.GetFiles(dir, "*.belrarex-swap"))
                RecoverSwap(marker[..^SwapMarker.Length]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reads the marker's first line, the original game identity, and requires exactly two lines.
    /// If the game file is missing and the .belrarex-old file has that identity, the old file is
    /// moved back. If the game file exists, the old file is deleted. The marker is removed only
    /// once no old file remains.
    /// </summary>
    private static void RecoverSwap(string db)
    {
        var marker = db + SwapMarker;
        var old = db + SwapOld;
        try
        {
            if (!File.Exists(marker)) return;
            using var stream = new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.Delete);
            var lines = new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var was = lines is [var first, _] ? first : null;
            bool Old() => File.Exists(old) && GameFiles.Identity(old)?.Item1 is { } id && Convert.ToHexString(id) == was;
            if (was != null && !File.Exists(db) && !File.Exists(db + "-wal") && Old())
                MoveFileExW(old, db, 0);
            if (was != null && File.Exists(db) && Old())
            {
                File.Delete(old);
                TestSwap("cleaned");
            }
            if (!File.Exists(old)) File.Delete(marker);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Deletes temp files for db that match the exact 32-hex name pattern and were last written
    /// more than ten minutes ago, so a copy still in progress is left alone.
    /// </summary>
    private static void DropTmp(string db)
    {
        var dir = Path.GetDirectoryName(db);
        if (dir == null || !Directory.Exists(dir)) return;
        var tmp = new Regex("^" + Regex.Escape(Path.GetFileName(db)) + @"\.[0-9a-f]{32}\.belrarex-tmp(-wal|-shm)?$", RegexOptions.IgnoreCase);
        foreach (var file in Directory.EnumerateFiles(dir, Path.GetFileName(db) + ".*.belrarex-tmp*"))
        {
            if (!tmp.IsMatch(Path.GetFileName(file)) || File.GetLastWriteTimeUtc(file) >= DateTime.UtcNow.AddMinutes(-10)) continue;
            try
            {
                File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// A lighter check than a full quick_check. The file length must be a multiple of the page size
    /// and equal page_count × page_size, or merely not exceed it when a WAL holds pages. The keys
    /// table must also pass quick_check. For example, 4096-byte pages and 1000 pages need exactly
    /// 4,096,000 bytes.
    /// </summary>
    private static bool Sane(nint t, string to, bool wal)
    {
        if (!long.TryParse(Text(t, "pragma main.page_size"), out var pageSize) || !long.TryParse(Text(t, "pragma main.page_count"), out var pages) || pageSize <= 0)
            return false;
        var length = new FileInfo(to).Length;
        return length % pageSize == 0
            && (wal ? length <= pages * pageSize : length == pages * pageSize)
            && Text(t, "pragma main.quick_check(keys)") == "ok";
    }

    /// <summary>
    /// Formats an identity the way IdentitiesSql quotes rows, so a refusal's text and its held
    /// entry compare as plain strings.
    /// </summary>
    private static string Shown(AppIdentity a) => $"{Quoted(a.Name)},{Quoted(a.Engine)},{a.Version},{a.EngineVersion}";

    private static string Quoted(string? s) => s != null ? "'" + s.Replace("'", "''") + "'" : "NULL";

    /// <summary>
    /// Estimated bytes of work. A new database costs size to move or 2·size to copy. A swap costs
    /// size + 4·game. A merge costs 5·size, plus the game's size when a full check is due. For
    /// example, 1 GiB merged into a 3 GiB game with a full check due gives 8 GiB.
    /// </summary>
    private static long Work(long size, long? game, bool sameVolume, bool full, bool swap)
    {
        if (game is not { } gameSize) return sameVolume ? size : 2 * size;
        return swap ? size + 4 * gameSize : 5 * size + (full ? gameSize : 0);
    }

    /// <summary>
    /// Both the resolved volumes and the literal path roots must agree. A path with no volume is
    /// never the same volume.
    /// </summary>
    internal static bool SameVolume(string first, string second) =>
        Volume(first) is { } volume
        && string.Equals(volume, Volume(second), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
        && string.Equals(Path.GetPathRoot(Path.GetFullPath(first)), Path.GetPathRoot(Path.GetFullPath(second)), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sums Work for every compile database against the game folder, following a linked game folder
    /// first. With no game folder, a same-volume move of each file is assumed. Errors give 0.
    /// </summary>
    public static long MergeWork(string from, string? to, IEnumerable<KeyValuePair<string, string>>? checkedDbs = null)
    {
        try
        {
            return new DirectoryInfo(from).EnumerateFiles("*.dxcache").Sum(f =>
            {
                var game = to == null ? null : new FileInfo(Path.Combine(to, f.Name));
                var followed = to == null ? null : Followed(to, out _) ?? to;
                var dest = followed == null ? null : Path.Combine(followed, f.Name);
                return Work(f.Length,
                    game is { Exists: true } ? game.Length : (long?)null,
                    followed == null || SameVolume(from, followed),
                    dest != null && FullDue(checkedDbs, dest),
                    dest != null && File.Exists(dest) && SwapPlanned(f.FullName, dest, f.Length, new FileInfo(dest).Length));
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static long ReadBytes() =>
        OperatingSystem.IsWindows() && GetProcessIoCounters(GetCurrentProcess(), out var counters) ? (long)counters.ReadTransferCount : 0;

    /// <summary>
    /// Returns 0 for an invalid handle or a failed call. Otherwise it returns the 64-bit counter at
    /// byte 8 of the 88-byte reply, which Measured uses only as a difference.
    /// </summary>
    private static long Written(SafeFileHandle volume)
    {
        var performance = new byte[88];
        if (volume.IsInvalid || !DeviceIoControl(volume, 0x70020, 0, 0, performance, performance.Length, out _, 0)) return 0;
        return BitConverter.ToInt64(performance, 8);
    }

    /// <summary>
    /// Counts the keys missing from into, and the vals missing by type under keys into already has.
    /// It returns null if either count fails.
    /// </summary>
    private static (long Keys, long Vals)? Lacking(nint db, string from, string into)
    {
        long keys = -1, vals = -1;
        if (!Rows(db, "select count(*) from " + Fresh(from, into), st => keys = sqlite3_column_int64(st, 0))
            || !Rows(db, $"select count(*) from {from}.keys k join {from}.vals v on v.keyid = k.keyid join {into}.keys m on m.key = k.key " +
                         $"where not exists (select 1 from {into}.vals x where x.keyid = m.keyid and x.type = v.type)", st => vals = sqlite3_column_int64(st, 0))
            || keys < 0 || vals < 0)
            return null;
        return (keys, vals);
    }

    private static string Fresh(string from, string into) =>
        from + ".keys k where k.key is not null and not exists (select 1 from " + into + ".keys x where x.key = k.key)";

    /// <summary>
    /// The progress handler is removed first, so a stop request cannot interrupt the rollback.
    /// </summary>
    private static void Rollback(nint db)
    {
        sqlite3_progress_handler(db, 0, null, 0);
        Exec(db, "rollback");
    }

    /// <summary>
    /// Writes exe into every app_id row and checks that every row took it. A table with no rows
    /// fails.
    /// </summary>
    private static bool NameFor(nint db, string exe)
    {
        if (!Exec(db, "update app_id set exe_path = " + Quote(exe)) || Text(db, "select count(*) from app_id where exe_path is not " + Quote(exe)) != "0")
            return false;
        var ids = Text(db, "select count(*) from app_id");
        return ids != null && ids != "0";
    }

    /// <summary>
    /// Deletes each warm registration under the user's ShaderCache key whose name ends in a process
    /// id that WarmAlive rejects. Errors are passed to Warn.
    /// </summary>
    public static void SweepWarmRegistrations()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\ShaderCache", true);
            foreach (var name in root?.GetSubKeyNames() ?? [])
            {
                if (name.StartsWith(WarmInstaller, StringComparison.Ordinal)
                    && int.TryParse(name.AsSpan(WarmInstaller.Length), System.Globalization.NumberStyles.None, null, out var pid)
                    && !WarmAlive(pid, root!, name))
                    root!.DeleteSubKeyTree(name, false);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Warn?.Invoke("a compile's shader delivery registration can't be removed: " + e.Message);
        }
    }

    /// <summary>
    /// Alive means the process exists, its name starts with belrarex_warm, and, if an owner value
    /// is recorded, its start time matches that value. A reused process id then doesn't count as
    /// alive.
    /// </summary>
    private static bool WarmAlive(int pid, RegistryKey root, string name)
    {
        try
        {
            using var key = root.OpenSubKey(name);
            using var process = Process.GetProcessById(pid);
            return process.ProcessName.StartsWith("belrarex_warm", StringComparison.OrdinalIgnoreCase)
                && (key?.GetValue(WarmOwner) is not long owner || process.StartTime.ToFileTimeUtc() == owner);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the cleanup handler's Autorun is 1 and Storage Sense is enabled. The machine
    /// policy takes precedence, and the user setting is used only when the policy is absent.
    /// BELRAREX_TEST_D3DSCACHE_CLEANUP overrides the answer.
    /// </summary>
    public static bool CleanedAutomatically()
    {
        var test = Environment.GetEnvironmentVariable("BELRAREX_TEST_D3DSCACHE_CLEANUP");
        if (!string.IsNullOrEmpty(test)) return test == "1";
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var handler = Registry.LocalMachine.OpenSubKey(CleanupHandler);
            using var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\StorageSense");
            using var user = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy");
            return handler?.GetValue("Autorun") is 1 && (policy?.GetValue("AllowStorageSenseGlobal") ?? user?.GetValue("01")) is 1;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the shader cache handler's Autorun is 0, false for any other value, and null when
    /// the handler or Windows is absent.
    /// </summary>
    public static bool? CleanupKept()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var handler = Registry.LocalMachine.OpenSubKey(CleanupHandler);
            return handler == null ? null : handler.GetValue("Autorun") is 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// keep saves the current Autorun into KeptAutorun once (-1 when it was absent) and sets
    /// Autorun to 0. Undoing restores the saved value, or 1 if nothing was saved, and deletes
    /// Autorun when the saved value is -1. The value is read back and must match, otherwise an
    /// exception is thrown, and the saved copy is dropped only after a successful undo.
    /// </summary>
    public static string KeepFromCleanup(bool keep)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows' disk cleanup is Windows only");
        using var handler = Registry.LocalMachine.OpenSubKey(CleanupHandler, true)
            ?? throw new InvalidOperationException("Windows' disk cleanup has no shader cache entry on this PC");
        var autorun = handler.GetValue("Autorun");
        int? expected = 0;
        if (keep)
        {
            if (autorun is not 0)
            {
                // A non-integer value, or an existing -1, would be confused with the "absent"
                // marker, so it is refused without any change.
                if (autorun != null && autorun is not int || Equals(autorun, -1))
                    throw new InvalidOperationException($"Windows' disk cleanup setting holds an unexpected value ({autorun}), left as it is");
                if (handler.GetValue(KeptAutorun) is not int)
                    handler.SetValue(KeptAutorun, autorun is int before ? before : -1, RegistryValueKind.DWord);
                handler.SetValue("Autorun", 0, RegistryValueKind.DWord);
            }
        }
        else
        {
            expected = handler.GetValue(KeptAutorun) is int kept ? kept == -1 ? null : kept : 1;
            if (expected is { } restore)
                handler.SetValue("Autorun", restore, RegistryValueKind.DWord);
            else
                handler.DeleteValue("Autorun", false);
        }
        var now = handler.GetValue("Autorun");
        if ((now as int?) != expected)
            throw new InvalidOperationException($"Windows' disk cleanup setting reads {now ?? "nothing"} after the change, not {expected?.ToString() ?? "nothing"}");
        if (!keep) handler.DeleteValue(KeptAutorun, false);
        return keep
            ? "Windows' automatic disk cleanup no longer clears compiled shaders."
            : "Windows' automatic disk cleanup can clear compiled shaders again.";
    }

    public static Delivery? Delivered(string exe) => Lookup(exe, out _);

    /// <summary>
    /// Searches both hives for ShaderCache\installer\app keys whose ExePath resolves to the same
    /// path as exe, skipping warm registrations. It gathers each family's PSDBPath. read reports
    /// unreadable, differ, registered or none, with the distinct identities. A match is returned
    /// only when the keys were readable and all matches agree. It combines the first match with
    /// every match's PSDBs, deduplicated by path.
    /// </summary>
    private static Delivery? Lookup(string exe, out RegistryRead read)
    {
        read = new RegistryRead("none", []);
        if (!OperatingSystem.IsWindows()) return null;
        var matches = new List<Delivery>();
        var unread = false;
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            var rootName = hive.Name + @"\Software\Microsoft\DirectX\ShaderCache";
            using var root = Read(rootName, () => hive.OpenSubKey(@"Software\Microsoft\DirectX\ShaderCache"));
            foreach (var installer in Read(rootName, () => root?.GetSubKeyNames()) ?? [])
            {
                if (installer.StartsWith(WarmInstaller, StringComparison.Ordinal)) continue;
                var installerName = rootName + "\\" + installer;
                using var ik = Read(installerName, () => root!.OpenSubKey(installer));
                foreach (var app in Read(installerName, () => ik?.GetSubKeyNames()) ?? [])
                {
                    var appName = installerName + "\\" + app;
                    using var ak = Read(appName, () => ik!.OpenSubKey(app));
                    if (ak == null || Read(appName, () => ak.GetValue("ExePath")) is not string registered || !SameExe(registered, exe)) continue;
                    var psdbs = new List<string>();
                    var families = new List<string>();
                    using var comps = Read(appName, () => ak.OpenSubKey("Components"));
                    foreach (var component in Read(appName, () => comps?.GetSubKeyNames()) ?? [])
                    {
                        using var fams = Read(appName, () => comps!.OpenSubKey(component + "\\AdapterFamilies"));
                        foreach (var family in Read(appName, () => fams?.GetSubKeyNames()) ?? [])
                        {
                            using var fk = Read(appName, () => fams!.OpenSubKey(family));
                            if (Read(appName, () => fk?.GetValue("PSDBPath")) is string { Length: > 0 } psdb)
                            {
                                psdbs.Add(psdb);
                                families.Add(family);
                            }
                        }
                    }
                    if (Read(appName, () => new Delivery(
                            ak.GetValue("Name") as string ?? "",
                            ak.GetValue("EngineName") as string ?? "",
                            Num(ak.GetValue("Version")),
                            Num(ak.GetValue("EngineVersion")),
                            psdbs,
                            families)) is { } delivery)
                        matches.Add(delivery);
                }
            }
        }
        var identities = matches.Select(m => m.Identity).Distinct().ToArray();
        var differ = identities.Length > 1;
        read = new RegistryRead(unread ? "unreadable" : differ ? "differ" : identities.Length == 1 ? "registered" : "none", identities);
        if (differ || unread || matches.Count == 0) return null;
        return matches[0] with
        {
            Psdbs = [.. PsdbsOf(matches).Select(p => p.Path)],
            Families = [.. PsdbsOf(matches).Select(p => p.Family)],
        };

        // Runs one registry access. On error it marks the whole read as unreadable, warns once per
        // key name, and returns null so the search goes on.
        T? Read<T>(string key, Func<T?> open) where T : class
        {
            try
            {
                return open();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                unread = true;
                if (Unreadable.TryAdd(key, 0))
                    Warn?.Invoke("the shader delivery registration " + key + " can't be read: " + e.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Pairs each PSDB with its family by position, so a path without a family is dropped. The
    /// first occurrence of a path wins, ignoring case.
    /// </summary>
    private static IEnumerable<(string Path, string Family)> PsdbsOf(List<Delivery> matches) =>
        matches.SelectMany(m => m.Psdbs.Zip(m.Families ?? Array.Empty<string>()))
            .Select(p => (Path: p.First, Family: p.Second))
            .DistinctBy(p => p.Path, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A registry DWORD arrives as an int and is widened as unsigned, so -1 becomes 4294967295.
    /// Other types give 0.
    /// </summary>
    private static long Num(object? o) => o switch
    {
        long l => l,
        int i => (uint)i,
        _ => 0,
    };

    private static bool SameExe(string registered, string exe) =>
        GameFiles.Identity(exe)?.Item2 is { } path && path.Equals(registered, StringComparison.OrdinalIgnoreCase);

    private static bool Stamp(nint db, AppIdentity a) => Exec(db, "update app_id set " + a.Set);

    /// <summary>
    /// True when the database, its WAL or its shm file is a reparse point.
    /// </summary>
    private static bool LinkedDb(string file) =>
        new[] { file, file + "-wal", file + "-shm" }.Any(f => File.Exists(f) && new FileInfo(f).Attributes.HasFlag(FileAttributes.ReparsePoint));

    /// <summary>
    /// The pause is capped at five seconds.
    /// </summary>
    private static void TestPause()
    {
        if (int.TryParse(Environment.GetEnvironmentVariable("BELRAREX_TEST_FOLD_PAUSE_MS"), out var ms) && ms > 0)
            Thread.Sleep(Math.Min(ms, 5000));
    }

    /// <summary>
    /// Tries an exclusive read-write open. An IO error means another handle is open. A missing file
    /// is not held, and an access error propagates to the caller.
    /// </summary>
    private static bool Held(string file)
    {
        if (!File.Exists(file)) return false;
        try
        {
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Opens read-write, adding the URI flag when uri is true. The handle is closed on failure,
    /// since SQLite can return one even when the open fails.
    /// </summary>
    private static bool Open(string file, out nint db, bool uri = false)
    {
        if (sqlite3_open_v2(file, out db, 2 | (uri ? 64 : 0), 0) == 0) return true;
        sqlite3_close_v2(db);
        return false;
    }

    /// <summary>
    /// Null when the database has a non-empty WAL, because the file alone doesn't show its content,
    /// or when the stamp can't be read.
    /// </summary>
    internal static string? CheckStamp(string db)
    {
        try
        {
            return File.Exists(db + "-wal") && new FileInfo(db + "-wal").Length > 0 ? null : KeyFiles.Stamp(db, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a SQLite file URI with slashes and percent-escapes %, # and ?. For example,
    /// C:\a#b.dxcache becomes file:C:/a%23b.dxcache?immutable=1.
    /// </summary>
    private static string Immutable(string file) =>
        "file:" + file.Replace('\\', '/').Replace("%", "%25").Replace("#", "%23").Replace("?", "%3f") + "?immutable=1";

    private static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    private static bool Exec(nint db, string sql) => Rows(db, sql, _ => { });

    /// <summary>
    /// Returns the first column of the last row, with a NULL column read as "". It returns null
    /// both when the statement fails and when it returns no rows.
    /// </summary>
    private static string? Text(nint db, string sql)
    {
        string? text = null;
        if (!Rows(db, sql, st => text = Marshal.PtrToStringUTF8(sqlite3_column_text(st, 0)) ?? "")) return null;
        return text;
    }

    /// <summary>
    /// Opens the file immutably for one statement and closes it again, even when the open failed.
    /// </summary>
    internal static bool Query(string file, string sql, Action<nint> row)
    {
        var rc = sqlite3_open_v2(Immutable(file), out var db, 65, 0);
        try
        {
            return rc == 0 && Rows(db, sql, row);
        }
        finally
        {
            sqlite3_close_v2(db);
        }
    }

    private static bool Rows(nint db, string sql, Action<nint> row) => Step(db, sql, row) == Done;

    /// <summary>
    /// Returns the prepare error code as it is, or the code that ended stepping. Every row code
    /// (100) is passed to row first.
    /// </summary>
    private static int Step(nint db, string sql, Action<nint> row)
    {
        var rc = sqlite3_prepare_v2(db, sql, -1, out var stmt, 0);
        if (rc != 0) return rc;
        try
        {
            while ((rc = sqlite3_step(stmt)) == 100)
                row(stmt);
            return rc;
        }
        finally
        {
            sqlite3_finalize(stmt);
        }
    }

    /// <summary>
    /// Checks a FoldKeys snapshot against the database after a play session. One query counts the
    /// keys added above the old maximum id, the other counts how many sampled keys are still
    /// present under old ids. Of returns a HitCheck only after both queries ran.
    /// </summary>
    public sealed class HitCheckRead
    {
        private readonly FoldKeys k;
        private long added = -1;
        private long kept = -1;

        public HitCheckRead(FoldKeys k)
        {
            this.k = k;
            // With no samples, or any sample that isn't even-length hex, no queries are built,
            // since each sample is inlined as an x'…' literal.
            Queries = k.Sample.Length != 0 && !k.Sample.Any(s => s.Length == 0 || s.Length % 2 != 0 || !s.All(char.IsAsciiHexDigit))
                ? new[]
                {
                    new DbQuery($"select count(*) from keys where keyid > {k.MaxKeyId}", r => added = r.Long(0)),
                    new DbQuery($"select count(*) from keys where keyid <= {k.MaxKeyId} and key in ({string.Join(", ", k.Sample.Select(s => "x'" + s + "'"))})", r => kept = r.Long(0)),
                }
                : [];
        }

        public DbQuery[] Queries { get; }

        public HitCheck? Of(PlayWindow run, PlanStats stats) =>
            added >= 0 && kept >= 0
                ? new HitCheck(k.Count, added, (int)kept, k.Sample.Length, (long)(run.To - run.From).TotalSeconds, stats.Recorded, stats.BuiltOk, stats.BuiltN)
                : null;
    }

    public readonly record struct DbQuery(string Sql, Action<DbRow> Row);

    public readonly struct DbRow
    {
        private readonly nint st;

        internal DbRow(nint st) => this.st = st;

        public string? Text(int column) => Marshal.PtrToStringUTF8(sqlite3_column_text(st, column));

        public long Long(int column) => sqlite3_column_int64(st, column);

        /// <summary>
        /// Copies the blob out, because SQLite's pointer stays valid only until the statement steps
        /// again. A zero or negative length gives an empty array.
        /// </summary>
        public unsafe byte[] Blob(int column)
        {
            var length = sqlite3_column_bytes(st, column);
            if (length <= 0) return [];
            return new ReadOnlySpan<byte>((void*)sqlite3_column_blob(st, column), length).ToArray();
        }
    }

    /// <summary>
    /// One shader delivery registration, holding its identity and its PSDB files paired with their
    /// adapter families.
    /// </summary>
    public sealed record Delivery(string Name, string Engine, long Version, long EngineVersion, IReadOnlyList<string> Psdbs, IReadOnlyList<string>? Families = null)
    {
        /// <summary>
        /// An empty engine name is stored as null in the identity.
        /// </summary>
        public AppIdentity Identity => new(Name, Engine == "" ? null : Engine, Version, EngineVersion);

        /// <summary>
        /// Changes whenever the identity or any PSDB's size or write time changes. For example,
        /// "Game:Eng:1:2|fam=C:\x.psdb:1024:6380…". A missing file ends in ":-" and an unreadable
        /// one in ":?".
        /// </summary>
        public string Stamp => string.Join('|', new[] { $"{Name}:{Engine}:{Version}:{EngineVersion}" }.Concat(Psdbs.Select((p, i) =>
        {
            var family = Families?.ElementAtOrDefault(i);
            try
            {
                var info = new FileInfo(p);
                return !info.Exists ? family + "=" + p + ":-" : $"{family}={p}:{info.Length}:{info.LastWriteTimeUtc.Ticks}";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return family + "=" + p + ":?";
            }
        })));

        /// <summary>
        /// Total size of the PSDB files. A file that can't be read counts as 0.
        /// </summary>
        public long Bytes => Psdbs.Sum(p =>
        {
            try
            {
                return new FileInfo(p).Length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return 0L;
            }
        });
    }
}
