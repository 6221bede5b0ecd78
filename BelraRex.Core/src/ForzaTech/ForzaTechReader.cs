using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BelraRex.Core.Carved;
using BelraRex.Core.Games;
using BelraRex.Core.Northlight;
using BelraRex.Core.Unreal;

namespace BelraRex.Core.ForzaTech;

/// Reads the shaders a ForzaTech game ships as zip entries under media\:
/// a .vso and a .pso under one name pair up as one pipeline, the rest group per zip.
/// Where each indexed shader lives is kept per game for ReadShaders.
public sealed class ForzaTechReader : IEngineReader
{
    public const string Family = "ForzaTech";
    public const string Format = "pcdxil";

    const string Media = "media";
    const string EngineZip = """media\ShadersDXIL.zip""";
    const string Library = """media\_library""";

    static readonly Regex ShaderName = new(
        """\.(pcdxil\.[a-z]so|[a-z]{1,2}shader)$""",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>How many entries a zip may declare; a zip that declares more is left out.</summary>
    internal int MaxZipEntries { get; init; } = 1_048_576;
    /// <summary>How many shader entries one index reads across all zips; the rest are left out.</summary>
    internal int MaxShaderEntries { get; init; } = 2_097_152;

    const int DetectSample = 256;

    public int ReaderVersion(EngineInfo engine) => 2;

    public EngineInfo? Detect(Game game)
    {
        var engine = GameFiles.Find(game.InstallDir, EngineZip);
        if (!File.Exists(engine) || !Directory.Exists(GameFiles.Find(game.InstallDir, Library)))
            return null;

        int sampled = 0, withRoot = 0;
        var counts = new Counts();
        using (var zip = Open(engine, counts, MaxZipEntries))
        {
            foreach (var e in zip is null ? [] : ShaderEntries(zip).Take(DetectSample))
            {
                var bytes = Read(e, counts);
                if (bytes is null) continue;
                var kind = Dxbc.Kind(bytes);
                // Entries of kind 6 or with a negative kind are not counted in the sample.
                if (kind is < 0 or 6) continue;
                sampled++;
                if (!Dxbc.Part(bytes, "RTS0"u8).IsEmpty) withRoot++;
            }
        }
        // "+RTS0" is added only when at least 90% of the sampled shaders carry a root signature
        // part, for example 231 of 256.
        return new EngineInfo(Family, Format + (sampled > 0 && withRoot >= 0.9 * sampled ? "+RTS0" : ""),
            null, "D3D12",
            Note: sampled == 0 ? $"no shader in {Media}\\ShadersDXIL.zip" : null);
    }

    /// Indexes every shader in the zips under media\ and keeps where each one lives,
    /// so <see cref="ReadShaders"/> can read them back.
    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string>? log, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var shaders = new Dictionary<string, ShaderInfo>();
        var locs = new Dictionary<string, Loc>();      // sha -> where its bytes live
        var carriers = new RootSigCarriers();          // bean -> the shaders it has no blob in
        var platformOf = new Dictionary<string, string>();
        var maps = new List<ShaderMap>();
        var mapped = new HashSet<string>();
        var counts = new Counts();
        int zips = 0, entries = 0, pairs = 0, pooled = 0, broken = 0;
        // Every zip with shaders, stamped, as the index's version.
        // A zip that didn't open stamps as itself, so one that opens later still reads as changed.
        var stamps = new System.Text.StringBuilder();

        var root = GameFiles.Find(game.InstallDir, Media);
        foreach (var path in Zips(root))
        {
            ct.ThrowIfCancellationRequested();
            var rel = GameFiles.Rel(game.InstallDir, path, root, Media);
            using var zip = Open(path, counts, MaxZipEntries);
            // A zip that doesn't open still adds to the stamp, so the version changes once it does
            // open.
            if (zip is null) { stamps.Append(Stamp(rel, path)); continue; }
            var inZip = ShaderEntries(zip).ToList();
            if (inZip.Count == 0) continue;  // zips with no shaders in them are everywhere; don't count them
            zips++;
            stamps.Append(Stamp(rel, path));
            // A .vso and a .pso under the same name are one pipeline's vertex and pixel shader,
            // read in either order.
            var byName = new Dictionary<string, (string? vs, string? ps)>(StringComparer.OrdinalIgnoreCase);
            var rest = new List<string>();
            foreach (var e in inZip)
            {
                ct.ThrowIfCancellationRequested();
                // The cap counts entries read across all zips; hitting it stops this zip, and the
                // check after the zip stops the scan.
                if (entries >= MaxShaderEntries) { counts.Capped++; break; }
                var bytes = Read(e, counts);
                if (bytes is null) continue;
                entries++;
                var sha = Convert.ToHexStringLower(SHA1.HashData(bytes));
                // Only the first copy of a hash is parsed and located. Later duplicates still feed
                // pairing and the rest through the lookup below.
                if (locs.TryAdd(sha, new Loc(path, e.FullName)))
                {
                    carriers.See(bytes, sha, Dxbc.Kind(bytes));
                    try
                    {
                        if (ShaderContainer.Parse(bytes, sha, new(0, 0, 0, 0, 0)) is { } si)
                        {
                            shaders[sha] = si with { Counts = CarvedReader.Counts(si.Bindings) };
                            if (CarvedReader.LanePlatform(Dxbc.WaveLanes(bytes)) is { } platform)
                                platformOf[sha] = platform;
                        }
                    }
                    // A shader this reader can't interpret is left out,
                    // but counted and said aloud, not swallowed.
                    catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException) { broken++; }
                }
                // Shaders that failed to parse, or that Parse returned null for, have no info and
                // are not mapped.
                if (!shaders.TryGetValue(sha, out var info)) continue;
                if (info.Stage == Stage.Compute)
                {
                    // A compute shader is its own pipeline. Its map key is derived from its hash,
                    // so one seen in several zips is mapped once.
                    if (mapped.Add(sha))
                        maps.Add(new(CarvedReader.Sha1Hex(sha), $"{rel}:{e.FullName}",
                            PlatformOf(platformOf, [sha]), [sha], true));
                    continue;
                }
                if ((info.Stage == Stage.Vertex || info.Stage == Stage.Pixel)
                    && e.FullName.EndsWith(
                        info.Stage == Stage.Vertex ? ".pcdxil.vso" : ".pcdxil.pso",
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Stripping ".vso" or ".pso" (4 characters) gives "a.pcdxil" for both
                    // "a.pcdxil.vso" and "a.pcdxil.pso", so the pair meets under one key.
                    var name = e.FullName[..^4];          // one pair, one file name: bare.pcdxil
                    var cur = byName.GetValueOrDefault(name);
                    byName[name] = info.Stage == Stage.Vertex ? (sha, cur.ps) : (cur.vs, sha);
                }
                else rest.Add(sha);  // no pair by name
            }

            // A pair whose vertex shader feeds its pixel shader is one pipeline and one map;
            // a shader without its partner, or a pair that doesn't feed, goes with the zip's rest.
            foreach (var (name, (vso, pso)) in byName)
            {
                // Only one side is present here, so it is non-null.
                if (vso is null || pso is null) { rest.Add(vso ?? pso!); continue; }
                // Feeds may answer null when it can't decide; only a definite true makes a
                // pipeline.
                if (NorthlightReader.Feeds([shaders[vso], shaders[pso]]) != true)
                {
                    // This VS's outputs don't reach this PS, so both pool with the zip's rest.
                    pooled++; rest.Add(vso); rest.Add(pso);
                    continue;
                }
                pairs++;
                // The key is ordered vertex first, then pixel, so the same pair in another zip
                // maps to the same key and is added once.
                var sha = CarvedReader.Sha1Hex(vso + "," + pso);
                if (mapped.Add(sha))
                    maps.Add(new(sha, $"{rel}:{name}", PlatformOf(platformOf, [vso, pso]), [vso, pso], true));
            }

            // One row per platform: one map's shaders run on one platform,
            // and independently mapped assets must not inherit each other's lanes.
            foreach (var platform in rest
                .Distinct()
                .GroupBy(h => PlatformOf(platformOf, [h])))
                maps.Add(new(CarvedReader.Sha1Hex(platform.Key == "D3D12" ? rel : rel + "|" + platform.Key),
                    rel, platform.Key, platform.ToList(), false));

            if (counts.Capped > 0) break;  // the cap is per scan, not per zip
        }
        carriers.Apply(shaders);
        var libs = shaders.Values.Count(s => s.Stage == Stage.Library);
        log?.Report($"{zips} zips with shaders, {entries} shader entries -> {shaders.Count} shaders (" +
            $"{string.Join(", ", shaders.Values.GroupBy(s => s.Stage).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}"))}), " +
            $"{shaders.Values.Select(s => s.RootSignature).Distinct().OfType<string>().Count()} embedded root signatures, " +
            $"{shaders.Values.Count(s => s.Stage != Stage.Library && s.RootSignature is null)} shaders without one; " +
            $"{pairs} VS+PS pairs by name, {maps.Count} maps; " +
            $"{libs} ray tracing libraries without a root signature (they need a recording), {shaders.Values.Count(s => s.InlineRayTracing)} tracing rays inline" +
            (pooled > 0 ? $"; {pooled} pairs pooled: their VS doesn't feed their PS" : "") +
            counts.Warnings + (broken > 0 ? $"; {broken} unparseable" : "") +
            $" ({sw.Elapsed.TotalSeconds:F1}s)");

        if (shaders.Count == 0)
            throw new InvalidDataException($"no shader in the zips of {Media}" + counts.Warnings);

        // This is set only after a successful index, so a throw above leaves the previous
        // locations in place.
        located[game.Id] = locs;  // what ReadShaders reads from
        return new(CarvedReader.Sha1Hex(stamps.ToString()), ["D3D12", .. platformOf.Values.Distinct().Order(StringComparer.Ordinal)],
            shaders, maps, carriers.Blobs);
    }

    static string PlatformOf(Dictionary<string, string> platformOf, string[] shas)
        => shas.Select(h => platformOf.GetValueOrDefault(h, "D3D12")).FirstOrDefault(p => p != "D3D12", "D3D12");

    public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s, Action<string, byte[]> sink, CancellationToken ct)
    {
        if (!located.TryGetValue(game.Id, out var locs))
        {
            // Indexing fills located for this game, so the lookup that follows can't miss.
            Index(game, engine, null, ct);
            locs = located[game.Id];
        }
        // By zip: one open per zip rather than one per shader.
        var counts = new Counts();
        foreach (var zipGroup in sha1s.Where(locs.ContainsKey).Select(h => (h, loc: locs[h])).GroupBy(x => x.loc.Zip))
        {
            // Reopened per call
            using var zip = Open(zipGroup.Key, counts, MaxZipEntries);
            if (zip is null) continue;  // doesn't open: left out
            foreach (var (sha1, loc) in zipGroup)
            {
                ct.ThrowIfCancellationRequested();
                if (zip.GetEntry(loc.Entry) is not { } entry) continue;
                var bytes = Read(entry, counts);
                // The bytes are hashed again so that a zip that changed since indexing can't hand
                // back a different shader under this hash.
                if (bytes is not null && Convert.ToHexStringLower(SHA1.HashData(bytes)) == sha1)
                    sink(sha1, bytes);
            }
        }
    }

    /// <summary>A shader's address on disk: which zip, and under what path in it.</summary>
    public sealed record Loc(string Zip, string Entry);
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyDictionary<string, Loc>> located = new();

    static IEnumerable<string> Zips(string dir)
    {
        try
        {
            // in GameFiles.PathOrder, so every run reads the zips in one order.
            return Directory.Exists(dir)
                ? [.. GameFiles.EnumerateFiles(dir, "*.zip", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    .Order(GameFiles.PathOrder)]
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    // By name only: an entry's bytes are checked when it's read.
    static IEnumerable<ZipArchiveEntry> ShaderEntries(ZipArchive a) => a.Entries.Where(e => ShaderName.IsMatch(e.FullName));

    static string Stamp(string rel, string path)
    {
        try { return ContentStamps.Of(rel, new FileInfo(path).FullName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return rel + "|gone\n"; }
    }

    /// <summary>Opened for reading, shared with writers and deleters. Null where the zip doesn't open
    /// or declares more than <paramref name="maxEntries"/> entries; <paramref name="counts"/> says which.</summary>
    static ZipArchive? Open(string path, Counts counts, int maxEntries)
    {
        FileStream? stream = null;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // The count is read off the central directory before ZipArchive reads it,
            // because ZipArchive materialises one entry per record with no cap.
            if (DeclaredEntries(stream, maxEntries) is var declared && declared > maxEntries)
            {
                stream.Dispose();
                counts.Huge++;
                return null;
            }
            stream.Position = 0;
            var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            try
            {
                // The entries are where a malformed header usually surfaces instead
                _ = zip.Entries.Count;
                return zip;
            }
            catch { zip.Dispose(); throw; }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or OverflowException)
        {
            stream?.Dispose();
            counts.Broken++;
            counts.FirstBroken ??= Path.GetFileName(path);
            return null;
        }
    }

    /// <summary>Entries a zip's central directory declares or holds, whichever is more:
    /// the EOCD's count, the ZIP64 end record's count and size, and the records
    /// actually found at either directory offset.</summary>
    internal static long DeclaredEntries(Stream s, long cap = long.MaxValue)
    {
        // Enough for an EOCD with the longest comment, and the ZIP64 locator before it.
        var tail = new byte[(int)Math.Min(s.Length, 65_535 + 22 + 20)];
        // A stream shorter than an EOCD record (22 bytes) has no central directory to count, so it
        // declares 0 entries.
        if (tail.Length < 22) return 0;
        s.Position = s.Length - tail.Length;
        s.ReadExactly(tail);
        // The EOCD starts at most 22 + 65,535 bytes before the end, past the longest comment; an
        // earlier signature would be comment bytes.
        int from = Math.Max(0, tail.Length - 22 - 65_535);
        // The search window ends 22 bytes before the end, plus the 4 signature bytes, so a found
        // EOCD always has its full 22 bytes in the tail. The last match wins, because a comment
        // may hold the signature too.
        int eocd = tail.AsSpan(from, tail.Length - 22 + 4 - from).LastIndexOf("PK\x05\x06"u8);
        if (eocd < 0) return 0;
        eocd += from;   // back to an offset into the tail
        long count = BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(eocd + 10));
        // A count field can understate the records, so the records actually found at the directory
        // offset are counted as well, and the larger number stands.
        count = Math.Max(count, Records(s, BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(eocd + 16)), cap));
        // ZIP64: the locator 20 bytes before the EOCD points at the end record,
        // whose count and directory size are read too.
        if (eocd < 20 || !tail.AsSpan()[(eocd - 20)..].StartsWith("PK\x06\x07"u8)) return count;
        var zip64 = BinaryPrimitives.ReadUInt64LittleEndian(tail.AsSpan(eocd - 12));
        // The end record is 56 bytes; an offset that would read past the stream is ignored rather
        // than followed.
        if (zip64 > (ulong)Math.Max(0, s.Length - 56)) return count;
        var rec = new byte[56];
        s.Position = (long)zip64;
        s.ReadExactly(rec);
        if (!rec.AsSpan().StartsWith("PK\x06\x06"u8)) return count;
        ulong declared = BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(48));
        // A declared offset beyond long.MaxValue can't be a stream position, so only the counts
        // already found stand.
        if (declared <= long.MaxValue)
            count = Math.Max(count, Records(s, (long)declared, cap));
        // The directory size the record declares counts as entries too.
        return Math.Max(count, (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(32)), long.MaxValue));
    }

    /// The records a central directory at <paramref name="at"/> holds, read rather than believed,
    /// counted up to <paramref name="cap"/> + 1 and up to the first that isn't a "PK\x01\x02" record.
    static long Records(Stream s, long at, long cap)
    {
        var cd = new byte[46];
        long n = 0;
        // Counting stops at cap + 1, which is enough to exceed any cap, so a long run of records
        // costs no more than that. Each record is at least 46 bytes.
        for (; n <= cap && at + 46 <= s.Length; n++)
        {
            s.Position = at;
            s.ReadExactly(cd);
            if (!cd.AsSpan().StartsWith("PK\x01\x02"u8)) break;
            // Each record is 46 fixed bytes plus its name, extra field and comment, whose lengths
            // sit at offsets 28, 30 and 32.
            at += 46 + BinaryPrimitives.ReadUInt16LittleEndian(cd.AsSpan(28)) + BinaryPrimitives.ReadUInt16LittleEndian(cd.AsSpan(30)) + BinaryPrimitives.ReadUInt16LittleEndian(cd.AsSpan(32));
        }
        return n;
    }

    /// <summary>Null where it can't be a shader; <paramref name="counts"/> says why, once.</summary>
    static byte[]? Read(ZipArchiveEntry e, Counts counts)
    {
        // The length is in the central directory: an entry too short to be a container,
        // too big to buffer, or encrypted is left out unread.
        var declared = e.Length;
        // Entries under 32 bytes or over 64 MiB (67,108,864 bytes) are skipped, which bounds the
        // buffer below.
        if (declared < 32 || declared > 64 * 1024 * 1024 || e.IsEncrypted)
        {
            counts.Unreadable++;
            return null;
        }
        // The buffer is sized from the central directory's claim,
        // so the stream has to fill it and end right there.
        var bytes = new byte[e.Length];
        try
        {
            using var s = e.Open();
            s.ReadExactly(bytes);
            // A stream that runs longer than the declared length means the central directory lied,
            // so the entry is dropped rather than truncated.
            if (s.ReadByte() != -1) { counts.Unreadable++; return null; }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException
            or ArgumentException or OverflowException)
        {
            counts.Unreadable++;
            return null;
        }
        if (!Dxbc.Valid(bytes)) { counts.NotOne++; return null; }  // named like one, but not one
        return bytes;
    }

    /// Why zips and entries were left out, for the log.
    sealed class Counts
    {
        public int Broken, Huge, Unreadable, NotOne, Capped;
        public string? FirstBroken;

        public string Warnings =>
            (Broken > 0 ? $"; warning: {Broken} zips don't open ({FirstBroken}), left out" : "")
            + (Huge > 0 ? $"; warning: {Huge} zips declare too many entries, left out" : "")
            + (Unreadable > 0 ? $"; {Unreadable} shader entries don't read (encrypted or damaged), left out" : "")
            + (NotOne > 0 ? $"; {NotOne} shader entries aren't one container, left out" : "")
            + (Capped > 0 ? "; warning: too many shader entries, the rest left out" : "");
    }
}
