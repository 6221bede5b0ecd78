using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using BelraRex.Core.Carved;
using BelraRex.Core.Games;
using BelraRex.Core.NaughtyDog;
using BelraRex.Core.Unreal;

namespace BelraRex.Core.Nixxes;

/// Shader reader for Nixxes ports. It carves DXBC containers out of three kinds of source:
/// the .xpps entries of PSARC archives (Sucker Punch), DSAR archives (Insomniac's
/// d\material files and Stingray's bundles.N.nxa), and the executable where no
/// anti-cheat guards it.
/// A shader's identity is its container's SHA-1.
public sealed partial class NixxesReader : IEngineReader
{
    public const string Family = "Nixxes", Version = "DSAR";
    public const string SuckerPunch = "Sucker Punch", Insomniac = "Insomniac", Stingray = "Stingray";
    /// <summary>
    /// 64 MiB of decompressed bytes bounds how much detection reads per game.
    /// </summary>
    const long DetectBudget = 64L << 20;
    /// Decompressed bytes carved per step.
    const int Window = 16 << 20;
    /// Source kinds: a whole DSAR archive, a plain file, a PSARC's entries.
    const int Whole = -1, Plain = -2;
    const int Archive = 0;

    const string Psarcs = @"cache_pc\psarc";

    /// The fork from what is on disk; Index falls back on it when the engine records none.
    public static string? Layout(string installDir)
    {
        if (Directory.Exists(GameFiles.Find(installDir, Psarcs))) return SuckerPunch;
        if (File.Exists(GameFiles.Find(installDir, "toc"))
            && File.Exists(GameFiles.Find(installDir, @"d\materialgraph"))) return Insomniac;
        if (Files(GameFiles.Find(installDir, "data"), "bundles.*.nxa").Any()) return Stingray;
        return null;
    }

    /// The locations recorded while indexing, per game: a pack is read from the
    /// offsets the index found, not carved again.
    readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, Loc>> located = new();

    public int ReaderVersion(EngineInfo engine) => 2;

