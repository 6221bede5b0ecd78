using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using BelraRex.Core.Planning;
using BelraRex.Core.Swarm;

namespace BelraRex.Core.CryEngine;

// Cry's own load-time state reader. The engine ships every vertex layout,
// render pass and pipeline it will create in its shader cache pak; this reads
// those cache files directly, so the set is known without observing a run.
public static class CryStates
{
    public const string VertexFormatEntry = "shaders/cache/d3d12/vertexformatbincache.txt";
    public const string RenderPassEntry = "shaders/cache/d3d12/renderpassbincache.txt";
    private const string Pak = "engine/shadercache.pak";

    // Bounded per entry: a corrupt header must cost one skipped file, not the process.
    private const long MaxFile = 256L << 20;

    private const ushort Count = 0x1327, SemanticIndex = 0x188B, Slot = 0x3A4E,
        Offset = 0xEB47, Class = 0xEFDE, Format = 0x3653, Step = 0x0E02,
        Semantic = 0x7138, Dsv = 0x7ED5, Effect = 0x602D, Layout = 0x6CDB,
        VertexFormat = 0x1E3C, RenderPass = 0xE3B5, Topology = 0x0E2B;

    // Returns the vertex layouts, the render passes and the pipeline list, or empty ones.
    public static (Dictionary<ulong, PsoDb.LayoutElem[]> Layouts,
                   Dictionary<ulong, CryPass> Passes,
                   List<CryPso> Pipelines) Read(string installDir)
    {
        string path = Path.Combine(installDir, Pak);
        if (!File.Exists(path))
            return (new(), new(), new());
        // Entry accepts a null archive, so an unreadable pak still yields three empty results.
        using var zip = SwarmReader.Open(path, out _);
        return (VertexFormats(Entry(zip, VertexFormatEntry)),
                RenderPasses(Entry(zip, RenderPassEntry)),
                Pipelines(Entry(zip, CryLayouts.PipelineEntry)));
    }

