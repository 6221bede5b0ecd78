using BelraRex.Core.App;
using BelraRex.Core.Carved;
using BelraRex.Core.Games;
using BelraRex.Core.Planning;
using BelraRex.Core.Unreal;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Security.Cryptography;

namespace BelraRex.Core.Frostbite;

/// <summary>
/// Index and bytes from a game's <c>cas_*.cas</c> archives.<br/>
/// Entry sizes need not be stored: a DXBC container says how long it is, so the
/// walker hands each block to a carver that finds the containers in the bytes,
/// carrying a container over into the blocks that follow where it runs past one.
/// </summary>
public sealed class FrostbiteReader : IEngineReader
{
    public const string Family = "Frostbite", Version = "CAS";

    /// <summary>The file whose presence marks a Frostbite install.</summary>
    private const string Layout = "Data\\layout.toc";

    /// <summary>
    /// Reparse points are skipped and depth is capped at six, so linked folders cannot loop the
    /// search or send it outside the install.
    /// </summary>
    private static readonly EnumerationOptions Deep = new()
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = 6,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>The most containers kept from one archive; also the carver's first buffer size.</summary>
    private const int MaxPerArchive = 1 << 20;

    /// <summary>Detection reads this much of each archive and stops.</summary>
    private const long DetectBudget = 32L << 20;

    /// <summary>The most one DXBC container is allowed to claim.</summary>
    private const int MaxContainer = 16 << 20;

    /// <summary>Where a shader was found since the last <see cref="Index"/>.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyDictionary<string, Loc>> located = new();

    private readonly AppStore store;
    private const string FallbackFile = "frostbite-fallback.txt";

    public const string FallbackReason = "no shader found in its archives: compressed or packed: needs an engine reader";

    public const string Unreadable = "archives that don't read: compressed or packed: needs an engine reader";

    /// <param name="dataDir">The application's data directory; <see cref="AppStore.DefaultDir"/> by default.</param>
    public FrostbiteReader(string? dataDir = null) => store = new(dataDir ?? AppStore.DefaultDir);

