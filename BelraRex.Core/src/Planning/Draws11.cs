namespace BelraRex.Core.Planning;

/** replay the recorded draws, and make up draws for the vertex shaders that were never drawn.
    amdvlk keys the PSOs it records on what the vertex shader reads, not what your pipeline
    description says it reads, and a pipeline built the other way is a pipeline it never asks
    for. The layout is resolved against the vertex shader's own interface.
    Not a claim about any other driver. */
public static class Draws11
{
    /* how many layouts are guessed at most for one vertex shader that was never drawn. It is a bound. */
    public const int MaxGuesses = 4;
    public const uint TriangleList = 4;

    /* the layouts the game actually declared. A vertex shader with no layout anywhere in the database, and nothing
       derivable for it, comes back empty and doesn't get a pipeline. */
    public static Result Plan(IEnumerable<PsoDb.Draw11> recorded, Func<string, ShaderInfo?> info, IEnumerable<string> vss)
    {
        var items = new List<PsoDb.Draw11>(); var keys = new HashSet<string>();
        bool add(PsoDb.Draw11 d, ShaderInfo vs)
        { if (keys.Add(AmdKey(d, vs))) { items.Add(d); return true; } return false; }
        var layouts = new Dictionary<string, (List<PsoDb.LayoutElem> Layout, int N)>();
        var drawn = new HashSet<string>();
        int exact = 0, projected = 0, vssProjected = 0;
        foreach (var d in recorded)
        {
            var layout = ExactLayouts.Explicit(d.Layout);
            // An Offset of uint.MaxValue keeps the layout out of the guess pool, but the draw is
            // still replayed with its layout as recorded.
            bool read = layout.All(e => e.Offset != uint.MaxValue);
            if (layout.Count > 0 && read)
            {
                var k = Key(layout);
                // N counts the recorded draws that declared this layout, so a layout seen three
                // times ranks above one seen once.
                layouts[k] = (layout, layouts.TryGetValue(k, out var c) ? c.N + 1 : 1);
            }
            var vs0 = info(d.Vs);
            // Draws whose vertex shader is unknown or isn't a vertex stage are dropped and don't
            // mark that shader as drawn.
            if (vs0 is null || vs0.Stage != Stage.Vertex) continue;
            drawn.Add(d.Vs);
            // Exact counts only draws whose AmdKey was new; a duplicate is dropped without being
            // counted.
            if (add(read ? d with { Layout = ExactLayouts.ReadLayout(layout, vs0) } : d, vs0)) exact++;
        }
        /* Then the vertex shaders that were never drawn get guesses from every layout the game
           declared, ordered by how many draws used it and then by what it is. */
        var layouts2 = layouts.Values.OrderByDescending(c => c.N).ThenBy(c => Key(c.Layout), StringComparer.Ordinal)
            .Select(c => c.Layout).ToList();
        // Distinct and ordinal order keep the plan the same whatever order vss arrives in.
        foreach (var h in vss.Distinct().Where(h => !drawn.Contains(h)).Order(StringComparer.Ordinal))
        {
            var vs = info(h); if (vs is null) continue;
            // A layout doesn't supply system values, so only these inputs have to fit.
            var inputs = vs.Inputs.Where(i => i.SysValue == 0).ToList();
            if (inputs.Count == 0) continue;
            int took = 0;
            foreach (var layout in layouts2.Where(l => Fits(l, inputs)))
            {
                // Only guesses with a new key count toward MaxGuesses, so duplicates don't use up
                // the bound.
                if (add(new PsoDb.Draw11(h, PsoDb.Zero, PsoDb.Zero, PsoDb.Zero, TriangleList, true,
                    ExactLayouts.ReadLayout(layout, vs)), vs))
                    if (++took == MaxGuesses) break;
            }
            projected += took;
            vssProjected += took > 0 ? 1 : 0;
        }
        return new Result(items, exact, projected, vssProjected);
    }

    /* a layout that supplies less than the shader's inputs is a pipeline the linker rejects */
    private static bool Fits(List<PsoDb.LayoutElem> layout, List<SigElement> inputs)
        => inputs.All(i => layout.Any(e => e.Semantic.Equals(i.Semantic, StringComparison.OrdinalIgnoreCase)
            && e.Index == i.Index && ExactLayouts.CompClass(e.Format) == i.CompType));

    /* amdvlk feeds the hash only the inputs the vertex shader reads - SysValue 0 and
       ReadMask nonzero -
       so a layout element the game gave a vertex stream for that shader never reads is the same key
       as one it did not, and a key that differs only in what the pipeline doesn't need keeps
       recording. */
    public static string AmdKey(PsoDb.Draw11 d, ShaderInfo vs)
    {
        var unread = vs.Inputs.Where(i => i.SysValue == 0 && i.ReadMask == 0)
            .Select(i => (i.Semantic.ToUpperInvariant(), i.Index)).ToHashSet();
        return $"{d.Vs}|{d.Gs}|{d.Hs}|{d.Ds}|{d.Topology}|{d.Ps}|"
            + Key(d.Layout.Where(e => !unread.Contains((e.Semantic.ToUpperInvariant(), e.Index))));
    }

    /// <summary>
    /// Elements are sorted, so two layouts listing the same elements in a different order give the
    /// same key.
    /// </summary>
    private static string Key(IEnumerable<PsoDb.LayoutElem> layout)
        => string.Join(';', layout.Select(e => $"{e.Semantic.ToUpperInvariant()}{e.Index}:{e.Format}@{e.Slot}+{e.Offset}/{e.Class}/{e.Step}")
            .Order(StringComparer.Ordinal));

    /* What was planned: `Exact` is the recorded draws kept, `Projected` the guessed draws,
       `VssProjected` the undrawn vertex shaders that got at least one guess. */
    public sealed record Result(List<PsoDb.Draw11> Items, int Exact, int Projected, int VssProjected);
}
