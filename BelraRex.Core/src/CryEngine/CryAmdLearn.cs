/*
 * Learns which static sampler candidate each root-signature place (layout, register, space) takes
 * by compiling pipelines with trial root signatures through the Compile and CompileGraphics
 * callbacks and checking whether the resulting cache keys appear in Game. Run first compares
 * pipelines without static samplers built with an extra root-signature flag and without it. It
 * then probes whether sampler states move keys at all. After that it repeats rounds in which an
 * item's unknown places are lent the placement most known places of the same register and space
 * took, or are searched over all candidates. Hits go into Known, Ambiguous and the Fixed callback,
 * leftovers into NoHit and GraphicsNoHit, and every counter into Counts; the static helpers read
 * and write reports and pipeline databases.
 */
namespace BelraRex.Core.CryEngine;

using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BelraRex.Core.Planning;
using static BelraRex.Core.Planning.PsoDb;

/// <summary>
/// Known, Ambiguous, Counts and the other collections are never cleared, so a second Run on the
/// same instance starts from the first run's results.
/// </summary>
public sealed class CryAmdLearn
{
    /// <summary>
    /// The sampler states a search chooses from; Known values and Ambiguous arrays are indices into
    /// this list.
    /// </summary>
    public List<CrySampler> Candidates { get; init; } = CrySampler.Candidates();
    /// <summary>
    /// The state searched places get in a control batch; a candidate's hit is judged against the
    /// keys made under it.
    /// </summary>
    public CrySampler Control { get; init; } = new(0, 5, 5, 5, 0, 1, 1, 0, 0, float.MaxValue);
    /// <summary>
    /// How many items go into one compile call, both for round-0 chunks and for CryHits.Find.
    /// </summary>
    public int BatchSize { get; init; } = 500;
    /// <summary>
    /// How many pipelines with static samplers the probe compiles under each state.
    /// </summary>
    public int ProbeSize { get; init; } = 64;
    /// <summary>
    /// Counters by name, kept sorted by key.
    /// </summary>
    public SortedDictionary<string, long> Counts { get; } = [];
    /// <summary>
    /// Adds n to a counter, starting a missing one at zero.
    /// </summary>
    private void Count(string k, long n = 1) => Counts[k] = Counts.GetValueOrDefault(k) + n;
    // the candidate index fixed for each place
    public Dictionary<Place, int> Known { get; } = [];
    // places whose search was answered by more than one candidate
    public Dictionary<Place, int[]> Ambiguous { get; } = [];
    // no-hit pipelines as (index in the input, places still unknown, hit with the control on those places)
    public List<(int Index, Place[] Statics, bool CtrlGame)> NoHit { get; } = [];
    /// <summary>
    /// Every place that was open in an item some round compiled, whether it hit or not.
    /// </summary>
    public HashSet<Place> Tried { get; } = [];
    // places searched over all candidates
    public HashSet<Place> SearchedAll { get; } = [];
    /// <summary>
    /// Same shape as NoHit for graphics items; Index points into the gfx list given to Run, and
    /// CtrlGame says whether the layout's control batch made a game key outside everyGraphics.
    /// </summary>
    public List<(int Index, Place[] Statics, bool CtrlGame)> GraphicsNoHit { get; } = [];

    /// <summary>
    /// Cs is the string handed to Compile together with each root signature.
    /// </summary>
    public sealed record Pipe(string Cs, CryLayout Layout);
    /// <summary>
    /// Value equality, so a place rebuilt from a layout is the same dictionary key wherever it is
    /// made.
    /// </summary>
    public readonly record struct Place(ulong Layout, uint Register, uint Space);
    /// <summary>
    /// From groups items in graphics round 0.
    /// </summary>
    public sealed record Gfx(
        string Vs, string Ps, CryLayout Layout,
        LayoutElem[] Input, uint Topology, uint[] Rt, uint Dsv,
        string From = "");

    /// <summary>
    /// Callers that count or search places call Distinct on this result.
    /// </summary>
    public static Place[] PlacesOf(CryLayout l)
        => [.. CryRootSig.StaticPlaces(l).Select(p => new Place(l.Id, p.Item1, p.Item2))];

    /// <summary>
    /// Every place of every layout once, ordered by layout id, then space, then register, so the
    /// same layouts always yield the same list and a position in it names one place.
    /// </summary>
    public static List<Place> AllPlaces(IReadOnlyDictionary<ulong, CryLayout> layouts)
        => [.. layouts.Values.SelectMany(PlacesOf).Distinct()
            .OrderBy(p => p.Layout).ThenBy(p => p.Space).ThenBy(p => p.Register)];

    /// <summary>
    /// Builds the static-sampler root signature, asking state for the sampler of each place and
    /// serializing its description with the register, space and visibility CryRootSig supplies.
    /// </summary>
    private byte[] Rs(CryLayout l, Func<Place, CrySampler> state)
        => CryRootSig.Static(l, (reg, space, vis) =>
            state(new(l.Id, reg, space)).Desc(reg, space, vis), out _);