    /// <summary>
    /// A shipped game's <c>cas_*.cas</c> archives, in order; none where the
    /// install has no layout.toc.
    /// </summary>
    internal static List<string> Archives(string installDir)
        => !Directory.Exists(installDir) || !File.Exists(GameFiles.Find(installDir, Layout))
            ? []
            : GameFiles.EnumerateFiles(installDir, "cas_*.cas", Deep)
                .Order(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Where the fallback stamp lives, and the print of the layout files it was written for.</summary>
    private (string Path, string Print) Fallback(Game game)
        => (Path.Combine(store.GameDir(game.Id), FallbackFile),
            string.Join('|', GameFiles.EnumerateFiles(game.InstallDir, "layout.toc", Deep)
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(f => new FileInfo(f))
                .Select(i => $"{GameFiles.Rel(game.InstallDir, i.FullName)}:{i.Length}:{i.LastWriteTimeUtc.Ticks}")));

    private bool FellBack(Game game)
    {
        var (path, print) = Fallback(game);
        // Only an exact match with the current print counts. A stamp that cannot be read counts as
        // no fallback.
        try { return File.Exists(path) && File.ReadAllText(path) == print; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    public string DetectStamp(Game game, EngineInfo engine)
        => FellBack(game) ? "frostbite-fallback" : "";

    /// <summary>
    /// Reads a budget from the smallest archives rather than walking all of them.
    /// </summary>
    public EngineInfo? Detect(Game game)
    {
        var archives = Archives(game.InstallDir);
        if (archives.Count == 0) return null;
        if (FellBack(game))
            return new(Family, Version, null, CarvedReader.Api(game), false,
                FallbackReason, false, false, false, false, false);
        var decoded = false;
        var dxil = false;
        // The three smallest.
        foreach (var f in archives.Select(f => new FileInfo(f)).Where(f => f.Length > 0)
            .OrderBy(f => f.Length).Take(3))
            try
            {
                using var h = File.OpenHandle(f.FullName, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.None);
                var carver = new Carver(f.FullName, (raw, _, _) =>
                    dxil |= !Dxbc.Part(raw, "DXIL"u8).IsEmpty);
                Cas.Walk(h, 0, (at, raw, broken) => { decoded = true; carver.Add(at, raw, broken); return true; },
                    CancellationToken.None, DetectBudget, true);
                carver.Flush();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return new(Family, Version, null, dxil ? "D3D12" : CarvedReader.Api(game), false,
            decoded ? null : Unreadable, false, false, false, false, false);
    }

    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string>? log, CancellationToken ct)
        => Index(game, engine, log, null, ct);

    // What a recorded-only plan or a fallback gets: nothing from the archives.
    private static ShaderIndex Empty => new(ShaderIndex.EmptyContentHash, ["D3D12"], new Dictionary<string, ShaderInfo>(), []);

    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string>? log,
        IProgress<(int, int)>? progress, CancellationToken ct)
    {
        if (CarvedReader.RecordedOnly(engine)) return Empty;
        try { return Read(game, log, progress, ct); }
        catch (InvalidDataException e)
        {
            // No shader in the archives: the fallback is stamped, and planning
            // proceeds from the recording alone.
            var (path, print) = Fallback(game);
            // The stamp holds the layout.toc print, so FellBack stays true only until a layout
            // file changes size or write time. After that the archives are indexed again.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, print);
            log?.Report($"{game.Name}: {e.Message}: planned from its recording alone");
            return Empty;
        }
    }

    private ShaderIndex Read(Game game, IProgress<string>? log, IProgress<(int, int)>? progress, CancellationToken ct)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var archives = Archives(game.InstallDir);
        var perFile = new List<Found>[archives.Count];
        long read = 0, breaks = 0;
        int done = 0, over = 0;
        // Each worker writes only its own slot in perFile, and the shared counters use
        // Interlocked. The merge below runs sequentially, so the result does not depend on thread
        // order.
        Parallel.For(0, archives.Count, ReaderLoops.Options(ct), i =>
        {
            var list = perFile[i] = [];
            var path = archives[i];
            var seen = new HashSet<string>();
            var pooled = new HashSet<(long, string)>();
            var carver = new Carver(path, (c, at, entry) =>
            {
                var sha = Convert.ToHexStringLower(SHA1.HashData(c));
                // Each pool counts a container once, and an archive stops at MaxPerArchive.
                if (!pooled.Add((entry, sha)) || pooled.Count > MaxPerArchive) return;
                // A fingerprint already parsed in this archive is recorded for its pool only,
                // without parsing it again.
                if (!seen.Add(sha)) { list.Add(new(sha, at, entry, null, false)); return; }
                ShaderInfo? info = null;
                var bad = false;
                if (Dxbc.Kind(c) >= 0)
                    try
                    {
                        // Parsing is given zeroed counts. Counts are then rebuilt from the
                        // bindings, and the root signature is cleared, matching the "no root
                        // signatures" in the log.
                        info = ShaderContainer.Parse(c, sha, new(0, 0, 0, 0, 0)) is { } s
                            ? s with { Counts = CarvedReader.Counts(s.Bindings), RootSignature = null } : null;
                    }
                    catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException)
                        // One container that parses to nonsense must not
                        // discard what carving another produced.
                        { bad = true; }
                list.Add(new(sha, at, entry, info, bad));
            });
            long n = 0, b = 0;
            try
            {
                using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.SequentialScan);
                n = Cas.Walk(h, 0, (at, raw, broken) =>
                {
                    b += broken ? 1 : 0;
                    carver.Add(at, raw, broken);
                    return pooled.Count <= MaxPerArchive;
                }, ct, long.MaxValue, true);
                carver.Flush();
                // Counted so the log can warn that the archive's remaining containers were left
                // out.
                if (pooled.Count > MaxPerArchive) Interlocked.Increment(ref over);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { list.Clear(); }
            Interlocked.Add(ref read, n);
            Interlocked.Add(ref breaks, b);
            progress?.Report((Interlocked.Increment(ref done), archives.Count));
        });
        var shaders = new Dictionary<string, ShaderInfo>();
        var located = new Dictionary<string, Loc>();
        var maps = new List<ShaderMap>();
        var found = 0;
        var bad = 0;
        using (IncrementalHash fingerprint = IncrementalHash.CreateHash(HashAlgorithmName.SHA1))
        {
            for (var i = 0; i < archives.Count; i++)
            {
                if (perFile[i].Count == 0) continue;
                var rel = GameFiles.Rel(game.InstallDir, archives[i]);
                // The fingerprint covers only archives that produced containers, in sorted order.
                // Reordering the archives or the merge changes it.
                fingerprint.AppendData(System.Text.Encoding.UTF8.GetBytes(ContentStamps.Of(rel, archives[i])));
                foreach (var pool in perFile[i].GroupBy(f => f.Entry))
                {
                    foreach (var p in pool)
                    {
                        found++;
                        // The first location wins: archives are merged in sorted order, then pool
                        // by pool. Later copies count toward found, and never overwrite the info
                        // or the bad count.
                        if (!located.TryAdd(p.Sha, p.At)) continue;
                        if (p.Info is not null) shaders[p.Sha] = p.Info;
                        bad += p.Bad ? 1 : 0;
                    }
                    var blockId = FormattableString.Invariant($"{rel}@{pool.Key}");
                    // Only fingerprints that parsed into a shader join a pool's map. A pool left
                    // with none adds no map.
                    var ids = pool.Select(f => f.Sha).Where(shaders.ContainsKey).Distinct().ToList();
                    if (ids is { Count: > 0 })
                        maps.Add(new(CarvedReader.Sha1Hex(blockId), blockId, "D3D12", ids));
                }
            }
            if (log is not null)
                log.Report(FormattableString.Invariant($"{archives.Count} archives, {read / 1e9:F2} GB walked, {breaks:N0} breaks: {found:N0} containers -> {shaders.Count:N0} shaders (") +
                    string.Join(", ",
                        shaders.Values.GroupBy(s => s.Stage).OrderByDescending(g => g.Count())
                            .Select(g => $"{g.Count()} {g.Key}")) +
                    $"){(bad > 0 ? $", {bad} unparseable" : "")}, {maps.Count} pools, no root signatures" +
                    (over > 0 ? $"; warning: {over} archives hold over {MaxPerArchive:N0} containers, the rest of each left out" : "") +
                    FormattableString.Invariant($" ({watch.Elapsed.TotalSeconds:F1}s)"));
            if (shaders.Count == 0) throw new InvalidDataException("no shader in its archives");
            // Kept so reading the shaders need not walk the archives again.
            this.located[game.Id] = located;
            return new(Convert.ToHexStringLower(fingerprint.GetHashAndReset()),
                ["D3D12"], shaders, maps);
        }
    }

