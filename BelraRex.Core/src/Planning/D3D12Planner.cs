using System.Security.Cryptography;
using BelraRex.Core.Vulkan;

namespace BelraRex.Core.Planning;

/// <summary>
/// Plans a D3D12 or D3D11 game from its recording and its shader index, and lays a plan out for the
/// warmer. A plan keeps each recorded item whose shaders and root signature can be had, once; with
/// maximum it adds the pipelines the index knows and nobody recorded: compute pipelines, pipelines of
/// the states the index carries, and otherwise items planned from a recorded pipeline of the same
/// stages. Root signatures only the index holds ride in the plan as blobs. Vulkan games are
/// planned by <see cref="VulkanPlan"/>.
/// </summary>
public sealed class D3D12Planner : IPlanner
{
    /// <summary>What the plan file of a game is called in its plan folder.</summary>
    public const string PlanFileName = "plan.bin";

    /// <summary>The work folder's databases: the recorded one (left empty) and the materialized plan.</summary>
    public const string WorkFile = "belrarex.db", GeneratedFile = "belrarex_gen.db";

    public PlanCheck Check(Game game, EngineInfo engine, Recording recording, VendorCaps caps)
    {
        if (engine.Unsupported is { } why) return new(Readiness.Unsupported, why);
        if (VulkanPlan.IsVulkan(engine)) return VulkanPlan.Check(recording);
        return File.Exists(recording.DbPath) && recording.Lazy().Any(r => Planner.IsItem(r.Tag))
            ? new(Readiness.Ready, "planned from a recording")
            : new(Readiness.NeedsRecording, "turn on recording and play for about 5 minutes");
    }

    public Plan Build(Game game, EngineInfo engine, ShaderIndex index, Recording recording, VendorCaps caps, string outDir,
        IProgress<string> log, CancellationToken ct, bool maximum = false, bool rayTracing = true)
    {
        if (VulkanPlan.IsVulkan(engine)) return VulkanPlan.Build(game, recording, caps, outDir, rayTracing, index.ContentHash);
        var recorded = File.Exists(recording.DbPath) ? recording.Lazy().ToList() : [];
        var blobs = new HashSet<string>(index.Shaders.Keys);
        blobs.UnionWith(index.RootSignatures?.Keys ?? []);
        foreach (var r in recorded)
            if (r.Tag == 'B' && r.Payload.Length >= 20) blobs.Add(PsoDb.Hex(r.Payload.AsSpan(0, 20)));
        bool d3d11 = engine.GraphicsApi == "D3D11";
        var kept = new List<PsoDb.Rec>();
        var nv = new List<PsoDb.Rec>();
        var keys = new HashSet<string>();
        int recordedN = 0, generated = 0, d3d11Shaders = 0, templates = 0, draws = 0, stateObjects = 0, collections = 0,
            noShader = 0, noRs = 0, invalid = 0, rt = 0, withoutRt = 0, candidates = 0, skipped = 0, duplicates = 0,
            rtTotal = 0, onD3D11 = 0;
        foreach (var r in recorded)
        {
            ct.ThrowIfCancellationRequested();
            if (r.Tag == 'N') { if (keys.Add(r.Key)) nv.Add(r); continue; }
            if (!Planner.IsItem(r.Tag)) continue;
            if (!keys.Add(r.Key)) { duplicates++; continue; }
            if (Planner.LeftOutWithoutRt(r)) rtTotal++;
            if (!rayTracing && Planner.LeftOutWithoutRt(r)) { withoutRt++; continue; }
            if (d3d11 && Planner.LeftOutOnD3D11(r)) { onD3D11++; continue; }
            HashSet<string> refs;
            try
            {
                if (r.Tag is 'C' or 'G' or 'S' or 'P') PsoDb.Check(r);
                refs = r.Tag == 'M' ? [] : Rehydrate.References([r]);
            }
            catch (Exception e) when (e is InvalidDataException or ArgumentException or KeyNotFoundException
                or IndexOutOfRangeException or OverflowException) { invalid++; continue; }
            if (r.Tag is 'C' or 'G' or 'S' && !blobs.Contains(PsoDb.Parse(r).Rs)) { noRs++; continue; }
            if (!refs.IsSubsetOf(blobs)) { noShader++; continue; }
            switch (r.Tag)
            {
                case 'A' or 'R': stateObjects++; rt++; break;
                case 'Y' or 'H': collections++; rt++; break;
                case '3' or 'D': draws++; break;
                case '1' or '2': d3d11Shaders++; break;
                default: recordedN++; break;
            }
            kept.Add(r);
        }

        // Root signatures only the index carries go into the plan, for the items that name them.
        var carried = new Dictionary<string, byte[]>();
        if (maximum && !d3d11)
            foreach (var map in index.Maps.Where(m => m.IsPipeline && m.Platform == engine.GraphicsApi))
            {
                ct.ThrowIfCancellationRequested();
                candidates++;
                var made = Generate(map, index, kept, blobs);
                if (made.Count == 0) { skipped++; continue; }
                foreach (var m in made)
                    if (!keys.Add(m.Key)) duplicates++;
                    else
                    {
                        kept.Add(m);
                        generated++;
                        if (m.Tag == 'P') templates++;
                        if (index.RootSignatures?.GetValueOrDefault(map.RootSignature!) is { } rs) carried[map.RootSignature!] = rs;
                    }
            }

        var stats = new PlanStats(recordedN, generated, 0, d3d11Shaders, maximum, templates, draws, stateObjects, collections,
            noShader, noRs, invalid, rt, withoutRt, candidates, skipped, duplicates, rtTotal, null, null, null, null, 0, onD3D11, null);
        var plan = new Plan(game.Id, index.ContentHash, engine.GraphicsApi, caps.Profile, stats, Path.Combine(outDir, PlanFileName));
        PlanFile.Write(plan, carried.Select(c => new PsoDb.Rec('B', [.. Convert.FromHexString(c.Key), .. c.Value]))
            .Concat(kept).Concat(nv));
        log.Report($"plan: {recordedN} recorded, {generated} generated ({templates} from templates), {stateObjects + collections} ray-tracing, "
            + $"{draws + d3d11Shaders} D3D11; left out {noShader} without shaders, {noRs} without root signature, {invalid} unreadable"
            + (withoutRt > 0 ? $", {withoutRt} needing ray tracing" : "") + (onD3D11 > 0 ? $", {onD3D11} D3D12 items of a D3D11 game" : ""));
        return plan;
    }