    // the layout's own root signature, with extra flags
    private static byte[] Plain(CryLayout l, uint moreFlags = 0)
    {
        // The with expression leaves d untouched, so only the serialized copy carries the extra
        // flags.
        var d = CryRootSig.Build(l);
        return RootSig.Serialize(d with { Flags = d.Flags | moreFlags }, []);
    }

    private async Task<CryBatch> Batch(IReadOnlyList<(string Cs, byte[] Rs)> psos, CancellationToken ct)
    {
        // Each compile call counts as one process.
        Count("processes");
        var b = await Compile(psos, ct);
        Count("created", b.Created);
        Count("failed", b.Failed);
        // Only a batch that made a key for every pso may narrow everyProcess; an incomplete one
        // would drop keys merely because they weren't made.
        if (!b.Complete(psos.Count))
        {
            Count("incompleteBatches");
        }
        else if (everyProcess is null)
        {
            // The first complete batch seeds the set; later ones intersect it, leaving the keys
            // every complete compute batch made.
            everyProcess = b.Keys;
        }
        else
        {
            everyProcess.IntersectWith(b.Keys);
        }
        return b;
    }

    /// <summary>
    /// Same bookkeeping as Batch under graphics names; it is reached only when CompileGraphics is
    /// set, which the null-forgiving call relies on.
    /// </summary>
    private async Task<CryBatch> GraphicsBatch(
        IReadOnlyList<(Gfx Item, byte[] Rs)> psos, CancellationToken ct)
    {
        Count("graphics.processes");
        var b = await CompileGraphics!(psos, ct);
        Count("graphics.created", b.Created);
        Count("graphics.failed", b.Failed);
        if (!b.Complete(psos.Count))
        {
            Count("graphics.incompleteBatches");
        }
        else if (everyGraphics is null)
        {
            everyGraphics = b.Keys;
        }
        else
        {
            everyGraphics.IntersectWith(b.Keys);
        }
        return b;
    }

    /// <summary>
    /// Null until the first complete batch of that kind; used as the background a game key must lie
    /// outside of to count in the final compute search and in GraphicsLeft.
    /// </summary>
    HashSet<ulong>? everyProcess;
    HashSet<ulong>? everyGraphics;

    /// <summary>
    /// Compiles each (shader, root signature) pair and returns the batch with its keys; every
    /// compute step goes through it.
    /// </summary>
    public required Func<IReadOnlyList<(string Cs, byte[] Rs)>, CancellationToken, Task<CryBatch>> Compile
    {
        get; init;
    }

    // the game's own cache keys
    public required IReadOnlySet<ulong> Game { get; init; }
    /// <summary>
    /// When null, graphics round 0, every graphics round and GraphicsLeft are skipped.
    /// </summary>
    public Func<IReadOnlyList<(Gfx, byte[] Rs)>, CancellationToken, Task<CryBatch>>? CompileGraphics { get; init; }
    public IProgress<string>? Log { get; init; }

    // called for each place a round fixes
    public Action<Place, int>? Fixed { get; init; }

    /// <summary>
    /// Invoked after round 0, after graphics round 0 when it runs, and after every Round call.
    /// </summary>
    public Action? RoundDone { get; init; }

