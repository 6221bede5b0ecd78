using System.Collections;
using BelraRex.Core.Planning;
using static BelraRex.Core.Planning.PsoDb;

namespace BelraRex.Core.CryEngine;

/// <summary>CryEngine's shared vertex layouts: the base streams, the further streams a shader's inputs pull in, and the tangent frame, fitted against a vertex shader's input signature.</summary>
public static class CryVertexLayouts {
    /// <summary>The tangent encoding the vertex writer supplies: signed 16-bit or float.</summary>
    public enum Tangents { Short, Float }

    private const uint F32x4 = 2, F32x3 = 6, F16x4 = 10, Sn16x4 = 13, Si16x4 = 14,
        F32x2 = 16, Un8x4 = 28, F16x2 = 34, F32 = 41;

    /// <summary>Base streams (slot 0) by name.</summary>
    public static readonly (string Name, LayoutElem[] Elems)[] Bases =
    [
        ("P3S_C4B_T2S", [E("POSITION", F16x4, 0, 0), E("COLOR", Un8x4, 8, 0), E("TEXCOORD", F16x2, 12, 0)]),
        ("P3F_C4B_T2F", [E("POSITION", F32x3, 0, 0), E("COLOR", Un8x4, 12, 0), E("TEXCOORD", F32x2, 16, 0)]),
        ("P3S_N4B_C4B_T2S", [E("POSITION", F16x4, 0, 0), E("NORMAL", Un8x4, 8, 0), E("COLOR", Un8x4, 12, 0), E("TEXCOORD", F16x2, 16, 0)]),
        ("P3F_C4B_T2S", [E("POSITION", F32x3, 0, 0), E("COLOR", Un8x4, 12, 0), E("TEXCOORD", F16x2, 16, 0)]),
        ("P2S_N4B_C4B_T1F", [E("POSITION", F16x2, 0, 0), E("NORMAL", Un8x4, 4, 0), E("COLOR", Un8x4, 8, 0), E("TEXCOORD", F32, 12, 0)]),
        ("P3F_C4B_T4B_N3F2", [E("POSITION", F32x3, 0, 0), E("COLOR", Un8x4, 12, 0), E("TEXCOORD", Un8x4, 16, 0), E("AXIS", F32x3, 20, 0), E("AXIS", F32x3, 32, 1)]),
        ("TP3F_C4B_T2F", [E("POSITION", F32x4, 0, 0), E("COLOR", Un8x4, 16, 0), E("TEXCOORD", F32x2, 20, 0)]),
        ("P3F_T3F", [E("POSITION", F32x3, 0, 0), E("TEXCOORD", F32x3, 12, 0)]),
        ("P3F_T2F_T3F", [E("POSITION", F32x3, 0, 0), E("TEXCOORD", F32x2, 12, 0), E("TEXCOORD", F32x3, 20, 1)]),

        // As the engine declares it: COLOR and TEXCOORD read the position's bytes, for depth-pass
        // shaders that take them.
        ("P3F", [E("POSITION", F32x3, 0, 0), E("COLOR", F32x3, 0, 0), E("TEXCOORD", F32x3, 0, 0)]),

        ("Empty", [])];

    /// <summary>
    /// These are the further streams in slots 3, 4, 5 and 15, each pulled in whole by any input it
    /// supplies.
    /// </summary>
    private static readonly LayoutElem[][] OtherStreams =
    [
        [E("BLENDWEIGHT", Un8x4, 0, 0, 3), E("BLENDINDICES", Si16x4, 4, 0, 3)],
        [E("POSITION", F32x3, 0, 3, 4)],
        [E("NORMAL", F32x3, 0, 0, 5)],

        [E("BLENDWEIGHT", F32x2, 0, 1, 15)],
    ];

    public sealed record Fit(int[] Fits, int[] Candidates,
        Dictionary<(int Base, string Vs), List<List<LayoutElem>>> Reads) {
        /// <summary>True when every candidate base that fits the shader reads it the same way.</summary>
        public bool Fixed(string vs) => Candidates
            .Where(c => Reads.ContainsKey((c, vs)))
            .Select(c => string.Join('|', Reads[(c, vs)].Select(r => string.Join(',', r))))
            .Distinct().Count() <= 1;

        /// <summary>True when the set is not empty and every shader in it is fixed.</summary>
        public bool Pinned(IReadOnlyCollection<string> vss)
            => vss.Count > 0 && vss.All(Fixed);
    }

    /// <summary>
    /// Class and step are 0, meaning per-vertex data. Note that index comes before slot.
    /// </summary>
    private static LayoutElem E(string semantic, uint format, int offset, int index = 0, uint slot = 0)
        => new(semantic, index, format, (uint)offset, slot, 0, 0);

