/*
 * Reads Swarm .sdc shader caches out of the default.pak zip. Find locates the pak, Open opens it
 * within an entry-count bound, Sdcs picks the cache files, and Each walks one cache's blocks and
 * hands every inflated entry to a callback. Detect stops at the first cache that holds a DXBC
 * container of a known kind. Index hashes every container, parses first sightings, groups each
 * cache's parsed shaders into a pool and records where each container sits. ReadShaders uses those
 * places, kept per game in located, to inflate only the blocks it needs, and runs Index itself
 * when no places are stored yet.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BelraRex.Core;
using BelraRex.Core.Carved;
using BelraRex.Core.ForzaTech;
using BelraRex.Core.Games;
using BelraRex.Core.Unreal;

namespace BelraRex.Core.Swarm;

/// <summary>
/// Swarm's .sdc shader caches, read from the shader_cache/prebuild/pc/ folder of the
/// default.pak zip. An .sdc starts with a 16-byte header whose first three uint32s are
/// the block count, the entry count and the payload bytes; then, per block, its
/// compressed size and entry count followed by 12-byte entries (uncompressed size at
/// 4, key length at 8), each with its key bytes; then the zlib blocks. An inflated
/// block holds its entries' bytes back to back, and those that are DXBC containers
/// are the D3D12 shaders.
/// </summary>
public sealed class SwarmReader : IEngineReader
{
    public const string Family = "Swarm";
    public const string Version = "SDC";
    const string Pak = @"client_pc\root\paks\client\default\default.pak";
    /// <summary>
    /// Only entries directly inside this folder count: Sdcs rejects any name with another slash
    /// after it.
    /// </summary>
    const string Folder = "shader_cache/prebuild/pc/";
    // Bounds on the pak's entries, an .sdc's entries, a block's inflated size and an entry's key.
    const int MaxPakEntries = 1 << 20, MaxEntries = 1 << 22, MaxBlock = 64 << 20, MaxExtra = 1024;
    // Where each kept container sits, per game, so ReadShaders can copy it out
    // without scanning the entries again.
    readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, Loc>> located = new();

    /// <summary>
    /// Tries the install folder, then the folder four levels above the exe's folder. It returns the
    /// first candidate whose pak exists, or null if there is none.
    /// </summary>
    public static string? Find(Game game)
    {
        // GetDirectoryName gives null or an empty string for a bare file name; either leaves
        // parent null, so only InstallDir is tried.
        var parent = Path.GetDirectoryName(game.ExePath) is { Length: > 0 } dir
            ? Path.GetFullPath(Path.Combine(dir, "..", "..", "..", "..")) : null;
        return new[] { game.InstallDir, parent }.OfType<string>().Where(Directory.Exists)
            .Select(r => GameFiles.Find(r, Pak)).FirstOrDefault(File.Exists);
    }

    public EngineInfo? Detect(Game game)
    {
        // This is the same record as the success result below but with the reason filled in, so a
        // pak that is present but unusable is reported instead of yielding null.
        static EngineInfo Unsupported(string why) =>
            new(Family, Version, null, "D3D12", false, why, false, false, false, false, false, null);
        if (Find(game) is not string pak) return null;
        using var zip = Open(pak, out var error);
        if (zip is null) return Unsupported(Path.GetFileName(pak) + " doesn't open: " + error);
        string? fault = null;
        // The smallest caches are tried first, so detection ends after the least inflating when an
        // early one holds a shader.
        foreach (var entry in Sdcs(zip).OrderBy(e => e.Length))
        {
            bool found = false;
            // With no block filter every block is inflated. found is only ever set, never cleared,
            // so a cache that fails after a shader was seen still counts.
            try { Each(entry, null, (_, v) => found |= Dxbc.Valid(v) && Dxbc.Kind(v) >= 0, CancellationToken.None); }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            { fault ??= entry.Name + " doesn't read: " + ex.Message; }
            if (found) return new EngineInfo(Family, Version, null, "D3D12", false, null, false, false, false, false, false, null);
        }
        // The first read failure, if there was one, is given in place of the generic reason.
        return Unsupported(fault ?? "no shader in " + Path.GetFileName(pak) + "'s " + Folder);
    }

    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string>? log, CancellationToken ct)
    {
        var t = Stopwatch.StartNew();
        // Unlike in Detect, a missing or unopenable pak throws here.
        var pak = Find(game) ?? throw new FileNotFoundException(game.InstallDir + ": no " + Pak);
        using var zip = Open(pak, out var openError) ??
            throw new InvalidDataException(Path.GetFileName(pak) + " doesn't open: " + openError);
        var locs = new Dictionary<string, Loc>();
        var allShaders = new Dictionary<string, ShaderInfo>();
        var built = new List<ShaderMap>();
        var key = new StringBuilder();
        // containers counts every valid DXBC container, repeats included; bad counts parse
        // exceptions; skipped counts caches that failed partway.
        int files = 0, containers = 0, bad = 0, skipped = 0;
        string? skipError = null;
        foreach (var entry in Sdcs(zip))
        {
            ct.ThrowIfCancellationRequested();
            files++;
            // The content hash covers each cache's name, size and CRC-32 in name order, so it
            // changes with any cache file without its bytes being read.
            key.Append($"{entry.FullName}|{entry.Length}|{entry.Crc32:x8}\n");
            // Every container in the entry, in the stream's order; those that parsed
            // make up the entry's pool.
            var pool = new List<string>();
            try
            {
                Each(entry, null, (at, v) =>
                {
                    if (!Dxbc.Valid(v)) return;
                    containers++;
                    var sha = Convert.ToHexStringLower(SHA1.HashData(v));
                    // Every valid container goes into the pool, including repeats and hashes first
                    // located in an earlier cache.
                    pool.Add(sha);
                    // Only a hash's first place is kept, and only that sighting is parsed.
                    // Containers of negative Kind stay in locs but never become shaders.
                    if (!locs.TryAdd(sha, at) || Dxbc.Kind(v) < 0) return;
                    try
                    {
                        // Parsing starts with zero counts, which are then recomputed from the
                        // bindings found. A null result is dropped without counting as bad.
                        if (ShaderContainer.Parse(v, sha, new ResourceCounts(0, 0, 0, 0, 0)) is { } hit)
                            allShaders[sha] = hit with { Counts = CarvedReader.Counts(hit.Bindings) };
                    }
                    catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException) { bad++; }
                }, ct);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            { skipped++; skipError ??= entry.Name + ": " + ex.Message; }
            // Keeps the pool's hashes that became shaders, first-seen order without repeats. A
            // cache that failed partway still keeps what it read before the failure; a cache with
            // none adds no map.
            var used = pool.Where(allShaders.ContainsKey).Distinct().ToList();
            // The map's id is the SHA-1 hex of the cache's full name.
            if (used is { Count: > 0 }) built.Add(new(CarvedReader.Sha1Hex(entry.FullName),
                entry.FullName, "D3D12", used, false, null));
        }
        log?.Report($"{files} .sdc files, {containers} containers -> {allShaders.Count} shaders (" +
            string.Join(", ", allShaders.Values.GroupBy(s => s.Stage)
                .OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}")) +
            $"){(bad > 0 ? $", {bad} unparseable" : "")}, {built.Count} pools, no root signatures (built at run time)" +
            $"{(skipped > 0 ? $"; warning: {skipped} .sdc files don't read whole ({skipError}), the rest of each left out" : "")}" +
            $" ({t.Elapsed.TotalSeconds:F1}s)");
        // This throws before located is set, so a failed index stores no places.
        if (allShaders.Count == 0) throw new InvalidDataException("no shader in " + Path.GetFileName(pak) + "'s " + Folder);
        located[game.Id] = locs;
        return new ShaderIndex(CarvedReader.Sha1Hex(key.ToString()), ["D3D12"],
            allShaders, built, null);
    }

    public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s,
        Action<string, byte[]> sink, CancellationToken ct)
    {
        // With no stored places, Index runs first. Its result is discarded, and any exception it
        // throws reaches the caller.
        if (!located.TryGetValue(game.Id, out var locs)) { Index(game, engine, null, ct); locs = located[game.Id]; }
        // A pak that has gone missing or no longer opens yields nothing, not an error.
        if (Find(game) is not string pak) return;
        using var zip = Open(pak, out _);
        if (zip is null) return;
        // Hashes never located are dropped, and the rest are grouped by cache, so each cache is
        // walked once.
        foreach (var byEntry in sha1s.Where(locs.ContainsKey).Select(s => (sha: s, at: locs[s]))
            .GroupBy(x => x.at.Entry))
        {
            if (zip.GetEntry(byEntry.Key) is not { } entry) continue;
            // A place is a block's stream offset plus an offset in the inflated block. Each place
            // holds one container, so it maps to one hash.
            var want = byEntry.ToDictionary(x => (x.at.Block, x.at.Offset), x => x.sha);
            // A cache that fails to read silently gives up its remaining containers, and the other
            // caches still go on.
            try
            {
                // Only blocks that hold a wanted container are inflated; Each drains the others
                // unread.
                var blocks = want.Keys.Select(k => k.Block).ToHashSet();
                Each(entry, blocks.Contains, (at, v) =>
                {
                    // The bytes are hashed again, so changed bytes are not handed on. They are
                    // copied because the span points into a buffer reused for the next block.
                    if (want.TryGetValue((at.Block, at.Offset), out var sha) &&
                        Convert.ToHexStringLower(SHA1.HashData(v)) == sha) sink(sha, v.ToArray());
                }, ct);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException) { }
        }
    }

    // ----- the .sdc format -------------------------------------------------

    static IEnumerable<ZipArchiveEntry> Sdcs(ZipArchive zip) =>
        zip.Entries.Where(e => e.FullName.StartsWith(Folder, StringComparison.OrdinalIgnoreCase)
            && e.FullName.IndexOf('/', Folder.Length) < 0
            && e.FullName.EndsWith(".sdc", StringComparison.OrdinalIgnoreCase))
            .GroupBy(e => e.FullName, StringComparer.Ordinal).Where(g => g.Count() == 1).Select(g => g.First())
            .Where(e => !e.IsEncrypted).OrderBy(e => e.FullName, StringComparer.Ordinal);

    // Walks an .sdc entry's blocks, handing each entry its place and inflated bytes.
    // The tables are checked against the bounds and the entry's length before any
    // block is inflated; blocks that wanted turns down are skipped.
    private delegate void Value(Loc at, ReadOnlySpan<byte> value);

    static void Each(ZipArchiveEntry e, Func<long, bool>? wanted, Value found, CancellationToken ct)
    {
        InvalidDataException Bad(string why) => new("not an .sdc file: " + why);
        long len = e.Length;
        using var s = e.Open();
        Span<byte> h = stackalloc byte[16];
        s.ReadExactly(h);
        // The header's fourth uint32 is not used.
        uint blocks = U(h), entries = U(h[4..]), bytes = U(h[8..]);
        if (blocks > MaxEntries || entries > MaxEntries || blocks > entries)
            throw Bad($"{blocks} blocks, {entries} entries");
        // Key lengths aren't known yet, so this is a lower bound. For example, 2 blocks, 5 entries
        // and 1000 payload bytes need at least 16 + 16 + 60 + 1000 = 1092 bytes.
        if (16 + 8 * (long)blocks + 12 * (long)entries + bytes > len) throw Bad("its tables and payload overrun it");
        var sizes = new int[blocks]; var entrySizes = new int[entries];
        // first[b] is block b's first entry index and first[b + 1] ends its range: blocks of 3 and
        // 1 entries give [0, 3, 4].
        var first = new int[blocks + 1];
        // at counts the bytes read so far, so after the tables it is the first compressed block's
        // stream offset.
        long at = 16, payload = 0;
        // Key bytes are read into this scratch buffer and discarded.
        var extra = new byte[MaxExtra];
        int entry = 0;
        for (int b = 0; b < blocks; b++)
        {
            s.ReadExactly(h[..8]);
            uint size = U(h), n = U(h[4..]);
            // Checking n against the entries left keeps the total within the header's count and
            // entrySizes in range.
            if (n > entries - entry) throw Bad("more entries than declared");
            first[b] = entry;
            long decompressed = 0;
            for (int j = 0; j < n; j++)
            {
                s.ReadExactly(h[..12]);
                uint entrySize = U(h[4..]), keyLen = U(h[8..]);
                if (keyLen > MaxExtra) throw Bad($"{keyLen} key bytes");
                s.ReadExactly(extra.AsSpan(0, (int)keyLen));
                decompressed += entrySize;
                // The running sum caps a block's inflated size at 64 MiB, which keeps the int
                // casts here and below in range.
                if (decompressed > MaxBlock) throw Bad("a block over the size bound");
                entrySizes[entry] = (int)entrySize;
                at += 12 + keyLen;
                entry++;
            }
            if (size > bytes || size > MaxBlock + MaxEntries) throw Bad("a block over the payload or the size bound");
            sizes[b] = (int)size;
            payload += size;
            at += 8;
        }
        first[blocks] = entry;
        // The tables must account for every declared entry, the compressed sizes must sum to the
        // header's payload, and the tables plus payload must end exactly at the entry's length.
        if (entry != entries || payload != bytes || at + bytes != len)
            throw Bad("its tables don't add up to its length");
        // Both buffers only grow and are reused across blocks.
        byte[] raw = [], inflated = [];
        foreach (var (b, size) in sizes.Index())
        {
            ct.ThrowIfCancellationRequested();
            int decompressed = 0;
            for (int j = first[b]; j < first[b + 1]; j++) decompressed += entrySizes[j];
            // The filter gets the block's stream offset, the same value stored as Loc.Block. A
            // skipped block's bytes are still read to move the stream on.
            if (wanted?.Invoke(at) == false) { Skip(s, size, ref raw); at += size; continue; }
            if (raw.Length < size) raw = new byte[size];
            if (inflated.Length < decompressed) inflated = new byte[decompressed];
            s.ReadExactly(raw, 0, size);
            using (var z = new ZLibStream(new MemoryStream(raw, 0, size), CompressionMode.Decompress))
            {
                // A block that inflates short of its entries' total throws EndOfStreamException,
                // an IOException the callers catch.
                z.ReadExactly(inflated, 0, decompressed);
                if (z.ReadByte() != -1) throw Bad("a block inflates to more than its entries");
            }
            int o = 0;
            // Entries lie back to back, so sizes 100 and 40 give offsets 0 and 100. Each span is
            // valid only during its callback.
            for (int j = first[b]; j < first[b + 1]; j++) { found(new(e.FullName, at, o, entrySizes[j]), inflated.AsSpan(o, entrySizes[j])); o += entrySizes[j]; }
            at += size;
        }
    }

    // Drains n bytes through a reused buffer of at most 1 MiB.
    static void Skip(Stream s, int n, ref byte[] buf)
    {
        // MaxPakEntries, 1 << 20, doubles as the 1 MiB cap here; an n of zero reads nothing.
        if (buf.Length < Math.Min(n, MaxPakEntries)) buf = new byte[Math.Min(n, MaxPakEntries)];
        for (int left = n; left > 0; left -= Math.Min(left, buf.Length))
            s.ReadExactly(buf, 0, Math.Min(left, buf.Length));
    }

    static uint U(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadUInt32LittleEndian(b);

    /// <summary>
    /// Block is the compressed block's byte offset in the .sdc stream; Offset and Size place the
    /// entry in that block's inflated bytes.
    /// </summary>
    public sealed record Loc(string Entry, long Block, int Offset, int Size);

    // Opens the pak as a zip, refusing one that declares more than MaxPakEntries
    // entries or whose central directory doesn't parse.
    internal static ZipArchive? Open(string path, out string error)
    {
        FileStream fs;
        // The pak stays open to other processes that write to it or delete it.
        try { fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { error = ex.Message; return null; }
        // The other overload disposes the stream on failure; on success the returned ZipArchive
        // disposes it along with itself.
        return Open(fs, out error);
    }

    internal static ZipArchive? Open(FileStream fs, out string error)
    {
        try
        {
            // The declared count is checked before ZipArchive reads the directory, and the
            // position is rewound after.
            if (ForzaTechReader.DeclaredEntries(fs, MaxPakEntries) > MaxPakEntries)
            { fs.Dispose(); error = "too many entries"; return null; }
            fs.Position = 0;
            var zip = new ZipArchive(fs, ZipArchiveMode.Read);
            try { _ = zip.Entries.Count; }  // a central directory that doesn't parse is found now
            catch { zip.Dispose(); throw; }
            error = null;
            return zip;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OverflowException)
        { fs.Dispose(); error = ex.Message; return null; }
    }
}