    /// <summary>
    /// Runs round 0, the probe, rounds until neither compute nor graphics changes anything, then
    /// the final no-hit search; an early stop leaves a stopped.* counter saying where. gfx holds
    /// the items for the rounds, gfx0 those for graphics round 0.
    /// </summary>
    public async Task Run(
        IReadOnlyList<Pipe> pipes,
        CancellationToken ct,
        IReadOnlyList<Gfx>? gfx = null,
        IReadOnlyList<Gfx>? gfx0 = null,
        bool round0Only = false)
    {
        // pipelines without static samplers, compiled with the control flag and without it
        var none = pipes.Where(p => PlacesOf(p.Layout).Length == 0).ToList();
        // r0Control holds keys made with flag 64 added, r0 those made without it.
        HashSet<ulong> r0 = [], r0Control = [];
        foreach (var chunk in none.Chunk(BatchSize))
        {
            List<(string, byte[])> r = [.. chunk.Select(p =>
                (p.Cs, Plain(p.Layout, 64)))];
            // The flagged batch goes first; if it is incomplete the chunk is skipped, so its plain
            // batch is never compiled and neither set takes any of its keys.
            var r0c = await Batch(r, ct);
            if (!r0c.Complete(chunk.Length))
            {
                Count("round0.skippedChunks");
                continue;
            }
            r0Control.UnionWith(r0c.Keys);
            r = [.. chunk.Select(p => (p.Cs, Plain(p.Layout)))];
            r0.UnionWith((await Batch(r, ct)).Keys);
        }
        // A hit is a game key the plain root signatures made but the flagged ones didn't, e.g. r0
        // {a, b}, r0Control {b}, Game {a, b} gives 1.
        var r0Hits = r0.Count(k => Game.Contains(k) && !r0Control.Contains(k));
        Count("round0.pipelines", none.Count);
        Count("round0.keys", r0.Count);
        Count("round0.inGame", r0.Count(Game.Contains));
        Count("round0.inGameNotControl", r0Hits);
        Log?.Report($"round 0: {none.Count} compute pipelines without statics, {r0.Count} keys, {r0.Count(Game.Contains)} in the game's cache, {r0Hits} of them not made under the control flag");
        RoundDone?.Invoke();

        if (CompileGraphics is not null && gfx0 is { Count: > 0 })
        {
            await GraphicsRound0(gfx0, ct);
            RoundDone?.Invoke();
        }

        // Stops only when there were pipelines without statics and none of them hit; with no such
        // pipelines the probe still runs.
        if (none.Count > 0 && r0Hits == 0 && !round0Only)
        {
            Count("stopped.round0");
            return;
        }

        var withStatics = pipes.Where(p => PlacesOf(p.Layout).Length != 0).ToList();
        Count("places", withStatics.SelectMany(p => PlacesOf(p.Layout)).Distinct().Count());

        // A probe that saw no kind of key move, or couldn't compile completely, ends the run.
        if (!await Probe(withStatics, ct))
        {
            Count("stopped.probe");
            return;
        }
        if (round0Only)
        {
            Count("stopped.round0Only");
            return;
        }

        // Per item, the shapes already compiled and the position of the guess taken as unknown;
        // they persist across rounds so no shape is compiled twice.
        Dictionary<Pipe, HashSet<string>> tried = [];
        Dictionary<Gfx, HashSet<string>> gTried = [];
        Dictionary<Pipe, int> drop = [];
        Dictionary<Gfx, int> gDrop = [];
        // Only graphics items with static places enter the rounds.
        List<Gfx> gItems = [.. (gfx ?? []).Where(g => PlacesOf(g.Layout).Length != 0)];
        var round = 1;
        while (true)
        {
            var c = await Round(
                "round", round, withStatics, i => i.Layout,
                (xs, rs) => Batch([.. xs.Select(p => (p.Cs, rs(p)))], ct),
                tried, drop, ct);
            var m = CompileGraphics is null ? 0 : await Round(
                "graphics.round", round, gItems, i => i.Layout,
                (xs, rs) => GraphicsBatch([.. xs.Select(i => (i, rs(i)))], ct),
                gTried, gDrop, ct);
            // Round returns places fixed plus items given a new guess to drop, so the loop ends
            // once a round changes neither Known nor drop.
            if (c + m == 0)
            {
                break;
            }
            round++;
        }

        Count("known", Known.Count);
        Count("ambiguous", Ambiguous.Count);
        // looked holds pipelines with a place still unknown; noHit those some round compiled; the
        // rest never qualified for a round.
        var looked = withStatics.Where(p => PlacesOf(p.Layout).Any(x => !Known.ContainsKey(x))).ToList();
        var noHit = looked.Where(tried.ContainsKey).ToList();
        Count("noHit", noHit.Count);
        Count("neverOpen", looked.Count(p => !tried.ContainsKey(p)));
        // A copy, so the Batch calls inside the search below can't change the control set it hands
        // back.
        common = [.. everyProcess ?? []];
        // Recompiles each no-hit pipeline with known places set to their candidates and the
        // control on the rest; c is ignored, and the control call returns common instead of
        // compiling a batch.
        var anyHit = (await CryHits.Find(noHit, async (xs, c) =>
            {
                if (c < 0)
                {
                    return (common, true);
                }
                var b = await Batch([.. xs.Select(p => (p.Cs, Rs(p.Layout,
                    x => Known.TryGetValue(x, out var i) ? Candidates[i] : Control)))], ct);
                return (b.Keys, b.Complete(xs.Count));
            },
            Game, [0], BatchSize, (k, n) => Count($"anyInGame.{k}", n), ct))
            .Select(h => h.Item1).ToHashSet();
        // IndexOf gives the first pipe equal to h, so equal entries in pipes share an index.
        var noHitIx = pipes.ToList();
        foreach (var h in noHit)
        {
            NoHit.Add((noHitIx.IndexOf(h), Unknown(h.Layout), anyHit.Contains(h)));
        }
        if (CompileGraphics is not null)
        {
            await GraphicsLeft(gItems, gfx ?? [], gTried, ct);
        }
    }

    // the places of a layout no round has fixed yet
    private Place[] Unknown(CryLayout l)
        => [.. PlacesOf(l).Distinct().Where(x => !Known.ContainsKey(x))];

    // keys every complete compute batch made, the control for the last search
    private HashSet<ulong> common = [];