    /// <summary>The tangent frame stream (slot 1): TANGENT and BITANGENT, signed 16-bit or float.</summary>
    private static LayoutElem[] TangentStream(Tangents t)
        => t == Tangents.Short ? [E("TANGENT", Sn16x4, 0, 0, 1), E("BITANGENT", Sn16x4, 8, 0, 1)]
        : [E("TANGENT", F32x4, 0, 0, 1), E("BITANGENT", F32x4, 16, 0, 1)];

    /// <summary>A stream (slot 2) holding TANGENT alone.</summary>
    private static LayoutElem[] QTangentStream(Tangents t)
        => [E("TANGENT", t == Tangents.Short ? Sn16x4 : F32x4, 0, 0, 2)];

    /// <summary>
    /// Semantics are compared without regard to case.
    /// </summary>
    private static (string, int) Key(LayoutElem e) => (e.Semantic.ToUpperInvariant(), e.Index);

    /// <summary>A shader's own inputs: one each, and none of the system values the writer provides.</summary>
    private static HashSet<(string, int)> Inputs(ShaderInfo vs)
        => vs.Inputs.Where(i => i.SysValue == 0).Select(i => (i.Semantic.ToUpperInvariant(), i.Index)).ToHashSet();

    public static List<LayoutElem[]> For(LayoutElem[] baseStream, ShaderInfo vs, Tangents tangents = Tangents.Short,
        bool instanced = false) {
        // What the base stream supplies is not needed from any other stream
        var need = Inputs(vs);
        // Keys are removed before instancing, which is fine because Instanced changes only Class
        // and Step, never semantic or index.
        need.ExceptWith(baseStream.Select(Key));
        var b = instanced ? Instanced(baseStream) : baseStream;
        var extra = new List<LayoutElem>();
        // A stream is taken whole once any of its elements is needed, so it can bring in elements
        // the shader never reads. Streams are appended in OtherStreams order.
        foreach (var s in OtherStreams.Where(s => s.Any(e => need.Contains(Key(e))))) {
            extra.AddRange(s);
            need.ExceptWith(s.Select(Key));
        }

        // A TANGENT reader without BITANGENT can take either the whole frame or the TANGENT-only stream
        LayoutElem[][] alternatives = !need.Contains(("TANGENT", 0)) ? [[]]
            : need.Contains(("BITANGENT", 0)) ? [TangentStream(tangents)]
            : [TangentStream(tangents), QTangentStream(tangents)];
        if (need.Contains(("TANGENT", 0))) {
            // TANGENT and BITANGENT are both cleared here, so a TANGENT-only reader is satisfied
            // by either alternative.
            need.ExceptWith(TangentStream(tangents).Select(Key));
        }
        // Any input still needed means no stream here supplies it, so the shader does not fit this
        // base, and the result is empty rather than a partial layout.
        return need.Count > 0
            ? []
            : alternatives.Select(t => b.Concat(extra).Concat(t).ToArray()).ToList();
    }

    /// <summary>Every element switched to per-instance data with a step rate of 1.</summary>
    public static LayoutElem[] Instanced(LayoutElem[] layout)
        => layout.Select(e => { var x = e; x.Class = 1; x.Step = 1; return x; }).ToArray();

    /// <summary>The record as shipped and, where it holds per-instance elements, a copy with their step rate set to 1.</summary>
    public static List<LayoutElem[]> Shipped(LayoutElem[] record)
        => !record.Any(e => e.Class == 1)
            ? [record]
            : [record, record.Select(e => e.Class == 1 ? e with { Step = 1 } : e).ToArray()];

    /// <summary>One candidate layout for a shader: c picks a candidate and one of its two alternatives; a negative c takes the first fitting read with its first element in another format of the same component class.</summary>
    public static LayoutElem[]? Layout(IReadOnlyList<LayoutElem[]> cands, ShaderInfo vs, int c,
        Tangents tangents = Tangents.Short) {
        if (c < 0) {
            // This reads per-vertex only and takes the first alternative of the first candidate
            // that fits.
            var read = cands.Select(b => For(b, vs, tangents)).FirstOrDefault(f => f.Count > 0)?[0];
            if (read == null) return null;
            var layout = ExactLayouts.ReadLayout(read, vs);
            // Returns null both when no layout is read and when the read is empty.
            if (layout is not { Count: >= 1 }) return null;
            var first = layout[0];
            var cls = ExactLayouts.CompClass(first.Format);
            var size = ExactLayouts.FormatSize(first.Format);
            var other = cls switch {
                1 => size == 16 ? 30u : 3u,
                2 => size == 16 ? Si16x4 : 4u,
                _ => size == 16 ? F16x4 : F32x4,
            };
            // Every element whose semantic and index match the first element gets the substituted
            // format, not only the first entry.
            return read.Select(e => Key(e) == Key(first) ? e with { Format = other } : e).ToArray();
        }

        // A non-negative c packs two choices: c / 2 picks the candidate and c % 2 picks the
        // alternative. For example, c = 5 takes cands[2] and its second alternative. That second
        // alternative exists only for a TANGENT reader without BITANGENT. An out-of-range c yields
        // null rather than throwing.
        var fits = c / 2 < cands.Count ? For(cands[c / 2], vs, tangents) : null;
        return fits is { Count: > 0 } && c % 2 < fits.Count ? fits[c % 2] : null;
    }