    public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s, Action<string, byte[]> sink, CancellationToken ct)
    {
        if (CarvedReader.RecordedOnly(engine)) return;
        // Empty where the fallback stood: nothing was located, and a plan
        // missing its shaders has said exactly that all along.
        if (!located.TryGetValue(game.Id, out var locs))
        {
            // Index fills located only when it finds shaders. After a fallback or a recorded-only
            // plan the lookup still fails, and nothing is sent to the sink.
            Index(game, engine, null, ct);
            if (!located.TryGetValue(game.Id, out locs)) return;
        }
        foreach (var file in sha1s.Where(locs.ContainsKey)
            .Select(s => (Sha: s, At: locs[s])).GroupBy(x => x.At.Path))
        {
            try
            {
                using var h = File.OpenHandle(file.Key, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.None);
                // Reading each archive in block order keeps the handle moving forward through the
                // file.
                foreach (var (sha, at) in file.OrderBy(x => x.At.Block))
                {
                    var bytes = Slice(h, at, ct);
                    // The bytes are re-hashed, so an archive that changed since indexing yields
                    // nothing rather than the wrong bytes.
                    if (bytes is not null && Convert.ToHexStringLower(SHA1.HashData(bytes)) == sha)
                        sink(sha, bytes);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>An entry's bytes: walk its block, skipping the head of the
    /// first and taking until <see cref="Loc.Size"/> has gone out.</summary>
    internal static byte[]? Slice(SafeFileHandle h, Loc at, CancellationToken ct)
    {
        var bytes = new byte[at.Size];
        var skip = at.Offset;
        var got = 0;
        var first = true;
        Cas.Walk(h, at.Block, (_, raw, broken) =>
        {
            // A break after the first block means the entry's remaining blocks are not there, so
            // the walk stops and the entry comes back null.
            if (broken && !first) return false;
            first = false;
            // The skip is clamped to the block's length, so an offset past the first block is
            // carried into the next one.
            var src = skip <= raw.Length ? skip : raw.Length;
            skip -= src;
            var n = Math.Min(raw.Length - src, bytes.Length - got);
            raw.Slice(src, n).CopyTo(bytes.AsSpan(got));
            return (got += n) < bytes.Length;
        }, ct, long.MaxValue, false);
        // Null where the archive ended or broke before the entry was whole.
        return got == bytes.Length ? bytes : null;
    }

    /// <summary>One block of one archive.</summary>
    /// <param name="Path">The <c>cas_NN.cas</c>.</param>
    /// <param name="Block">Its first block's recorded stream offset.</param>
    /// <param name="Offset">The entry's position within it.</param>
    /// <param name="Size">The entry's byte count.</param>
    public sealed record Loc(string Path, long Block, int Offset, int Size);

    /// <summary>One container's place in the blocks it rode on.</summary>
    private sealed record Found(string Sha, Loc At, long Entry, ShaderInfo? Info, bool Bad);

    /// <summary>
    /// Finds DXBC containers in the blocks a walk hands it.<br/>
    /// Entry sizes need not be stored. A container names its own, so this walks
    /// the DXBC in the bytes and lets it do so, holding on to the blocks a
    /// container has not yet run out of.
    /// </summary>
    internal sealed class Carver
    {
        private string path;
        private Action<ReadOnlySpan<byte>, Loc, long> found;
        private byte[] buf;
        private int len, scan;
        /// <summary>Each stored piece, by where it begins in <see cref="buf"/> and where it is in the archive.</summary>
        private readonly List<(int At, long File, long Entry)> blocks;
        private long entry = -1;
        private int largest, last;
        /// <summary>Carving stopped where a container ran past the bytes in hand.</summary>
        private bool pending;
        /// <summary>The most blocks a container's bytes may span before it is given up on.</summary>
        private const int MaxHeld = 4096;
        public Carver(string path, Action<ReadOnlySpan<byte>, Loc, long> found) { this.path = path; this.found = found; buf = new byte[MaxPerArchive]; blocks = []; entry = -1; }

        public void Add(long at, ReadOnlySpan<byte> raw, bool broken)
        {
            // A break ends what was in hand: carve what is left, then start over.
            if (broken)
            {
                Flush();
                len = 0;
                scan = 0;
                last = 0;
                entry = -1;
                blocks.Clear();
            }
            // A new entry starts at the first block, and after any block shorter than the largest
            // seen so far. With blocks of 64K, 64K, 10K and 64K, the first three share the first
            // block's offset as their entry, and the fourth starts a new one.
            if (entry < 0 || last < largest) entry = at;
            largest = Math.Max(largest, raw.Length);
            last = raw.Length;
            // The buffer starts at MaxPerArchive bytes and at least doubles when it grows, so it
            // is resized a logarithmic number of times.
            if (len + raw.Length > buf.Length)
                Array.Resize(ref buf, Math.Max(buf.Length * 2, len + raw.Length));
            blocks.Add((len, at, entry));
            raw.CopyTo(buf.AsSpan(len));
            len += raw.Length;
            Drop(Carve());
        }

        /// <summary>Carves on past a container still waiting for bytes that will not come.</summary>
        public void Flush()
        {
            // Each pass steps one byte past the container that is waiting, so the loop ends once
            // no match runs past the end of the buffer.
            while (pending) { scan++; Carve(); }
        }

        /// <returns>The offset every container on or after which is still whole.</returns>
        private int Carve()
        {
            pending = false;
            var bytes = buf.AsSpan(0, len);
            for (; ; )
            {
                var i = bytes[scan..].IndexOf("DXBC"u8);
                if (i < 0) break;
                var start = scan + i;
                // A header needs 32 bytes. With fewer in hand, -1 marks the length as unknown, and
                // the match waits like any container that is still incomplete.
                var n = len - start < 32 ? -1 : Dxbc.HeaderSize(bytes.Slice(start, 32));
                if (n == 0 || n > MaxContainer) { scan = start + 1; continue; }
                if (n < 0 || len - start < n)
                {
                    // A container whose claimed length would keep more than MaxHeld blocks in
                    // memory is skipped, not waited on, so a false header cannot pin the whole
                    // archive in the buffer.
                    if (blocks.Count - BlockAt(start) > MaxHeld) { scan = start + 1; continue; }
                    // The length runs past what is in hand: a container can out-run
                    // its own block, so wait for the run in which it ends rather
                    // than truncate it.
                    pending = true; return scan = start;
                }
                var dxbc = bytes.Slice(start, n);
                var valid = Dxbc.Valid(dxbc);
                if (valid) { var b = blocks[BlockAt(start)]; found(dxbc, new(path, b.File, start - b.At, n), b.Entry); scan = start + n; }
                else scan = start + 1;
            }
            // Keeps the last three bytes in hand even where nothing matched, so a "DXBC" magic
            // split across two blocks is still found once the next block arrives. The return value
            // is what Drop keeps from.
            return scan = Math.Max(scan, len - 3);
        }

        /// <summary>Which stored piece a position in the pool lies in.</summary>
        private int BlockAt(int pos)
        {
            int lo = 0, hi = blocks.Count - 1;
            // Rounding the midpoint up keeps lo moving when hi is lo + 1. It finds the last piece
            // starting at or before pos, and returns 0 when the list is empty.
            while (lo < hi) { int m = (lo + hi + 1) / 2; if (blocks[m].At <= pos) lo = m; else hi = m - 1; }
            return lo;
        }

        /// <summary>Frees the pieces before the one <paramref name="keep"/> lies in.</summary>
        private void Drop(int keep)
        {
            var from = BlockAt(keep);
            if (from <= 0) return;
            var at = blocks[from].At;
            blocks.RemoveRange(0, from);
            // Piece starts and scan are rebased by the same amount as the bytes moved, so their
            // positions stay in step with the buffer.
            for (var i = 0; i < blocks.Count; i++) blocks[i] = blocks[i] with { At = blocks[i].At - at };
            Buffer.BlockCopy(buf, at, buf, 0, len - at);
            len -= at; scan -= at;
        }
    }
}