    private static byte[] Entry(ZipArchive? zip, string name)
    {
        var e = zip?.Entries.FirstOrDefault(x => x.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
        // The size is checked before allocating, so an oversized or missing entry yields an empty
        // buffer and the parsers return nothing for it.
        if (e is null || e.Length > MaxFile) return Array.Empty<byte>();
        var buf = new byte[e.Length];
        // ReadExactly throws if the stream ends early, so a truncated entry is also returned as
        // empty.
        try { using var s = e.Open(); s.ReadExactly(buf); return buf; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException)
        { return Array.Empty<byte>(); }
    }

    // Each layout starts with its element count; every element is six 4-byte
    // fields closed by its semantic name.
    public static Dictionary<ulong, PsoDb.LayoutElem[]> VertexFormats(ReadOnlySpan<byte> file)
    {
        var map = new Dictionary<ulong, PsoDb.LayoutElem[]>();
        foreach (var (key, recs) in Records(file))
        {
            if (recs.Count == 0 || recs[0].Item1 != Count || recs[0].Item2.Length != 8) continue;
            ulong count = BinaryPrimitives.ReadUInt64LittleEndian(recs[0].Item2);
            var elems = new List<PsoDb.LayoutElem>();
            var fields = new Dictionary<ushort, uint>();
            bool ok = true;
            foreach (var (id, data) in recs.Skip(1))
            {
                if (id == Semantic)
                {
                    // Exactly six fields must come before each semantic name. TryAdd below rejects
                    // a repeated id, so six entries means each of the six kinds appears once.
                    if (fields.Count != 6) { ok = false; break; }
                    uint cls = fields[Class];
                    // The step value is passed only when the class is 1; for any other class it is
                    // recorded as 0.
                    elems.Add(new PsoDb.LayoutElem(Encoding.ASCII.GetString(data).TrimEnd('\0'),
                        (int)fields[SemanticIndex], fields[Format], fields[Offset], fields[Slot], cls,
                        cls == 1 ? fields[Step] : 0));
                    fields.Clear();
                }
                else if (id is not (Step or SemanticIndex or Format or Slot or Offset or Class)
                         || data.Length != 4
                         || !fields.TryAdd(id, BinaryPrimitives.ReadUInt32LittleEndian(data)))
                {
                    ok = false;
                    break;
                }
            }
            // A layout is kept only when no fields are left after the last semantic and the
            // element count matches. A count of 3 needs exactly three semantic records.
            if (ok && fields.Count == 0 && elems.Count == (long)count)
                map.TryAdd(key, elems.ToArray());
        }
        return map;
    }

    // The four render-target format fields of a render pass.
    private static readonly ushort[] RtFields = { 0x3EFE, 0x3E9F, 0x38AD, 0x394C };

    // A render pass is a flat set of distinct 4-byte fields; trailing empty
    // targets are dropped.
    public static Dictionary<ulong, CryPass> RenderPasses(ReadOnlySpan<byte> file)
    {
        var map = new Dictionary<ulong, CryPass>();
        foreach (var (key, recs) in Records(file))
        {
            if (recs.Any(x => x.Item2.Length != 4)) continue;
            // Duplicate field ids would make ToDictionary throw, so such records are skipped here.
            if (recs.Select(x => x.Item1).Distinct().Count() != recs.Count) continue;
            var d = recs.ToDictionary(x => x.Item1, x => BinaryPrimitives.ReadUInt32LittleEndian(x.Item2));
            if (!RtFields.All(d.ContainsKey) || !d.TryGetValue(Dsv, out uint dsv)) continue;
            var rts = RtFields.Select(x => d[x]).ToList();
            // Only trailing zero targets are removed. For example, [a, 0, b, 0] becomes [a, 0, b],
            // and a pass with all four targets zero keeps none.
            while (rts.Count > 0 && rts[^1] == 0)
                rts.RemoveAt(rts.Count - 1);
            map.TryAdd(key, new CryPass(rts.ToArray(), dsv));
        }
        return map;
    }

    // A pipeline needs exactly one layout, one render pass and one effect name;
    // vertex format and topology are optional.
    public static List<CryPso> Pipelines(ReadOnlySpan<byte> file)
    {
        var list = new List<CryPso>();
        foreach (var (_, recs) in Records(file))
        {
            ulong? One(ushort id)
            {
                var hits = recs.Where(x => x.Item1 == id).ToList();
                return hits is [{ Item2.Length: 8 }] ? BinaryPrimitives.ReadUInt64LittleEndian(hits[0].Item2) : null;
            }
            if (One(Layout) is not { } layout) continue;
            if (One(RenderPass) is not { } pass) continue;
            if (recs.Where(x => x.Item1 == Effect).ToList() is not [var effect]) continue;
            // A vertex format that appears more than once is treated as absent, not as a reason to
            // skip the pipeline.
            ulong? vertexFormat = recs.Count(x => x.Item1 == VertexFormat) != 1 ? null : One(VertexFormat);
            // Topology must be a single 2-byte field; otherwise it is 0.
            uint topo = recs.Where(x => x.Item1 == Topology).ToList() is [{ Item2.Length: 2 } t]
                ? BinaryPrimitives.ReadUInt16LittleEndian(t.Item2)
                : 0u;
            // Effect names are compared case-insensitively downstream, so they are lowercased here
            // after trailing NULs are removed.
            list.Add(new(Encoding.ASCII.GetString(effect.Item2).TrimEnd('\0').ToLowerInvariant(),
                         layout, vertexFormat, pass, topo));
        }
        return list;
    }

    // Primitive topology to its topology type: 0=undefined 1=point 2=line 3=triangle 4=patch.
    public static uint TopologyType(uint topology) =>
        topology switch { 1 => 1, 2 or 3 or 10 or 11 => 2, 4 or 5 or 12 or 13 => 3, >= 33 and <= 64 => 4, _ => 0 };

    // Splits a cache file into keyed records, each a top-level field list; a
    // newline may follow each record.
    private static IEnumerable<(ulong Key, List<(ushort, byte[])> Recs)> Records(ReadOnlySpan<byte> file)
    {
        var list = new List<(ulong, List<(ushort, byte[])>)>();
        int at = 0;
        // Parsing stops at the first header that fails or whose record would run past the end, so
        // everything after a damaged record is dropped, not just that record.
        while (CryLayouts.Header(file.Slice(at), out ulong key, out int len, out int head)
               && at + head + len <= file.Length)
        {
            var recs = CryTwins.Top(file.Slice(at + head, len));
            // A record whose field list cannot be split is skipped, but its length still advances
            // the position.
            if (recs is not null)
                list.Add((key, recs));
            at += head + len;
            // The newline between records is optional; any other byte is left for the next header
            // read.
            if (at < file.Length && file[at] == (byte)'\n')
                at++;
        }
        return list;
    }
}