    /// <summary>
    /// Records graphics items that rounds compiled but left with unknown places, flagging each by
    /// whether its layout's control batch made a game key outside everyGraphics.
    /// </summary>
    private async Task GraphicsLeft(List<Gfx> gItems, IReadOnlyList<Gfx> gfx,
        Dictionary<Gfx, HashSet<string>> gTried, CancellationToken ct)
    {
        // Only items some round compiled count; those never opened are counted separately below.
        List<Gfx> left = [.. gItems.Where(g => gTried.ContainsKey(g)
            && PlacesOf(g.Layout).Any(x => !Known.ContainsKey(x)))];
        Count("graphics.noHit", left.Count);
        Count("graphics.neverOpen", gItems.Count(g => !gTried.ContainsKey(g)
            && PlacesOf(g.Layout).Any(x => !Known.ContainsKey(x))));

        // Known places keep their candidate, and every other place gets s.
        byte[] With(Gfx g, CrySampler s)
            => Rs(g.Layout, x => Known.TryGetValue(x, out var i) ? Candidates[i] : s);

        // per layout, the control and the first candidate on the places still unknown
        Dictionary<ulong, HashSet<ulong>> controls = [];
        // Items of one layout are compiled together, once with the control and once with the first
        // candidate on their unknown places.
        foreach (var group in left.GroupBy(g => g.Layout.Id))
        {
            var xs = group.ToList();
            var a0 = await GraphicsBatch([.. xs.Select(i => (i, With(i, Control)))], ct);
            var b0 = await GraphicsBatch([.. xs.Select(i => (i, With(i, Candidates[0])))], ct);
            // Only when both batches are complete are their kinds compared and the control keys
            // kept; otherwise the layout gets no entry and its items aren't flagged.
            if (a0.Complete(xs.Count) && b0.Complete(xs.Count))
            {
                foreach (var kind in a0.ByKind.Keys.Union(b0.ByKind.Keys))
                {
                    var f = a0.ByKind.GetValueOrDefault(kind) ?? [];
                    var l = b0.ByKind.GetValueOrDefault(kind) ?? [];
                    Count(f.SetEquals(l) ? $"graphics.moves.{kind}.still" : $"graphics.moves.{kind}.moved");
                }
                controls[group.Key] = a0.Keys;
                continue;
            }
            Count("graphics.moves.incomplete");
        }
        // A layout is flagged when its control keys hold a game key not in everyGraphics; while
        // everyGraphics is null, any game key flags it.
        HashSet<ulong> flagged = [.. controls.Where(c =>
            c.Value.Any(k => Game.Contains(k) && everyGraphics?.Contains(k) != true)).Select(c => c.Key)];

        // Index of each item's first occurrence in gfx; DistinctBy keeps the first, so repeated
        // items don't make ToDictionary throw.
        var index = gfx.Select((g, i) => (g, i)).DistinctBy(x => x.g)
            .ToDictionary(x => x.g, x => x.i);
        foreach (var g in left)
        {
            GraphicsNoHit.Add((index[g], Unknown(g.Layout), flagged.Contains(g.Layout.Id)));
        }
    }

    // the graphics items without static samplers, grouped by where they came from, with the keys
    // of each kind and how many of them are in the game's cache
    private async Task GraphicsRound0(IReadOnlyList<Gfx> items, CancellationToken ct)
    {
        // Groups by From in ordinal order, so counters come out per source.
        foreach (var g in items.GroupBy(i => i.From).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            Dictionary<string, HashSet<ulong>> keys = [];
            foreach (var chunk in g.Chunk(BatchSize))
            {
                var r = await GraphicsBatch(
                    [.. chunk.Select(i => (i, Plain(i.Layout)))], ct);
                // Incomplete batches are counted, but their keys are still merged below.
                if (!r.Complete(chunk.Length))
                {
                    Count("graphics.round0.incompleteBatches");
                }
                foreach (var (kind, ks) in r.ByKind)
                {
                    if (!keys.TryGetValue(kind, out var d)) { keys[kind] = d = []; }
                    d.UnionWith(ks);
                }
            }
            // Each kind is counted per source and added to the totals across sources.
            Count($"graphics.round0.{g.Key}.items", g.Count());
            foreach (var (kind, ks) in keys)
            {
                Count($"graphics.round0.{g.Key}.{kind}.keys", ks.Count);
                Count($"graphics.round0.{g.Key}.{kind}.inGame", ks.Count(Game.Contains));
                // Totals add up group by group, so a key made in two sources counts twice.
                Count($"graphics.round0.{kind}.keys", ks.Count);
                Count($"graphics.round0.{kind}.inGame", ks.Count(Game.Contains));
            }
        }
    }

