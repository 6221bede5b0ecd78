/*
 * Reads a cached pipeline list out of the engine's shader pak and turns each graphics record into
 * a layout id plus a descriptor of its other fields. It then pairs every layout missing from the
 * shipped set with the shipped layouts whose pipelines carry the same descriptor. Read feeds
 * Parse, which relies on Top to split each record into fields. Resolve groups the pipelines and,
 * for a layout with no descriptor match, may fall back to BestFit, which scores shipped layouts by
 * how many linked shaders Misfit accepts. The resulting twins drive Fits, Rebuilt and
 * RootSignatures, which hand layouts to CryRootSig.
 */
namespace BelraRex.Core.CryEngine;

using System.Buffers.Binary;
using System.IO.Compression;

using BelraRex.Core.Games;

// why: the shipped pipelines come in layout pairs, identical descriptors, different root signture layout ids
public static class CryTwins {
    public const string Entry = "shaders/cache/d3d12/pipelinestatebincache.txt";
    const string Pak = "engine/shadercache.pak";
    /// <summary>
    /// Field ids as Top reads them, a little-endian ushort. The layout field must hold an 8-byte
    /// id, and a record carrying the compute layout field is dropped. The flag and layout fields
    /// are left out of the descriptor, so pipelines that differ only there group together.
    /// </summary>
    const ushort LayoutField = 27867, FlagField = 12079, ComputeLayoutField = 4247;
    /// <summary>
    /// 512 MiB cap on the entry's declared length, checked before the buffer is allocated from it.
    /// </summary>
    const long MaxFile = 512L << 20;
    public static List<CryPipeline> Read(string installDir) {
        var pak = GameFiles.Find(installDir, Pak);
        if (!File.Exists(pak))
            return [];
        // A null from OpenPak leaves entry null through the conditional access, so that case also
        // returns an empty list.
        using var zip = CryEngineReader.OpenPak(installDir, pak);
        var entry = zip?.Entries.FirstOrDefault(x => x.FullName.Equals(Entry, StringComparison.OrdinalIgnoreCase));
        if (entry is null || entry.Length > MaxFile)
            return [];
        var buf = new byte[entry.Length];
        // The caught exception types give the same empty result as a missing pak, so callers never
        // see a partial list from Read.
        try { using var s = entry.Open(); s.ReadExactly(buf); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException) { return []; }
        return Parse(buf);
    }
    public static List<CryPipeline> Parse(ReadOnlySpan<byte> file) {
        var pipelines = new List<CryPipeline>();
        int at = 0;
        // Header reports take header bytes and count body bytes at the current offset. The loop
        // stops at the first header that fails or whose body runs past the end, and everything
        // after that point is ignored.
        while (CryLayouts.Header(file[at..], out var key, out var count, out int take) && at + take + count <= file.Length) {
            var fields = Top(file.Slice(at + take, count));
            // Records whose fields fail to parse, that hold zero or several layout fields, or that
            // hold a compute layout field are skipped whole, but the offset still advances past
            // them.
            if (fields is not null && fields.Count(x => x.F == LayoutField) == 1 && fields.All(x => x.F != ComputeLayoutField)) {
                var layout = fields.First(x => x.F == LayoutField).V;
                if (layout is not null && layout.Length == 8) {
                    var desc = new List<byte>();
                    foreach (var (f, v) in fields) {
                        if (f is FlagField or LayoutField)
                            continue;
                        // Each descriptor entry is the field id low byte first, then the length as
                        // a 4-byte int in the host's byte order, then the value. For example,
                        // field 0x0102 with a 3-byte value gives 02 01 03 00 00 00 on a
                        // little-endian host. Field order is kept, so the same fields in another
                        // order make a different descriptor.
                        desc.AddRange([(byte)f, (byte)(f >> 8)]);
                        desc.AddRange(BitConverter.GetBytes(v.Length));
                        desc.AddRange(v);
                    }
                    pipelines.Add(new(BinaryPrimitives.ReadUInt64LittleEndian(layout), desc.ToArray()));
                }
            }
            at += take + count;
            // A single newline between records is stepped over.
            if (at < file.Length && file[at] == '\n')
                at++;
        }
        return pipelines;
    }
    // why: lengths from 254 on are encoded as ushort(field) byte(254) ushort(length)
    internal static List<(ushort F, byte[] V)> Top(ReadOnlySpan<byte> b) {
        // A marker found within the first 8 bytes drops the bytes before it. Found at 0 or not
        // found, the span is left whole.
        int at = b[..Math.Min(8, b.Length)].IndexOf(CryLayouts.Marker);
        if (at > 0)
            b = b[at..];
        var fields = new List<(ushort, byte[])>();
        int p = 0;
        while (p < b.Length) {
            // A marker at any field boundary is skipped as four bytes and yields no field.
            if (b[p..].StartsWith(CryLayouts.Marker)) {
                p += 4;
                continue;
            }
            // Any truncated field makes the whole record null rather than returning the fields
            // read so far.
            if (b.Length - p < 3)
                return null;
            var f = BinaryPrimitives.ReadUInt16LittleEndian(b[p..]);
            int len = b[p + 2];
            p += 3;
            // For example, bytes 34 12 fe 2c 01 give field 0x1234 with a length of 300.
            if (len == 0xfe) {
                if (b.Length - p < 2)
                    return null;
                len = BinaryPrimitives.ReadUInt16LittleEndian(b[p..]);
                p += 2;
            }
            if (b.Length - p < len)
                return null;
            fields.Add((f, b.Slice(p, len).ToArray()));
            p += len;
        }
        return fields;
    }
    public static Dictionary<ulong, CryTwin> Resolve(IEnumerable<CryPipeline> pipelines, IReadOnlyDictionary<ulong, CryLayout> shipped, Func<ulong, IEnumerable<CryShader>> shaders = null, long fitChecks = 50_000_000, CancellationToken ct = default) {
        // stale counts the pipelines of each layout not in shipped. groups keys on the descriptor
        // as base64 and collects the stale and shipped layouts seen with it.
        var stale = new Dictionary<ulong, int>();
        var groups = new Dictionary<string, (HashSet<ulong> Stale, HashSet<ulong> Shipped)>();
        foreach (var p in pipelines) {
            bool known = shipped.ContainsKey(p.Layout);
            if (!known)
                stale[p.Layout] = stale.GetValueOrDefault(p.Layout) + 1;
            var key = Convert.ToBase64String(p.Desc);
            if (!groups.TryGetValue(key, out var g))
                groups[key] = g = ([], []);
            (known ? g.Shipped : g.Stale).Add(p.Layout);
        }
        // Each stale layout gets a sorted set of the shipped layouts that share one of its
        // descriptors, so twin ids come out in ascending order.
        var twins = stale.Keys.ToDictionary(k => k, _ => new SortedSet<ulong>());
        foreach (var g in groups.Values)
            foreach (var s in g.Stale) {
                var set = twins[s];
                foreach (var x in g.Shipped) {
                    // This is checked before adding, so a set stops at three ids, which is enough
                    // for Twin to report TooManyTwins. Which three are kept depends on the order
                    // the groups are visited.
                    if (set.Count > 2)
                        break;
                    set.Add(x);
                }
            }
        // why: the pipeline bytes don't say which layout object they were built against, so a widening by the patch is told apart by fitting its shaders
        List<CryLayout> buildable = null;
        long checks = 0;
        // Every stale layout gets an entry, with the pipeline count from stale carried into it.
        return stale.ToDictionary(
            u => u.Key,
            u => {
                var t = Twin(u.Key, [.. twins[u.Key]], u.Value);
                IEnumerable<CryShader> all;
                // Shader fitting runs only for a layout with no descriptor twin, and only when the
                // callback exists and returns a non-null sequence.
                if (t.State != CryTwinState.NoTwin || shaders is null || (all = shaders(u.Key)) is null)
                    return t;
                var linked = all.ToArray();
                // The buildable layouts are computed on first use and shared by every later layout
                // that reaches fitting.
                buildable ??= [.. shipped.Values.Where(l => CryRootSig.For(l.Id, shipped).Bytes is not null)];
                // checks is cumulative and never reset, so once the bound is passed every later
                // layout that reaches this point gets the same note. For example, 2,000 shaders
                // against 500 buildable layouts use 1,000,000 of the default 50,000,000.
                if ((checks += (long)linked.Length * buildable.Count) > fitChecks)
                    return t with { Why = "no twin, and fitting its shaders is past the check bound" };
                return BestFit(t, linked, buildable, shipped, ct);
            });
    }
    static CryTwin BestFit(CryTwin t, CryShader[] shaders, List<CryLayout> candidates, IReadOnlyDictionary<ulong, CryLayout> shipped, CancellationToken ct) {
        var scored = candidates.Select(l => {
            // Cancellation is checked once per candidate layout, before its shaders are scored.
            ct.ThrowIfCancellationRequested();
            return (Layout: l, Fit: shaders.Count(s => Misfit(s, l) is null));
        }).ToList();
        // top is the highest number of shaders that any one layout accepts. It is zero when there
        // are no candidates or when none accepts a shader.
        int top = scored.Count == 0 ? 0 : scored.Max(x => x.Fit);
        if (top == 0)
            return t with { Why = "no twin, and no shipped layout fits its shaders" };
        var best = scored.Where(x => x.Fit == top).Select(x => x.Layout).ToList();
        // why: several layouts fit its shaders equally, so the smallest are kept, one per distinct root signature
        int small = best.Min(Size);
        // picks is never empty, because best holds at least one layout. Sorting by id before
        // DistinctBy keeps the lowest id for each distinct signature.
        var picks = best.Where(l => Size(l) == small).OrderBy(l => l.Id).DistinctBy(l => Convert.ToBase64String(CryRootSig.For(l.Id, shipped).Bytes)).Select(l => l.Id).ToArray();
        return picks.Length > 2 ? t with { State = CryTwinState.TooManyTwins, Twins = picks, Why = $"no twin, {picks.Length} layouts fit equally", ByFit = true }
            : t with { State = picks.Length == 1 ? CryTwinState.Twin : CryTwinState.Hedged, Twins = picks, Why = null, ByFit = true };
    }
    /// <summary>
    /// A layout's size is the total number of bindings across all its slots.
    /// </summary>
    static int Size(CryLayout l) => l.Slots.Sum(s => s.Bindings.Length);
    static CryTwin Twin(ulong id, ulong[] t, int n) => t.Length switch {
        0 => new(id, CryTwinState.NoTwin, t, n, "no pipeline with a shipped layout matches its pipelines", false),
        1 => new(id, CryTwinState.Twin, t, n, null, false),
        2 => new(id, CryTwinState.Hedged, t, n, null, false),
        _ => new(id, CryTwinState.TooManyTwins, t, n, "more than two twin layouts", false),
    };
    // why: null unless the chosen twin accepts the shaders
    public static string Fits(CryTwin t, IReadOnlyDictionary<ulong, CryLayout> shipped, IEnumerable<CryShader> shaders) =>
        t.State is CryTwinState.Twin or CryTwinState.Hedged
            ? (shaders is null ? "its shaders aren't linked" : Misfit(shaders, t.Twins.Select(x => shipped[x])))
            : t.Why;
    // why: the layouts a twin would have been given, field for field but for the id
    public static Dictionary<ulong, CryLayout> Rebuilt(IReadOnlyDictionary<ulong, CryTwin> twins, IReadOnlyDictionary<ulong, CryLayout> shipped) => twins.Values.Where(t => t.State == CryTwinState.Twin)
            .ToDictionary(t => t.Id, t => shipped[t.Twins[0]] with { Id = t.Id });
    // why: empty if one of them can't be serialised, with the reason
    public static (List<byte[]> Sigs, string Why) RootSignatures(ulong id, IReadOnlyDictionary<ulong, CryLayout> shipped, IReadOnlyDictionary<ulong, CryTwin> twins, IReadOnlyDictionary<ulong, CryLayout> rebuilt) {
        // A shipped or rebuilt id yields one signature and a hedged twin yields one per twin
        // layout. Anything else returns empty, with the twin's reason when a twin entry exists.
        ulong[] layouts;
        if (shipped.ContainsKey(id) || rebuilt.ContainsKey(id))
            layouts = [id];
        else if (twins.TryGetValue(id, out var t) && t.State == CryTwinState.Hedged && t.Twins.Length > 0)
            layouts = t.Twins;
        else
            return ([], twins.TryGetValue(id, out t) ? $"layout {id:x16}: {t.Why}" : $"layout {id:x16} is neither shipped nor rebuilt");
        var sigs = new List<byte[]>();
        foreach (var l in layouts) {
            var (sig, why) = CryRootSig.For(l, shipped, rebuilt);
            // The first layout that fails discards any signatures already built.
            if (sig is null)
                return ([], why);
            sigs.Add(sig);
        }
        return (sigs, null);
    }
    // why: null if every shader fits every one of the layouts, with the reason for the first that doesn't
    public static string Misfit(IEnumerable<CryShader> shaders, IEnumerable<CryLayout> layouts) {
        // The layouts are materialised once because they are walked again for each shader. Shaders
        // form the outer loop, so the reported misfit is the first failing layout of the first
        // failing shader.
        var all = layouts.ToArray();
        foreach (var s in shaders)
            foreach (var l in all) {
                var why = Misfit(s, l);
                if (why is not null)
                    return $"a {s.Kind switch { 0 => "ps", 1 => "vs", 2 => "gs", 3 => "hs", 4 => "ds", 5 => "cs", var k => $"kind {k}" }} doesn't fit {l.Id:x16}: {why}";
            }
        return null;
    }
    static string Misfit(CryShader s, CryLayout l) {
        // Each shader kind maps to the bit tested against a binding's Stages mask.
        uint stage = s.Kind switch { 0 => 2u, 1 => 1u, 2 => 4u,
            3 => 16u, 4 => 8u, 5 => 32u, _ => 0u };
        if (stage == 0)
            return "not a graphics or compute stage";
        foreach (var (kind, space, s0, s1) in s.Bindings) {
            // t is the register type compared with each binding's Type, and an unmapped resource
            // kind rejects the shader.
            int t = kind switch { 1 => 2, 2 => 0,
                >= 3 and <= 5 => 1, >= 6 and <= 9 => 3, _ => -1 };
            if (t < 0)
                return $"resource type {kind}";
            // The slot used is the first one whose Index equals the binding's space.
            var slot = l.Slots.FirstOrDefault(x => x.Index == space);
            if (slot is null)
                return $"space {space} has no slot";
            var bindings = slot.Bindings;
            if (bindings.Length == 0)
                return $"slot {space} is empty";
            if (!CryRootSig.TypeSorted(slot))
                return $"slot {space} lists its bindings out of type order";
            if (s1 == uint.MaxValue) {
                // why: an unbounded range only fits the fallback table at 0:ffffffff that holds every texture
                if (slot.Kind == 2 && bindings.Length == 1 && bindings[0].Type == 1 && bindings[0].Flags is 1 or 5
                    && s0 == 0 && t == 1) {
                    if ((bindings[0].Stages & stage) == 0)
                        return $"slot {space} hides the stage";
                    continue;
                }
                return $"unbounded t{s0} space {space}";
            }
            // A slot of any kind other than 2 accepts only register 0, with type 1 for slot kind 1
            // and type 0 otherwise. Stage visibility is read from its first binding.
            if (slot.Kind != 2) {
                if (s0 != 0 || s1 != 0 || t != (slot.Kind == 1 ? 1 : 0))
                    return $"register {s0} type {t} in inline slot {space}";
                if ((bindings[0].Stages & stage) == 0)
                    return $"slot {space} hides the stage";
                continue;
            }
            // In a kind-2 slot the register number indexes bindings directly. For example, range 2
            // to 4 in a slot with 4 bindings passes registers 2 and 3, then fails at register 4.
            for (uint r = s0; r <= s1; r++) {
                if (r >= bindings.Length)
                    return $"register {r} past the {bindings.Length} bindings of slot {space}";
                if (bindings[r].Type != t)
                    return $"register {r} of slot {space} is type {bindings[r].Type}, the shader's {t}";
                if ((bindings[r].Stages & stage) == 0)
                    return $"register {r} of slot {space} hides the stage";
            }
        }
        // null means every binding of the shader found a slot of matching type visible to its
        // stage.
        return null;
    }
}