    public EngineInfo? Detect(Game game)
    {
        // Layout runs first so a directory that is not a known layout costs no decompression.
        if (!Directory.Exists(game.InstallDir) || Layout(game.InstallDir) is not { } layout)
            return null;
        var engine = new EngineInfo(Family, Version, layout, "D3D12");
        var meter = new Meter(DetectBudget);
        /// A Stingray install counts once one of its bundles opens as a DSAR archive.
        if (layout == Stingray)
            return Files(game, layout, true).Any(f =>
            {
                using var d = Dsar.Open(f.Path, meter);
                return d != null;
            })
                ? engine with { Id = game.Version is { } ver ? game.Id + "@" + ver : game.Id }
                : null;
        var found = false;
        var buf = new byte[Window];
        foreach (var f in Files(game, layout, detect: true))
        {
            Each(f, game.InstallDir, detect: true, meter, (_, _, src) =>
            {
                try
                {
                    // Kind of zero or more marks a recognised shader container, which is enough to
                    // accept the install.
                    Carve(src, buf, (_, c) => found |= Dxbc.Kind(c) >= 0,
                        meter, () => found, CancellationToken.None);
                }
                catch (InvalidDataException) { }
                // Returning false stops visiting further entries of this archive once a container
                // is found or the budget is spent.
                return !found && meter.Left > 0;
            });
            if (found) break;
            if (meter.Left <= 0) break;
        }
        return found ? engine with { Id = game.Version is { } v ? game.Id + "@" + v : game.Id } : null;
    }

    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string>? log, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        // The fork recorded at detection is preferred; the disk layout is a fallback.
        var layout = engine.Fork ?? Layout(game.InstallDir)
            ?? throw new InvalidDataException("not a Nixxes DSAR install: scan the game again");
        var shaders = new Dictionary<string, ShaderInfo>();
        var locs = new Dictionary<string, Loc>();
        var platformOf = new Dictionary<string, string>();   // platform a shader's wave lanes need
        /// A DXBC-only container directly followed by a DXIL one of the same kind,
        /// whose sizes Twin matched, is the DXIL shader's twin. Keyed by the DXBC
        /// container's hash, valued by the DXIL one's.
        var twinOf = new Dictionary<string, string>();
        var dxbcSeen = new HashSet<string>();
        var pools = new List<(string SourceId, List<string> Hashes)>();
        int containers = 0, carryRs = 0, bad = 0, unreadable = 0;
        var meter = new Meter(long.MaxValue);
        var buf = new byte[Window];
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        foreach (var f in Files(game, layout, detect: false))
        {
            ct.ThrowIfCancellationRequested();
            var info = new FileInfo(f.Path);
            // Files that are gone leave no stamp, so their absence still changes the index hash.
            if (info?.Exists == true)
                digest.AppendData(Encoding.UTF8.GetBytes(ContentStamps.Of(f.Rel, info.FullName)));
            if (!Each(f, game.InstallDir, detect: false, meter,
                (entry, library, src) =>
                {
                    var pool = new List<string>();
                    (long At, int Size, int Kind, string Hash, (int Size, int Next)? Dxil)? prev = null;
                    try
                    {
                        Carve(src, buf, (at, c) =>
                        {
                            containers++;
                            var sha1 = Convert.ToHexStringLower(SHA1.HashData(c));
                            var kind = Dxbc.Kind(c);
                            var dxil = Dxbc.Part(c, "DXIL"u8);
                            if (dxil.IsEmpty) dxbcSeen.Add(sha1);
                            else if (prev is { Dxil: { } q, Kind: var pk }
                                && prev.Value.At + prev.Value.Size == at && pk == kind
                                && q == (prev.Value.Size, c.Length))
                                twinOf.TryAdd(prev.Value.Hash, sha1);
                            // Twin is asked only for DXBC-only containers, since only those can be
                            // followed by a twin.
                            prev = (at, c.Length, kind, sha1, dxil.IsEmpty ? Twin(src, at, meter) : null);
                            // The first location found for a hash wins; a repeated container is
                            // neither parsed nor located again but still joins this source's pool
                            // below.
                            if (locs.TryAdd(sha1, new Loc(f.Path, entry, at, c.Length)))
                                try
                                {
                                    if (ShaderContainer.Parse(c, sha1, new ResourceCounts(0, 0, 0, 0, 0)) is { } s)
                                    {
                                        shaders[sha1] = s with { Counts = CarvedReader.Counts(s.Bindings) };
                                        if (CarvedReader.LanePlatform(Dxbc.WaveLanes(c)) is { } p)
                                            platformOf[sha1] = p;
                                        /// Root signatures are only counted for the report.
                                        if (!Dxbc.Part(c, "RTS0"u8).IsEmpty) carryRs++;
                                    }
                                }
                                catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException)
                                { bad++; }
                            // Containers that failed to parse never join a pool, so every pooled
                            // hash is in shaders until twins are dropped.
                            if (shaders.ContainsKey(sha1)) pool.Add(sha1);
                        }, meter, () => false, ct);
                    }
                    catch (InvalidDataException) { unreadable++; }
                    if (pool.Count > 0) pools.Add((library, pool));
                    return true;
                }))
                unreadable++;
        }
        /// Where both twins parsed, the DXBC one is left out.
        var dropped = twinOf.Where(t => shaders.ContainsKey(t.Key) && shaders.ContainsKey(t.Value))
            .Select(t => t.Key).ToList();
        foreach (var h in dropped) shaders.Remove(h);
        // Counts the DXBC-only shaders that stay because no DXIL twin replaced them.
        var unpaired = dxbcSeen.Count(shaders.ContainsKey);
        if (shaders.Count == 0)
            throw new InvalidDataException($"{layout}: no shader in its archives: scan the game again");
        var maps = new List<ShaderMap>();
        // Each pool is split by the platform its shaders need; a pool needing only D3D12 keeps the
        // plain library id hashed as its map id, others append the platform.
        foreach (var (id, hashes) in pools)
            foreach (var g in hashes.Where(shaders.ContainsKey).Distinct()
                .GroupBy(h => platformOf.GetValueOrDefault(h, "D3D12")))
                maps.Add(new ShaderMap(CarvedReader.Sha1Hex(g.Key == "D3D12" ? id : id + "|" + g.Key), id, g.Key, g.ToList()));
        // Stored only after a successful index, so ReadShaders reads the offsets recorded here
        // rather than carving again.
        located[game.Id] = locs;
        var modes = platformOf.Where(p => shaders.ContainsKey(p.Key)).GroupBy(p => p.Value).ToList();
        log?.Report($"{layout}: {maps.Count} pools ({meter.Read / 1e9:F2} GB decompressed): {containers} shader containers, {shaders.Count} shaders ({string.Join(", ", shaders.Values.GroupBy(s => s.Stage).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}"))}), {shaders.Values.Count(s => s.Stage == Stage.Library)} ray tracing libraries, {shaders.Values.Count(s => s.InlineRayTracing)} tracing rays inline"
            + (dropped.Count > 0 ? $"; {dropped.Count} DXBC twins of DXIL shaders left out, {unpaired} DXBC shaders without one kept" : "")
            + $"; {carryRs} containers carry a root signature (not used)"
            + (unreadable > 0 ? $"; warning: {unreadable} sources don't decompress (the shaders before the failing bytes are kept)" : "")
            + (bad > 0 ? $"; {bad} unparseable" : "") + string.Concat(modes.Select(g =>
                $"; {g.Count()} need {g.Key}, not planned for 32-lane GPUs")) + $" ({clock.Elapsed.TotalSeconds:F1}s)");
        // The index hash covers the content stamps of every source file in visiting order, so a
        // changed, added or removed file changes it.
        var hash = Convert.ToHexStringLower(digest.GetHashAndReset());
        return new ShaderIndex(hash, ["D3D12", .. modes.Select(g => g.Key).Order(StringComparer.Ordinal)], shaders, maps);
    }

    public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s,
        Action<string, byte[]> sink, CancellationToken ct)
    {
        if (!located.TryGetValue(game.Id, out var locs))
        {
            // Index fills located for this game or throws, so the lookup after it cannot miss.
            Index(game, engine, null, ct);
            locs = located[game.Id];
        }
        bool? guarded = null;
        foreach (var file in sha1s.Where(locs.ContainsKey).Select(s => (Sha1: s, Loc: locs[s])).GroupBy(x => x.Loc.Path))
        {
            var byEntry = file.GroupBy(x => x.Loc.Entry).ToDictionary(g => g.Key,
                g => g.OrderBy(x => x.Loc.Offset).ToList());
            /// A plain file (the executable) is read only where no anti-cheat guards it.
            var only = byEntry.Keys.Max() >= 0 ? Archive : byEntry.Keys.First();
            if (only == Plain && (guarded ??= GameFiles.DetectAntiCheat(game) != AntiCheat.None)) continue;
            Each(new SourceFile(file.Key, only, "", GameFiles.Rel(game.InstallDir, file.Key)), game.InstallDir,
                false, null, (entry, _, src) =>
                {
                    if (!byEntry.TryGetValue(entry, out var hits)) return true;
                    foreach (var (sha1, loc) in hits)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Written as a subtraction so an offset near the end cannot overflow; a
                        // location past the source's end, as after the file changed, is skipped.
                        if (loc.Offset > src.Length - loc.Size) continue;
                        var bytes = new byte[loc.Size];
                        try { src.Read(loc.Offset, bytes); }
                        catch (InvalidDataException) { continue; }
                        // Bytes are handed on only when their SHA-1 still matches, so a changed
                        // file never yields a different shader under an old hash.
                        if (Convert.ToHexStringLower(SHA1.HashData(bytes)) == sha1) sink(sha1, bytes);
                    }
                    return true;
                }, byEntry.Keys.Where(e => e >= 0));
        }
    }

    static bool Each(SourceFile f, string installDir, bool detect, Meter? meter,
        Func<int, string, Readable, bool> use, IEnumerable<int>? only = null)
    {
        if (f.Kind == Whole)
        {
            using var d = Dsar.Open(f.Path, meter);
            if (d == null) return false;
            // A whole DSAR archive is one source with entry -1.
            use(Whole, f.Library, new(d.Length, d.Read));
            return true;
        }
        if (f.Kind == Archive)
        {
            using var p = Psarc.Open(f.Path, meter);
            if (p == null) return false;
            var rel = f.Rel;
            /// A given list keeps the caller's order, only clamped to the archive's
            /// entries; otherwise the .xpps entries are visited (smallest first when
            /// detecting), then by name.
            var all = only is null
                ? Enumerable.Range(1, p.Count - 1).Where(i => p.Names[i]?.EndsWith(".xpps", StringComparison.OrdinalIgnoreCase) == true)
                    .OrderBy(i => detect ? p.Size(i) : 0).ThenBy(i => p.Names[i], StringComparer.Ordinal).ToList()
                : only.Where(i => i > 0 && i < p.Count).ToList();
            foreach (var i in all)
                if (!use(i, rel + ":" + p.Names[i],
                    new Readable(p.Size(i), (from, into) => p.Read(i, from, into)))) break;
            return true;
        }
        SafeFileHandle h;
        try
        {
            h = File.OpenHandle(f.Path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        using (h)
            use(Plain, f.Library, new(RandomAccess.GetLength(h), (from, into) =>
            {
                // A short read means the file shrank after its length was taken; it is reported
                // like a decompression error so Carve keeps the earlier containers.
                if (RandomAccess.Read(h, into, from) != into.Length)
                    throw new InvalidDataException("file truncated");
            }));
        return true;
    }

    static IEnumerable<SourceFile> Files(Game game, string layout, bool detect)
    {
        // Detection visits the smallest files first so a shader is likely found before the budget
        // runs out; indexing visits by name for a stable order.
        IEnumerable<FileInfo> Order(IEnumerable<FileInfo> files) => detect
            ? files.OrderBy(f => f.Length)
            : files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase);

        var installDir = game.InstallDir;
        switch (layout)
        {
            case SuckerPunch:
                var psarcs = GameFiles.Find(installDir, Psarcs);
                foreach (var f in Order(Files(psarcs, "*.psarc")))
                    yield return new SourceFile(f.FullName, Archive, "", GameFiles.Rel(installDir, f.FullName, psarcs, Psarcs));
                break;
            case Insomniac:
                foreach (var name in new[] { "material", "materialgraph" })
                {
                    var path = GameFiles.Find(installDir, @"d\" + name);
                    if (File.Exists(path))
                        yield return new SourceFile(path, Whole, @"d\" + name, GameFiles.Rel(installDir, path, path, @"d\" + name));
                }
                // The executable is read only when indexing, never while detecting, and only when
                // no anti-cheat is found.
                if (!detect && File.Exists(game.ExePath) && GameFiles.DetectAntiCheat(game) == AntiCheat.None)
                    yield return new SourceFile(game.ExePath, Plain, GameFiles.Rel(installDir, game.ExePath),
                        GameFiles.Rel(installDir, game.ExePath));
                break;
            case Stingray:
                var data = GameFiles.Find(installDir, "data");
                foreach (var f in Order(Files(data, "bundles.*.nxa")))
                {
                    var rel = GameFiles.Rel(installDir, f.FullName, data, "data");
                    yield return new SourceFile(f.FullName, Whole, rel, rel);
                }
                break;
        }
    }

    static List<FileInfo> Files(string dir, string pattern)
    {
        try
        {
            return Directory.Exists(dir)
                ? GameFiles.EnumerateFiles(new DirectoryInfo(dir), pattern,
                    new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }).ToList()
                : new List<FileInfo>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new List<FileInfo>();
        }
    }

    /// Where a shader was found: the file, the entry (or source kind), and the
    /// offset and size in the decompressed bytes.
    public sealed record Loc(string Path, int Entry, long Offset, int Size);

    /// A source's decompressed length and a reader at any offset in it.
    public sealed record Readable(long Length, ReadAt Read);
    /// A file to read: its path, its kind, the library its shaders are pooled
    /// under and its path relative to the install.
    sealed record SourceFile(string Path, int Kind, string Library, string Rel);

    /// One scan's decompression allowance: detection is bounded by its budget,
    /// indexing passes a meter too large to meet.
    public sealed class Meter(long limit)
    {
        public long Read { get; private set; }
        public long Left => limit - Read;
        /// <summary>
        /// Take charges the bytes only when they fit in what is left, so Read never exceeds the
        /// limit; a refused Take leaves the meter unchanged.
        /// </summary>
        public bool Take(long n) => n <= Left && (Read += n) <= long.MaxValue;
    }

    /// Reads as much of a window as decompresses, in shrinking steps, so the
    /// shaders before the failing bytes can still be carved.
    static int Prefix(Readable src, long pos, Span<byte> span, Meter meter)
    {
        // Each failed read shrinks the step by four, 64 KiB, 16 KiB, 4 KiB and so on down to one
        // byte, then zero, which ends the loop at the first byte that will not decompress.
        int got = 0, step = 1 << 16;
        while (got < span.Length && step > 0)
        {
            var part = span.Slice(got, Math.Min(step, span.Length - got));
            if (!meter.Take(part.Length)) break;
            try { src.Read(pos + got, part); got += part.Length; }
            catch (InvalidDataException) { step >>= 2; }
        }
        return got;
    }

    public delegate void ReadAt(long from, Span<byte> into);

    /// Receives each carved DXBC container with its offset in the source.
    public delegate void Found(long offset, ReadOnlySpan<byte> container);

    public static void Carve(Readable src, byte[] buf, Found hit, Meter meter,
        Func<bool> stop, CancellationToken ct)
    {
        if (buf.Length < 64) throw new ArgumentException("a window under 64 bytes", nameof(buf));
        // Each step reads one window from pos; pos then moves to done, which never precedes the
        // end of the last container reported, so a container is never reported twice by
        // overlapping windows.
        for (long pos = 0; pos < src.Length && !stop(); )
        {
            ct.ThrowIfCancellationRequested();
            var want = (int)Math.Min(buf.Length, src.Length - pos);
            var window = (int)Math.Min(want, meter.Left);
            // A window cut by the meter is still carved if it holds at least a 32-byte header's
            // worth; under 64 bytes it stops, and a refused Take ends the scan.
            if (window < want && window < 64 || !meter.Take(window)) break;
            /// A window that fails to decompress is cut to the bytes that did: the
            /// containers in them are still reported before the error is rethrown.
            /// Only the source's end, or such a cut, counts as complete; otherwise
            /// the window's last 31 bytes are read again with the next one.
            InvalidDataException? clamp = null;
            try { src.Read(pos, buf.AsSpan(0, window)); }
            catch (InvalidDataException e)
            {
                window = Prefix(src, pos, buf.AsSpan(0, window), meter);
                clamp = e;
            }
            var span = buf.AsSpan(0, window);
            var complete = clamp != null || pos + window == src.Length;
            // Keeping the last 31 bytes unconsumed lets a header of 32 bytes that straddles the
            // window boundary be found whole in the next window, e.g. a 16 MiB window at pos 0
            // advances pos to 16 MiB minus 31.
            var done = complete ? pos + window : pos + window - 31;
            var next = 0;
            for (int i; (i = span[next..].IndexOf("DXBC"u8)) >= 0; )
            {
                ct.ThrowIfCancellationRequested();
                if (stop()) return;
                var rel = next + i; next = rel + 1;
                long at = pos + rel;
                // A header cut off by the window's end is retried from the next window, unless the
                // window is complete, where no more bytes will come.
                if (rel + 32 > window) { if (complete) continue; else break; }
                var hs = Dxbc.HeaderSize(span.Slice(rel, 32));
                // A zero size means the header is not a container; a size past the source's end
                // cannot be read, so the match is skipped and scanning resumes one byte later.
                if (hs == 0 || hs > src.Length - at) continue;
                ReadOnlySpan<byte> c;
                if (rel + hs <= window) c = span.Slice(rel, hs);
                /// After a decompression error, a container running past the bytes read is skipped.
                else if (clamp != null || !meter.Take(hs)) continue;
                else
                {
                    var owned = new byte[hs];
                    try { src.Read(at, owned); } catch (InvalidDataException) { continue; }
                    c = owned;
                }
                if (!Dxbc.Valid(c)) continue;
                hit(at, c);
                // Scanning resumes after the container so "DXBC" bytes inside it are not taken for
                // nested containers.
                next = Math.Min(rel + hs, window);
                done = Math.Max(done, at + hs);
            }
            // The error surfaces only after the containers in the readable prefix were reported,
            // so callers keep them and count the source as unreadable.
            if (clamp != null) ExceptionDispatchInfo.Throw(clamp);
            pos = done;
        }
    }
}