    // the visibility each static sampler's place is given, empty for sampler tables or when the
    // root signature can't be built
    public static Dictionary<Place, uint> Visibility(CryLayout l)
    {
        var v = new Dictionary<Place, uint>();
        if (l.SamplerTables)
        {
            return v;
        }
        try
        {
            // Static calls back once per place; the callback records the visibility and must still
            // return a description for serialization to go on.
            CryRootSig.Static(l, (reg, space, vis) =>
            {
                v[new(l.Id, reg, space)] = vis;
                // the values don't matter here, only the visibilities
                return CrySampler.Candidates()[0].Desc(reg, space, vis);
            }, out _);
        }
        catch (Exception e) when (e is RootSig.SerializeException or InvalidDataException)
        {
            // A failure partway leaves some places recorded; clearing keeps the result all or
            // nothing.
            v.Clear();
        }
        return v;
    }

    // the first pipelines under the first candidate and the control, whether the samplers move the keys at all
    private async Task<bool> Probe(List<Pipe> pipes, CancellationToken ct)
    {
        // The first ProbeSize pipelines in list order; with none there is nothing to probe and the
        // run goes on.
        var some = pipes.Take(ProbeSize).ToList();
        if (some.Count == 0)
        {
            return true;
        }

        // Every place gets the same state within a batch: a under the first candidate, b under the
        // control.
        var a = await Batch([.. some.Select(p => (p.Cs, Rs(p.Layout, _ => Candidates[0])))], ct);
        var b = await Batch([.. some.Select(p => (p.Cs, Rs(p.Layout, _ => Control)))], ct);
        Count("probe.pipelines", some.Count);
        // An incomplete baseline can't be compared, so the run stops.
        if (!a.Complete(some.Count) || !b.Complete(some.Count))
        {
            Count("probe.incomplete");
            return false;
        }
        // one field at a time, how many keys each change moves
        foreach (var (field, state) in CrySampler.FieldVariants(Candidates[0]))
        {
            // Each variant changes one field of the first candidate; moved counts baseline keys
            // the variant didn't reproduce, and an incomplete variant batch is skipped.
            var c = await Batch([.. some.Select(p => (p.Cs, Rs(p.Layout, _ => state)))], ct);
            if (!c.Complete(some.Count))
            {
                Count($"probe.field.{field}.incomplete");
                continue;
            }
            Count($"probe.field.{field}.moved", a.Keys.Count(k => !c.Keys.Contains(k)));
        }
        var moved = false;
        foreach (var kind in a.ByKind.Keys.Union(b.ByKind.Keys).Order(StringComparer.Ordinal))
        {
            var f = a.ByKind.GetValueOrDefault(kind) ?? [];
            var d = b.ByKind.GetValueOrDefault(kind) ?? [];
            var same = f.Count(d.Contains);
            // A kind moved when its two key sets differ: f 10, d 10, same 10 is still; same 9, or
            // d 11 with same 10, is moved.
            moved |= same < Math.Max(f.Count, d.Count);
            Count($"probe.{kind}.first", f.Count);
            Count($"probe.{kind}.control", d.Count);
            Count($"probe.{kind}.both", same);
            Count($"probe.{kind}.firstInGame", f.Count(Game.Contains));
            Count($"probe.{kind}.controlInGame", d.Count(Game.Contains));
        }
        return moved;
    }

    // searches the candidates for each item, the control batch first; counts the kinds whose keys
    // moved from the control and the kinds a single item's hit landed in
    private Task<List<(T Item, int[] Cands)>> Hitting<T>(
        string prefix, string round, List<T> items,
        Func<T, int, byte[]> rs, int[] cands,
        Func<IReadOnlyList<T>, Func<T, byte[]>, Task<CryBatch>> batch,
        CancellationToken ct)
    {
        // Shared by the callback calls of one Find: the control call sets both, and only the next
        // call reads first.
        HashSet<ulong> control = [];
        Dictionary<string, HashSet<ulong>>? first = null;
        return CryHits.Find(items, async (xs, c) =>
        {
            var b = await batch(xs, x => rs(x, c));
            if (c < 0)
            {
                control = b.Keys;
                // An incomplete control batch leaves first null, so the still/moved comparison is
                // skipped.
                first = b.Complete(xs.Count) ? b.ByKind : null;
            }
            else if (first is not null)
            {
                if (b.Complete(xs.Count))
                {
                    foreach (var k in first.Keys.Union(b.ByKind.Keys).Order(StringComparer.Ordinal))
                    {
                        var f = first.GetValueOrDefault(k) ?? [];
                        var d = b.ByKind.GetValueOrDefault(k) ?? [];
                        Count($"{round}keys.{k}." + (f.SetEquals(d) ? "still" : "moved"));
                    }
                }
                // Only the first candidate batch after the control is compared.
                first = null;
            }
            // A single-item batch shows which kind its hit landed in: a kind counts when it holds
            // a game key the last control batch didn't make.
            if (c >= 0 && xs.Count == 1)
            {
                foreach (var (k, ks) in b.ByKind)
                {
                    if (ks.Any(key => Game.Contains(key) && !control.Contains(key)))
                    {
                        Count($"{prefix}hitKind.{k}");
                    }
                }
            }
            return (b.Keys, b.Complete(xs.Count));
        }, Game, cands, BatchSize, (k, n) => Count($"{prefix}{k}", n), ct);
    }

