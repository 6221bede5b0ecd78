/*
 * Converts binary pipeline-state cache files into records for a PsoDb database. Each record pairs
 * DXBC shader containers with optional layout and state bytes. Read picks one of three layouts. A
 * record stream is used when the word at offset 28 equals RecordMagic. A compute blob is scanned
 * for containers when the file name contains "D3DCompute". Otherwise the file is read as
 * back-to-back fixed-header graphics records. ToRecording hashes each container with SHA-1 and
 * keeps only pipelines whose every stage is in the ShaderIndex. It builds one root signature per
 * stage set and writes blobs, each before the record that uses it, to a temp file that replaces
 * outDb at the end.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BelraRex.Core.Carved;
using BelraRex.Core.Planning;
namespace BelraRex.Core.Unreal;
public static class PsoDiskCache
{
    /// <summary>
    /// Starts every 12-byte record header in the stream layout; Read also compares it against
    /// offset 28 of the file header to choose that layout.
    /// </summary>
    private const uint RecordMagic = 0x342F3339;
    /// <summary>
    /// Length of the state block kept as Before; GraphicsStream slices it up to byte 376 + 52 =
    /// 428, so the two must agree.
    /// </summary>
    private const int BeforeSize = 428;
    private const int MaxContainer = 64 << 20;
    private const int MaxRecord = 64 << 20;
    /// <summary>
    /// The compute parse is chosen from the file name alone, ignoring case.
    /// </summary>
    private static bool IsCompute(string path)
        => Path.GetFileName(path).Contains("D3DCompute", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True when at least one pipeline parses; max 1 stops after the first, and I/O or access
    /// errors mean false while other exceptions propagate.
    /// </summary>
    public static bool Is(string path)
    {
        try { return Read(path, new(), 1).Any(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Lazily yields pipelines and keeps the file open until enumeration ends, so read errors
    /// surface from MoveNext. rejected counts records whose framing was fine but whose content
    /// failed checks; max clamps the header count.
    /// </summary>
    public static IEnumerable<Pso> Read(string path, StrongBox<int> rejected, uint max = uint.MaxValue)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20);
        byte[] head = new byte[32];
        // Needs a full 32-byte header whose first ushort is 12, else yields nothing.
        if (f.ReadAtLeast(head, head.Length, false) < head.Length
            || BinaryPrimitives.ReadUInt16LittleEndian(head) != 12) yield break;
        uint count = Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4)), max);
        bool compute = IsCompute(path);
        if (BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(28)) == RecordMagic)
        {
            // Rewinding to 28 makes the magic already checked the first record header: magic,
            // length, then four bytes that are never read.
            f.Position = 28;
            byte[] rec = new byte[12];
            for (uint i = 0; i < count && f.ReadAtLeast(rec, 12, false) == 12; i++)
            {
                uint magic = BinaryPrimitives.ReadUInt32LittleEndian(rec);
                uint len = BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(4));
                // The first bad header, a length over 64 MiB or one running past end of file ends
                // the file without counting a rejection.
                if (magic != RecordMagic || len > MaxRecord || len > f.Length - f.Position) yield break;
                byte[] p = new byte[len];
                f.ReadExactly(p);
                // A stream record in a compute file must hold exactly one container of compute
                // kind.
                if ((compute ? OneCs(Containers(p, 0)) : Graphics(p)) is { } c) yield return c with { Stream = true };
                else rejected.Value++;
            }
            yield break;
        }
        // The other two layouts need the ushort at offset 2 to be zero.
        if (BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(2)) != 0) yield break;
        f.Position = 16;
        if (compute)
        {
            if (f.Length > (256 << 20)) yield break;
            // With a max set, at most 4 MiB after the header is read, so a probe of a 10 MiB file
            // with max 1 reads 4 MiB, not 10.
            byte[] blob = new byte[max == uint.MaxValue ? f.Length - 16 : Math.Min(f.Length - 16, 4L << 20)];
            f.ReadExactly(blob);
            // The header count is ignored here; the limit is max, clamped to int.
            using var it = Containers(blob, 0).Take((int)Math.Min(max, (uint)int.MaxValue)).GetEnumerator();
            while (it.MoveNext())
                if (OneCs([it.Current]) is { } p) yield return p;
                else rejected.Value++;
            yield break;
        }
        // Records lie back to back, and a failed parse leaves the stream mid-record, so the first
        // failure ends the file and is not counted as rejected.
        for (uint i = 0; i < count; i++)
            if (OlderGraphics(f) is { } o) yield return o;
            else yield break;
    }
    private static Pso? OneCs(List<byte[]>? containers)
    {
        if (containers?.Count != 1 || Dxbc.Kind(containers[0]) != 5) return null;
        return new Pso([containers[0]], null, null, null);
    }
    /// <summary>
    /// Five stage sizes sit at 24 + 16i, the layout count at 536, elements from 816, then names,
    /// then the containers Layout's end offset points to.
    /// </summary>
    private static Pso? Graphics(byte[] r)
    {
        if (r.Length < 816) return null;
        var (layout, p) = Layout(r, 536, 816);
        if (layout is null || p + 4 > r.Length || !r.AsSpan(p, 4).SequenceEqual("DXBC"u8)) return null;
        byte[][] cs = [.. Containers(r, p)];
        // Nonzero declared sizes must match container lengths as sorted multisets: sizes {0, 1200,
        // 0, 0, 800} need exactly two containers, of 800 and 1200 bytes, in any order.
        if (!Enumerable.Range(0, 5).Select(i => BinaryPrimitives.ReadInt64LittleEndian(r.AsSpan(24 + 16 * i))).Where(n => n != 0).Order()
                .SequenceEqual(cs.Select(c => (long)c.Length).Order())) return null;
        // State offsets below are relative to byte 8 of the record.
        var state = r.AsSpan(8);
        byte[] before = Unpadded(state.Slice(88, BeforeSize));
        var a = new List<byte>();
        // After is 8 + 4 + 32 + 4 + 8 = 56 bytes in this order; GraphicsStream slices it as
        // [0..4], [4..8], [8..44], [44..48] and [48..56].
        foreach (byte v in state.Slice(536, 8)) a.Add(v);
        foreach (byte v in state.Slice(576, 4)) a.Add(v);
        foreach (byte v in state.Slice(544, 32)) a.Add(v);
        foreach (byte v in state.Slice(580, 4)) a.Add(v);
        foreach (byte v in state.Slice(584, 8)) a.Add(v);
        return new(cs, layout, before, [.. a]);
    }
    /// <summary>
    /// Reads from the current position a 776-byte header, 32-byte layout elements, length-prefixed
    /// names, each nonzero-sized container after 8 skipped bytes, then 24 skipped trailing bytes;
    /// null on any failed check.
    /// </summary>
    private static Pso? OlderGraphics(FileStream f)
    {
        byte[] h = new byte[776];
        if (f.ReadAtLeast(h, h.Length, false) < h.Length) return null;
        var state = h.AsSpan(8);
        var longs = Enumerable.Range(0, 5).Select(i => BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(24 + 16 * i))).ToArray();
        // Layout count lies at state offset 560, file offset 568 of the record.
        int layoutCount = BinaryPrimitives.ReadInt32LittleEndian(state[(56 + 504)..]);
        if (BinaryPrimitives.ReadUInt32LittleEndian(state[96..]) != 0
            || BinaryPrimitives.ReadInt64LittleEndian(state[(56 + 584)..]) != 0
            || layoutCount is < 0 or > 32
            || longs.Any(l => l is < 0 or > MaxContainer)) return null;
        byte[] element = new byte[32 * layoutCount];
        if (f.ReadAtLeast(element, element.Length, false) < element.Length) return null;
        var layout = new List<PsoDb.LayoutElem>(layoutCount);
        byte[] nl = new byte[4];
        for (int i = 0; i < layoutCount; i++)
        {
            if (f.ReadAtLeast(nl, 4, false) < 4) return null;
            int n = BinaryPrimitives.ReadInt32LittleEndian(nl);
            // n counts a terminating byte that GetString drops, so n = 9 gives an 8-character
            // name.
            if (n is < 1 or > 64 || f.Length - f.Position < n) return null;
            byte[] name = new byte[n];
            f.ReadExactly(name);
            // Element fields start 8 bytes into each 32-byte element and are passed in offset
            // order 0, 4, 12, 8, 16, 20, the same as in Layout.
            var e = element.AsSpan(32 * i + 8, 24);
            layout.Add(new(Encoding.ASCII.GetString(name, 0, n - 1),
                (int)U(e, 0), U(e, 4), U(e, 12), U(e, 8), U(e, 16), U(e, 20)));
        }
        var containers = new List<byte[]>();
        foreach (long l in longs.Where(l => l > 0))
        {
            if (f.Length - f.Position < 8 + l) return null;
            f.Position += 8;
            byte[] c = new byte[l];
            f.ReadExactly(c);
            // A container must start with DXBC, store at offset 24 a size equal to the declared
            // one, and pass Dxbc.Valid.
            if (l < 32 || !c.AsSpan(0, 4).SequenceEqual("DXBC"u8)
                || BinaryPrimitives.ReadInt32LittleEndian(c.AsSpan(24)) != l
                || !Dxbc.Valid(c)) return null;
            containers.Add(c);
        }
        // The 24 trailing bytes are skipped so the next call starts at the next record.
        if (containers.Count == 0 || f.Length - f.Position < 24) return null;
        f.Position += 24;
        // Same 428-byte Before block as Graphics, here at state offset 120 rather than 88.
        byte[] before = Unpadded(state.Slice(120, BeforeSize));
        var after = new List<byte>();
        foreach (byte v in state.Slice(568, 8)) after.Add(v);
        foreach (byte v in state.Slice(576, 36)) after.Add(v);
        foreach (byte v in state.Slice(612, 4)) after.Add(v);
        foreach (byte v in state.Slice(616, 8)) after.Add(v);
        return new([.. containers], layout, before, [.. after]);
    }
    /// <summary>
    /// Zeroes eight 3-byte runs at 45, 85, …, 325 (8 + 40i + 37) and two bytes at 394, so whatever
    /// they held never reaches any payload.
    /// </summary>
    private static byte[] Unpadded(ReadOnlySpan<byte> before)
    {
        var b = before.ToArray();
        for (int i = 0; i < 8; i++) b.AsSpan(8 + 40 * i + 37, 3).Clear();
        b.AsSpan(394, 2).Clear();
        return b;
    }
    /// <summary>
    /// Scans for "DXBC" and reads the container's own size at +24. A failed candidate advances 4
    /// bytes and the search resumes. An accepted one is copied and skipped whole, so signatures
    /// inside it are never matched.
    /// </summary>
    private static List<byte[]> Containers(byte[] r, int from)
    {
        var list = new List<byte[]>();
        int i = from;
        while (i + 32 <= r.Length)
        {
            int at = r.AsSpan(i).IndexOf("DXBC"u8);
            if (at < 0) break;
            i += at;
            // After IndexOf moves i, fewer than 28 bytes may remain; size 0 then fails the check
            // below.
            int size = i + 28 <= r.Length ? BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(i + 24)) : 0;
            if (size < 32 || size > r.Length - i || !Dxbc.Valid(r.AsSpan(i, size))) { i += 4; continue; }
            list.Add(r.AsSpan(i, size).ToArray());
            i += size;
        }
        return list;
    }
    /// <summary>
    /// In-memory form of the layout OlderGraphics streams; returns the offset just past the last
    /// name, or (null, 0) on bad counts or bounds.
    /// </summary>
    private static (List<PsoDb.LayoutElem>? layout, int end) Layout(byte[] r, int countAt, int at)
    {
        int n = BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(countAt));
        if (n is < 0 or > 32 || at + 32 * n > r.Length) return (null, 0);
        int nl = at + 32 * n;
        var layout = new List<PsoDb.LayoutElem>(n);
        for (int j = 0; j < n; j++)
        {
            if (nl + 4 > r.Length) return (null, 0);
            int nj = BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(nl));
            // Subtracting on the right keeps the bound check from overflowing for a large nj.
            if (nj is < 1 or > 64 || nj > r.Length - nl - 4) return (null, 0);
            string name = Encoding.ASCII.GetString(r, nl + 4, nj - 1);
            nl += 4 + nj;
            var e = r.AsSpan(at + 32 * j + 8, 24);
            layout.Add(new(name, (int)U(e, 0), U(e, 4), U(e, 12), U(e, 8), U(e, 16), U(e, 20)));
        }
        return (layout, nl);
    }
    private static uint U(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
    // ---------------------------------------------------------------- ToRecording
    public sealed record Pso(byte[][] Containers, IReadOnlyList<PsoDb.LayoutElem>? Layout, byte[]? Before, byte[]? After, bool Stream = false);
    public sealed record Written(int Graphics, int Compute, int Rejected, int NotInIndex, int NoRootSignature, int UnreadableFiles);
    public static Written ToRecording(IEnumerable<string> files, ShaderIndex index, EngineInfo engine, PlanRule rule, bool nvidia, string outDb,
        CancellationToken ct = default)
    {
        // Computed once over every indexed shader, not per pipeline.
        uint maxSrvs = RootSig.MaxSrvsFor(rule, index.Shaders.Values);
        bool nvExtension = nvidia && rule.RootSignature?.Stock?.NvExtensionEverywhere == true;
        byte[] samplers = RootSig.StaticSamplers(rule, engine);
        // Maps entries overwrite earlier ones for the same shader, while OtherCopies only fill
        // shaders not yet mapped.
        var platOf = new Dictionary<string, string>();
        foreach (var m in index.Maps)
            foreach (string s in m.Shaders)
                platOf[s] = m.Platform;
        foreach (var m in index.OtherCopies ?? [])
            foreach (string s in m.Shaders)
                platOf.TryAdd(s, m.Platform);
        // blobs holds hashes already written, keys holds record keys already written, and rsBySet
        // caches each stage set's root-signature hash, including null for failures.
        var blobs = new HashSet<string>();
        var keys = new HashSet<string>();
        var rsBySet = new Dictionary<string, string?>();
        int graphics = 0, compute = 0, notInIndex = 0, noRs = 0, unreadable = 0;
        var rejected = new StrongBox<int>();
        string tmp = outDb + ".tmp";
        try
        {
            using
            var f = new BufferedStream(File.Create(tmp), 1 << 20);
            foreach (string path in files)
            {
                using var it = Read(path, rejected).GetEnumerator();
                while (true)
                {
                    // Only MoveNext is guarded: a read error ends this file, keeps the records
                    // already written from it, and moves to the next file.
                    try
                    {
                        if (!it.MoveNext()) break;
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { unreadable++; break; }
                    Pso p = it.Current;
                    // Cancelling throws out of the loop, and the finally block removes the partial
                    // temp file.
                    ct.ThrowIfCancellationRequested();
                    // Sorting by Stage fixes the order of the set string. Unknown kinds are
                    // dropped and repeated kinds overwrite, so both make the count differ below
                    // and land in notInIndex.
                    var stages = new SortedDictionary<Stage, (string Sha, byte[] Bc)>();
                    foreach (byte[] b in p.Containers)
                        if (StageOf(Dxbc.Kind(b)) is { } st)
                            stages[st] = (Convert.ToHexStringLower(SHA1.HashData(b)), b);
                    if (stages.Count != p.Containers.Length
                        || stages.Values.Any(v => !index.Shaders.ContainsKey(v.Sha))) { notInIndex++; continue; }
                    string set = string.Join(',', stages.Select(s => $"{(int)s.Key}:{s.Value.Sha}"));
                    if (!rsBySet.TryGetValue(set, out string? rs))
                    {
                        var shaders = stages.ToDictionary(kv => kv.Key, kv => index.Shaders[kv.Value.Sha]);
                        // The first stage's platform decides SM6 by its first space-separated
                        // word.
                        bool sm6 = platOf.GetValueOrDefault(stages.Values.First().Sha)?.Split(' ')[0] == "PCD3D_SM6";
                        try
                        {
                            byte[] bytes = RootSig.Serialize(RootSig.Build(rule, shaders, sm6, maxSrvs, nvExtension, nvidia), samplers);
                            rs = Convert.ToHexStringLower(SHA1.HashData(bytes));
                            Blob(rs, bytes);
                        }
                        catch (RootSig.SerializeException) { rs = null; }
                        rsBySet[set] = rs;
                    }
                    if (rs is null) { noRs++; continue; }
                    byte[] payload;
                    if (p.Before is { } before && p.After is { } after && p.Layout is { } layout)
                    {
                        // A graphics record carrying a compute-kind container is rejected.
                        if (stages.ContainsKey(Stage.Compute)) { rejected.Value++; continue; }
                        if (p.Stream)
                            payload = GraphicsStream(rs, [ShaOf(Stage.Vertex), ShaOf(Stage.Geometry), ShaOf(Stage.Hull), ShaOf(Stage.Domain), ShaOf(Stage.Pixel)],
                                before, PsoDb.LayoutBytes(layout), after);
                        else
                        {
                            // Non-stream graphics payload: the root-signature hash, five stage
                            // hashes in order Vertex, Pixel, Domain, Hull, Geometry with
                            // PsoDb.Zero for missing stages, then before, layout, after and 8 zero
                            // bytes.
                            using var m = new MemoryStream();
                            m.Write(Convert.FromHexString(rs));
                            foreach (Stage st in (Stage[])[Stage.Vertex, Stage.Pixel, Stage.Domain, Stage.Hull, Stage.Geometry])
                                m.Write(Convert.FromHexString(ShaOf(st)));
                            m.Write(before);
                            m.Write(PsoDb.LayoutBytes(layout));
                            m.Write(after);
                            m.Write(new byte[8]);
                            payload = m.ToArray();
                        }
                    }
                    else if (!stages.TryGetValue(Stage.Compute, out var cs)) { rejected.Value++; continue; }
                    else payload = p.Stream ? ComputeStream(rs, cs.Sha) : PsoDb.Compute(rs, cs.Sha);
                    // Tag 'S' marks stream records, 'C' compute and 'G' graphics.
                    var rec = new PsoDb.Rec(p.Stream ? 'S' : p.Before is null ? 'C' : 'G', payload);
                    try { PsoDb.Check(rec); } catch (InvalidDataException) { rejected.Value++; continue; }
                    // A repeated key is skipped without being counted.
                    if (!keys.Add(rec.Key)) continue;
                    // Stage blobs go out only once the record passed Check, and each hash at most
                    // once.
                    foreach ((string sha, byte[] b) in stages.Values) Blob(sha, b);
                    PsoDb.Write(f, rec.Tag, rec.Payload);
                    if (p.Before is null) compute++; else graphics++;

                    void Blob(string sha, byte[] b)
                    {
                        if (blobs.Add(sha)) PsoDb.WriteBlob(f, sha, b);
                    }

                    string ShaOf(Stage st) => stages.TryGetValue(st, out var v) ? v.Sha : PsoDb.Zero;
                }
            }
            // Closing flushes the buffer before the move replaces outDb; after the move
            // File.Delete finds no temp file, and on failure it removes the partial one.
            f.Close();
            File.Move(tmp, outDb, true);
        }
        finally { File.Delete(tmp); }

        return new(graphics, compute, rejected.Value, notInIndex, noRs, unreadable);
    }
    /// <summary>
    /// Writes a 4-byte little-endian type and the body with no length or alignment.
    /// </summary>
    private static void Sub(MemoryStream s, uint type, ReadOnlySpan<byte> body)
    {
        Span<byte> h = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(h, type);
        s.Write(h);
        s.Write(body);
    }
    internal static byte[] ComputeStream(string rs, string cs)
    {
        using var m = new MemoryStream();
        // Leading int is the subobject count: three follow here.
        m.Write(BitConverter.GetBytes(3));
        Sub(m, 18, NodeMaskOne);
        Sub(m, 0, Convert.FromHexString(rs));
        Sub(m, 6, Convert.FromHexString(cs));
        return m.ToArray();
    }

    internal static byte[] GraphicsStream(string rs, string[] vgHdP, ReadOnlySpan<byte> before,
        ReadOnlySpan<byte> layout, ReadOnlySpan<byte> after)
    {
        using var m = new MemoryStream();
        // Seventeen subobjects follow: seven header and state ones, five shader hashes and five
        // more state slices.
        m.Write(BitConverter.GetBytes(17));
        Sub(m, 18, NodeMaskOne);
        Sub(m, 0, Convert.FromHexString(rs));
        Sub(m, 12, layout);
        Sub(m, 13, after[..4]);
        Sub(m, 14, after.Slice(4, 4));
        // Stage hashes arrive in Vertex, Geometry, Hull, Domain, Pixel order and are paired with
        // types 1, 5, 4, 3, 2.
        foreach ((uint t, string h) in ((uint[])[1, 5, 4, 3, 2]).Zip(vgHdP))
            Sub(m, t, Convert.FromHexString(h));
        // Before is split into [0..328], [328..332], [332..376] and [376..428], the last widened
        // to 56 bytes with four zeros.
        Sub(m, 8, before[..328]);
        Sub(m, 21, [.. before.Slice(376, 52), 0, 0, 0, 0]);
        Sub(m, 16, after.Slice(44, 4));
        Sub(m, 10, before.Slice(332, 44));
        var renderTargets = after[8..44].ToArray();
        // The first word is a count clamped to 8, and entries past it are cleared: a count of 2
        // clears from byte 12, while 8 or more clears nothing.
        renderTargets.AsSpan(4 + 4 * (int)Math.Min(8, BinaryPrimitives.ReadUInt32LittleEndian(renderTargets))).Clear();
        Sub(m, 15, renderTargets);
        Sub(m, 17, after.Slice(48, 8));
        Sub(m, 9, before.Slice(328, 4));
        return m.ToArray();
    }

    /// <summary>
    /// Maps Dxbc.Kind values to stages; any other kind yields null and the container drops out of
    /// the stage set.
    /// </summary>
    private static Stage? StageOf(int kind) => kind switch
    {
        0 => Stage.Pixel, 1 => Stage.Vertex, 2 => Stage.Geometry, 3 => Stage.Hull, 4 => Stage.Domain, 5 => Stage.Compute, _ => null,
    };
    /// <summary>
    /// Shared buffer passed to every stream as a body and never written to.
    /// </summary>
    private static readonly byte[] NodeMaskOne = [1, 0, 0, 0];
}