    /// <summary>Fits each shader against every base: how many shaders each base fits, the bases in descending order of that count, and each fitting shader's distinct reads.</summary>
    public static Fit Of(IReadOnlyList<ShaderInfo> vss, Tangents tangents = Tangents.Short) {
        var fits = new int[Bases.Length];
        var cov = new Dictionary<(int Base, string Vs), List<List<LayoutElem>>>();
        for (var c = 0; c < Bases.Length; c++) {
            foreach (var vs in vss) {
                var r = For(Bases[c].Elems, vs, tangents);
                if (r is { Count: > 0 }) {
                    fits[c]++;
                    // Reads are keyed by Sha1, so a shader listed twice is counted twice in fits
                    // but keeps one entry.
                    cov[(c, vs.Sha1)] = r.Select(f => ExactLayouts.ReadLayout(f, vs)).DistinctBy(r => string.Join(',', r)).ToList();
                }
            }
        }

        // OrderByDescending is stable, so bases with equal counts keep their order in Bases.
        var cand = Enumerable.Range(0, Bases.Length).OrderByDescending(b => fits[b]).ToArray();
        return new Fit(fits, cand, cov);
    }

    /// <summary>A base stream with every other stream and the tangent frame appended, leaving out what the base already holds.</summary>
    public static BelraRex.Core.Planning.PsoDb.LayoutElem[] Full(BelraRex.Core.Planning.PsoDb.LayoutElem[] baseStream,
        Tangents tangents, bool qTangents = false) {
        var have = baseStream.Select(Key).ToHashSet();
        var frame = !qTangents ? TangentStream(tangents)
            : [.. QTangentStream(tangents), .. TangentStream(tangents).Where(e => e.Semantic == "BITANGENT")];
        // HashSet.Add returns false for a key already seen, so the first occurrence wins: the base
        // first, then the other streams, then the frame. A base holding NORMAL therefore drops the
        // slot 5 NORMAL.
        return [.. baseStream, .. OtherStreams.SelectMany(s => s).Concat(frame).Where(e => have.Add(Key(e)))];
    }

    /// <summary>Places each shader of a pool at the layouts that cover its inputs, a layout without a shipped record covering anything. A shader with one such layout is placed there; the rest are several or unfit, and their unshipped, unplaced layouts stay open to them.</summary>
    public static Placement Place(IEnumerable<(IReadOnlyCollection<ulong> Families, IEnumerable<ShaderInfo> Vss)> pools,
        IReadOnlyDictionary<ulong, LayoutElem[]> shipped) {
        var o = new Placement(new(), new(), new(), new(), new());
        var fits = new List<(IReadOnlyCollection<ulong> Families, string Sha1)>();
        foreach (var (families, vss) in pools) {
            foreach (var vs in vss) {
                // A family with no shipped record fits every shader; a shipped record must cover
                // all the shader's inputs.
                var fit = families.Where(f => !shipped.TryGetValue(f, out var m) || Covers(m, vs)).ToList();
                fits.Add((fit, vs.Sha1));
                // Round0 holds only pairs whose family has a shipped record.
                foreach (var f in fit.Where(shipped.ContainsKey))
                    o.Round0.Add((f, vs.Sha1));
                if (fit.Count == 1) {
                    if (!o.Vss.TryGetValue(fit[0], out var set))
                        set = o.Vss[fit[0]] = new HashSet<string>();
                    set.Add(vs.Sha1);
                } else {
                    (fit.Count == 0 ? o.Unfit : o.Several).Add(vs.Sha1);
                }
            }
        }

        var placed = o.Vss.Values.SelectMany(x => x).ToHashSet();
        // A shader placed in one pool leaves Several even if it fitted several families in
        // another.
        o.Several.ExceptWith(placed);
        foreach (var (families, sha1) in fits.Where(x => !placed.Contains(x.Sha1))) {
            // A layout is open only if it has no placed shader and no shipped record.
            foreach (var f in families.Where(f => !o.Vss.ContainsKey(f) && !shipped.ContainsKey(f))) {
                if (!o.Open.TryGetValue(f, out var open))
                    open = o.Open[f] = new HashSet<string>();
                open.Add(sha1);
            }
        }
        return o;
    }

    public sealed record Placement(Dictionary<ulong, HashSet<string>> Vss, HashSet<(ulong, string)> Round0,
        HashSet<string> Several, HashSet<string> Unfit, Dictionary<ulong, HashSet<string>> Open);

    private static bool Covers(LayoutElem[] elems, ShaderInfo vs) => Inputs(vs).IsSubsetOf(elems.Select(Key));
}