    // the root signature with the learned samplers, null when a place has none; such places are
    // added to missing
    public static byte[]? LearnedRs(CryLayout l,
        IReadOnlyDictionary<Place, CrySampler> table, ISet<Place> missing)
    {
        // Sampler-table layouts keep their own root signature from CryRootSig.For over a
        // one-layout map; the table isn't consulted and missing isn't touched.
        if (l.SamplerTables)
        {
            return CryRootSig.For(l.Id, new Dictionary<ulong, CryLayout> { [l.Id] = l }).Bytes;
        }
        // Unlearned places are added to missing even though the result is then null, so one pass
        // over all layouts collects every gap.
        var m = PlacesOf(l).Where(p => !table.ContainsKey(p)).ToList();
        missing.UnionWith(m);
        return m.Count <= 0 ? CryRootSig.Static(l, (reg, space, vis) =>
            table[new(l.Id, reg, space)].Desc(reg, space, vis), out _) : null;
    }

    /// <summary>
    /// Picks items whose open places are all lent a guess except at most one, compiles them through
    /// batch, fixes the places of hits and advances the dropped guess of misses.
    /// </summary>
    private async Task<int> Round<T>(
        string tag, int round,
        List<T> items,
        Func<T, CryLayout> layoutOf,
        Func<IReadOnlyList<T>, Func<T, byte[]>, Task<CryBatch>> batch,
        Dictionary<T, HashSet<string>> tried,
        Dictionary<T, int> drop,
        CancellationToken ct)
    {
        // the placement most known places of the same register and space took, ambiguous ones left out
        var guess = Known.Where(k => !Ambiguous.ContainsKey(k.Key))
            .GroupBy(k => (k.Key.Register, k.Key.Space))
            .ToDictionary(g => g.Key, g =>
                g.GroupBy(x => x.Value).OrderByDescending(c => c.Count()).ThenBy(c => c.Key).First().Key);
        // E.g. known places at register 2, space 0 took 3, 3 and 1, so an open place there is
        // guessed 3; on a tie the lower index wins.
        int? Guess(Place x) => guess.TryGetValue((x.Register, x.Space), out var i) ? i : null;

        // Recomputed from Known on each call; Known changes only at the end of the round, so
        // within it the result is stable.
        Place[] Open(T p)
            => [.. CryAmdLearn.PlacesOf(layoutOf(p)).Distinct().Where(x => !Known.ContainsKey(x))];

        Place[] Read(T p) => [.. Open(p).Where(x => Guess(x) is not null)];
        // drop[p] picks which guessed place is taken as unknown this time; a negative or
        // out-of-range value means none.
        Place? UnknownHere(T p)
            => drop.TryGetValue(p, out var d) && d >= 0 && d < Read(p).Length ? Read(p)[d] : null;
        // The place taken as unknown gets no lent placement, so it becomes the searched place.
        int? Lend(T p, Place x)
            => x != UnknownHere(p) ? Guess(x) : null;
        // Lent candidates in place order with ? for unlent, e.g. "3,?,1"; an item is compiled
        // again only under a shape it hasn't been tried with.
        string Shape(T p) => string.Join(',', Open(p).Select(x => Lend(p, x)?.ToString() ?? "?"));
        // the one open place without a lent placement, searched over all candidates
        Place? Searched(T p) => Open(p).Where(y => Lend(p, y) is null).Cast<Place?>().SingleOrDefault();

        // An item qualifies with an open place, at most one of them unlent, and an untried shape;
        // that limit keeps Searched's SingleOrDefault from seeing two and leaves it null when
        // every open place is lent.
        List<T> open = [.. items.Where(p => Open(p) is [_, ..] x
            && x.Count(y => Lend(p, y) is null) <= 1
            && !(tried.GetValueOrDefault(p)?.Contains(Shape(p)) ?? false))];
        if (open.Count == 0)
        {
            return 0;
        }
        foreach (var p in open)
        {
            if (!tried.TryGetValue(p, out var h))
            {
                tried[p] = h = [];
            }
            h.Add(Shape(p));
            Tried.UnionWith(Open(p));
        }

        // Compute counters keep bare names, graphics ones get a prefix.
        var prefix = tag == "round" ? "" : "graphics.";
        Dictionary<Place, int> note = [];
        HashSet<T> hits = [];
        var unguessed = open.Count(p => UnknownHere(p) is not null);
        foreach (var p in open)
        {
            if (Searched(p) is { } s)
            {
                SearchedAll.Add(s);
            }
        }

        CrySampler StateOf(T p, Place x, int c)
        {
            if (Known.TryGetValue(x, out var i))
            {
                return Candidates[i];
            }
            var s = Searched(p);
            // In the control batch (c < 0) the searched place, or every open place when none is
            // searched, gets the control; other lent places keep their guess.
            if (c < 0 && (s is null || x == s))
            {
                return Control;
            }
            // Lend is non-null here, since the open filter leaves only the searched place unlent.
            return x == s ? Candidates[c] : Candidates[Lend(p, x)!.Value];
        }
        byte[] RsFor(T p, int c) => Rs(layoutOf(p), x => StateOf(p, x, c));

        // fixes the searched place to the hit's candidate and the others to their lent placements
        void Hit(T p, int[] cs)
        {
            hits.Add(p);
            var searched = Searched(p);
            if (searched is { } s)
            {
                // Several hitting candidates mark the place ambiguous; it is still fixed to cs[0],
                // and guess building skips it.
                if (cs.Length > 1)
                {
                    Ambiguous[s] = cs;
                }
                // The searched place was a dropped guess and the hit chose another candidate, so
                // the guess was wrong.
                if (s == UnknownHere(p) && cs[0] != Guess(s))
                {
                    Count(prefix + "lendWrong");
                }
            }
            foreach (var x in Open(p))
            {
                var c = x != searched ? Lend(p, x)!.Value : cs[0];
                if (x != searched)
                {
                    Count(prefix + "fixedByWholeGuess");
                }
                // When two items fix the same place differently, the first noted value stays and
                // the clash is counted.
                if (!note.TryAdd(x, c) && note[x] != c)
                {
                    Count(prefix + "conflicts");
                }
            }
        }

        // items whose every open place has a lent placement, tried with those alone
        var whole = open.Where(p => Searched(p) is null).ToList();
        // Whole items use candidate index 0 only: c just marks a non-control batch, since StateOf
        // then gives every open place its lent candidate.
        foreach (var (p, cs) in await Hitting(prefix, $"{tag}{round}.", whole, RsFor, [0], batch, ct))
        {
            Hit(p, cs);
        }
        // The rest search their one unlent place over every candidate index.
        foreach (var (p, cs) in await Hitting(prefix, $"{tag}{round}.",
            [.. open.Except(whole)], RsFor, [.. Enumerable.Range(0, Candidates.Count)], batch, ct))
        {
            Hit(p, cs);
        }
        var guessMisses = 0;
        var round2 = 0;
        // Advances the dropped guess: none yet gives 0, then 1, 2 and so on; at n it becomes -1
        // and stays there, so three guessed places give 0, 1, 2, -1, -1.
        static int Next(Dictionary<T, int> drop, T p, int n)
        {
            var d = drop.TryGetValue(p, out var was) ? was < 0 ? -1 : was + 1 : 0;
            return d >= 0 && d < n ? d : -1;
        }
        foreach (var p in open.Where(p => !hits.Contains(p)))
        {
            var read = Read(p);
            // Items with no lent placement missed on a plain search, so there is no guess to drop.
            if (!read.Any(x => Lend(p, x) is not null))
            {
                continue;
            }
            guessMisses++;
            // only where every open place had a guess, the next one is taken as unknown
            if (Open(p).Length != read.Length)
            {
                continue;
            }
            // A new non-negative drop changes the item's shape, so it qualifies again next round.
            drop[p] = Next(drop, p, read.Length);
            if (drop[p] >= 0)
            {
                round2++;
            }
        }
        // Known is updated only after both searches, so all of this round's items were built from
        // the same guesses.
        foreach (var (x, i) in note)
        {
            Known[x] = i;
            Fixed?.Invoke(x, i);
        }
        Count($"{tag}{round}.open", open.Count);
        Count($"{tag}{round}.hit", hits.Count);
        Count($"{tag}{round}.guessMisses", guessMisses);
        Count($"{tag}{round}.unguessedSearches", unguessed);
        Log?.Report($"{tag} {round}: {open.Count} {(tag == "round" ? "pipelines" : "items")} open ({whole.Count} guessed whole, {unguessed} with a guess taken as unknown), {hits.Count} hit, {note.Count} places fixed, {guessMisses} missed under a guess");
        RoundDone?.Invoke();
        return note.Count + round2;
    }