    /// <summary>
    /// The pipelines one indexed map gives: a compute pipeline, one pipeline-state stream per state
    /// the map carries, or else an item planned from the first kept recorded pipeline of the same
    /// stages. None when a shader or the root signature is unknown, or nothing fits.
    /// </summary>
    static List<PsoDb.Rec> Generate(ShaderMap map, ShaderIndex index, List<PsoDb.Rec> kept, HashSet<string> blobs)
    {
        if (map.RootSignature is not { } rs || !blobs.Contains(rs)
            || map.Shaders.Any(s => !index.Shaders.ContainsKey(s))) return [];
        var stages = new Dictionary<int, string>();
        foreach (var s in map.Shaders)
            if (!stages.TryAdd((int)index.Shaders[s].Stage, s)) return [];
        if (stages.ContainsKey((int)Stage.Compute))
            return stages.Count == 1 ? [new('C', PsoDb.Compute(rs, stages[(int)Stage.Compute]))] : [];
        if (map.States is { Count: > 0 } states)
            return [.. states.Select(st => new PsoDb.Rec('S', PsoDb.Stream(rs, stages, st.Layout, st.Topology, [.. st.Rt], st.Dsv,
                null, -1, null, null, null)))];
        var template = kept.FirstOrDefault(r => r.Tag is 'G' or 'S' && PsoDb.Parse(r).Stages.Keys.Order().SequenceEqual(stages.Keys.Order()));
        return template is null ? [] : [new('P', Planner.Item(template.Key, rs, stages))];
    }

    public void Materialize(Plan plan, Game game, EngineInfo engine, IEngineReader reader, Recording recording, string workDir,
        CancellationToken ct)
    {
        if (plan.Platform == VulkanPlan.Platform) { VulkanPlan.Materialize(plan, recording, workDir); return; }
        Directory.CreateDirectory(workDir);
        var body = Planner.PlanBody(plan.FilePath);
        var items = body.Where(r => r.Tag != 'B').ToList();
        var need = Rehydrate.References(items.Where(r => Planner.IsItem(r.Tag))
            .Select(r => r.Tag == 'M' ? MiddlewarePacks.Unwrap(r).Inner : r));
        // Blobs come from the plan, then the recording, then the game.
        var have = new Dictionary<string, byte[]>();
        foreach (var b in body.Where(r => r.Tag == 'B' && r.Payload.Length >= 20))
            if (need.Contains(PsoDb.Hex(b.Payload.AsSpan(0, 20)))) have.TryAdd(PsoDb.Hex(b.Payload.AsSpan(0, 20)), b.Payload);
        if (!need.IsSubsetOf(have.Keys) && File.Exists(recording.DbPath))
            foreach (var b in recording.Lazy().Where(r => r.Tag == 'B' && r.Payload.Length >= 20))
                if (PsoDb.Hex(b.Payload.AsSpan(0, 20)) is var h && need.Contains(h)) have.TryAdd(h, b.Payload);
        var missing = need.Where(h => !have.ContainsKey(h)).ToHashSet();
        if (missing.Count > 0)
            reader.ReadShaders(game, engine, missing, (sha, bytes) =>
            {
                // Only bytes that hash to the name asked for are taken.
                if (PsoDb.Hex(SHA1.HashData(bytes)) == sha)
                    lock (have) have.TryAdd(sha, [.. Convert.FromHexString(sha), .. bytes]);
            }, ct);
        ct.ThrowIfCancellationRequested();

        // An item goes to the warmer only with every blob it reads.
        int left = 0;
        var ready = new List<PsoDb.Rec>();
        foreach (var r in items)
        {
            var inner = r.Tag == 'M' ? MiddlewarePacks.Unwrap(r).Inner : r;
            if (Planner.IsItem(r.Tag) && !Rehydrate.References([inner]).All(have.ContainsKey)) { left++; continue; }
            ready.Add(r);
        }
        File.WriteAllBytes(Path.Combine(workDir, WorkFile), []);
        var gen = Path.Combine(workDir, GeneratedFile);
        var tmp = gen + ".tmp";
        try
        {
            using (var f = new BufferedStream(File.Create(tmp), 1 << 20))
            {
                // Blobs first, so every item finds what it reads already written.
                foreach (var h in need.Where(have.ContainsKey).Order(StringComparer.Ordinal)) PsoDb.Write(f, 'B', have[h]);
                foreach (var r in ready) PsoDb.Write(f, r.Tag, r.Payload);
            }
            File.Move(tmp, gen, overwrite: true);
        }
        finally { File.Delete(tmp); }
        File.WriteAllText(Path.Combine(workDir, "skipped.txt"), $"{left} {need.Count(h => !have.ContainsKey(h))}");
    }
}