    /// <summary>
    /// Maps places to merged samplers from report lines: a header line picks which candidate list
    /// indices refer to, each "place P candidate I" line sets places[P], and other lines are
    /// ignored.
    /// </summary>
    public static Dictionary<Place, CrySampler> ReadTable(
        IEnumerable<string> lines, IReadOnlyList<Place> places)
    {
        var candidates = CrySampler.Candidates();
        Dictionary<Place, CrySampler> ones = [];
        foreach (var line in lines)
        {
            Match? m;
            if ((m = Regex.Match(line, @"candidates (\d+), places in all layouts (\d+)")) is { Success: true })
            {
                // The report must count as many places as given, or its indices would name other
                // places.
                if (int.Parse(m.Groups[2].Value) != places.Count)
                {
                    throw new InvalidDataException(
                        $"the report names {m.Groups[2].Value} places, the game has {places.Count}");
                }
                var c = int.Parse(m.Groups[1].Value);
                // The candidate count picks between the merged and unmerged lists; any other count
                // throws.
                candidates = c == candidates.Count ? candidates
                    : c == CrySampler.Unmerged().Count ? CrySampler.Unmerged()
                    : throw new InvalidDataException($"the report names {c} candidates");
                continue;
            }
            // Indices at or past the end skip the line; a later line for the same place overwrites
            // an earlier one.
            if (line.Split(' ') is ["place", var a, "candidate", var b]
                && int.TryParse(a, out var p) && int.TryParse(b, out var i)
                && p < places.Count && i < candidates.Count)
            {
                // Candidates from either list are stored merged.
                ones[places[p]] = CrySampler.Merged(candidates[i]);
            }
        }
        return ones;
    }

    // writes through a temporary file, retrying while another reader still holds the report
    public static bool WriteReport(string path, IEnumerable<string> lines)
    {
        var tmp = path + ".tmp";
        // materialize first, so a retry doesn't enumerate the lines again
        var all = lines.ToList();
        // Five attempts in all: the first four failures sleep 250 ms and retry, the fifth returns
        // false, and other exceptions propagate.
        for (var i = 0; ; i++)
        {
            try
            {
                File.WriteAllLines(tmp, all);
                // The report is replaced by a move rather than rewritten in place.
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && i < 4)
            {
                Thread.Sleep(250);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    // writes an empty database and a generated one holding the shader blobs, the root signatures
    // and the compute pipelines
    public static void WriteBatch(string dir,
        IReadOnlyList<(string Cs, byte[] Rs)> psos, Func<string, byte[]> shader)
    {
        Directory.CreateDirectory(dir);
        // The empty belrarex.db is written next to the generated one, replacing any earlier file.
        File.WriteAllBytes(Path.Combine(dir, "belrarex.db"), []);
        // Records go through a 1 MiB buffer and are written with PsoDb's Write.
        using var f = new BufferedStream(
            File.Create(Path.Combine(dir, "belrarex_gen.db")), 1 << 20);
        // Holds shader keys and root-signature hashes alike, so each blob is written once however
        // many psos share it.
        HashSet<string> seen = [];
        foreach (var (cs, rs) in psos)
        {
            // A root signature is keyed by the hex of its SHA-1, which FromHexString turns back
            // into the blob's leading bytes.
            var k = Hex(System.Security.Cryptography.SHA1.HashData(rs));
            if (seen.Add(cs))
            {
                // cs must be a hex string; its decoded bytes lead the blob, followed by what
                // shader returns for it.
                Write(f, 'B', [.. Convert.FromHexString(cs), .. shader(cs)]);
            }
            if (seen.Add(k))
            {
                Write(f, 'B', [.. Convert.FromHexString(k), .. rs]);
            }
        }
        // Pipelines follow all blobs, one C record per pso, duplicates included.
        foreach (var (cs, rs) in psos)
        {
            Write(f, 'C', Compute(Hex(System.Security.Cryptography.SHA1.HashData(rs)), cs));
        }
    }

    // the same files for graphics pipelines; without a vertex shader no render targets are written
    public static void WriteGraphicsBatch(string dir,
        IReadOnlyList<(string Key, string? Vs, byte[] Ps, LayoutElem[] Input,
            uint Topology, uint[] Rt, uint Dsv)> psos,
        Func<string, byte[]> shader)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "belrarex.db"), []);
        using var f = new BufferedStream(
            File.Create(Path.Combine(dir, "belrarex_gen.db")), 1 << 20);
        HashSet<string> seen = [];
        foreach (var (key, vs, ps, _, _, _, _) in psos)
        {
            var k = Hex(System.Security.Cryptography.SHA1.HashData(ps));
            // The key shader and, when present, the vertex shader each get one blob; OfType drops
            // a null vs.
            foreach (var h in new[] { key, vs }.OfType<string>().Where(seen.Add))
            {
                Write(f, 'B', [.. Convert.FromHexString(h), .. shader(h)]);
            }
            // The Ps bytes are stored under their SHA-1, as a compute root signature is.
            if (seen.Add(k))
            {
                Write(f, 'B', [.. Convert.FromHexString(k), .. ps]);
            }
        }
        foreach (var (key, vs, ps, input, topology, rt, dsv) in psos)
        {
            // Stage 1 is always the key shader, stage 2 the vertex shader when there is one.
            Dictionary<int, string> stages = new() { [1] = key };
            if (vs is not null)
            {
                stages[2] = vs;
            }
            Write(f, 'S', Stream(Hex(System.Security.Cryptography.SHA1.HashData(ps)),
                stages, input, CryStates.TopologyType(topology),
                vs is null ? [] : rt, dsv,
                null, -1, null, null, null));
        }
    }
}
