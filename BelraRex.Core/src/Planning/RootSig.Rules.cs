using System.Buffers.Binary;

namespace BelraRex.Core.Planning;

/// <summary>The root signatures a plan rule builds for a game's pipelines.</summary>
public static partial class RootSig
{
    /// <summary>AMD GPU Services' intrinsics: a UAV at u7 in this space.</summary>
    const uint AgsSpace = Middleware.AmdIntrinsicsSpace, AgsSlot = 7;
    /// <summary>NVAPI's HLSL extension: a UAV at u63, space 0, unless the rule names another slot.</summary>
    const uint NvSlot = 63;

    /// <summary>
    /// The root signature a rule gives a pipeline of these stages: the first inline desc of
    /// <see cref="RootSigRule.ByStages"/> whose conditions hold (its ranges on top of the stock ones
    /// when it says so), else the stock signature. Throws SerializeException when the rule builds
    /// none for them or a shader binds what the stock signature can't cover.
    /// </summary>
    public static Desc Build(PlanRule rule, Dictionary<Stage, ShaderInfo> shaders, bool sm6, uint maxSrvs, bool nvExtension, bool nvidia)
    {
        var r = rule.RootSignature ?? throw new SerializeException($"rule {rule.Id} builds no root signature");
        foreach (var by in r.ByStages ?? [])
        {
            var named = (by.Any ?? []).Select(StageOf).ToList();
            if (by.Any is not null && !named.Any(shaders.ContainsKey)) continue;
            if (by.Dxbc && sm6) continue;
            if (by.BindsNothing && shaders.Where(s => by.Any is null || named.Contains(s.Key)).Any(s => s.Value.Bindings.Count > 0)) continue;
            if (by.Desc is not { } d) break;
            var desc = d.ToDesc();
            if (!desc.AppendRanges || r.Stock is null) return desc;
            var stock = Stock(r.Stock, shaders, maxSrvs, nvExtension, nvidia);
            return stock with { Flags = stock.Flags | desc.Flags, Params = [.. stock.Params, .. desc.Params] };
        }
        return r.Stock is { } s ? Stock(s, shaders, maxSrvs, nvExtension, nvidia)
            : throw new SerializeException($"rule {rule.Id} has no stock root signature for {string.Join('+', shaders.Keys)}");
    }

    /// <summary>
    /// The stock signature, version 1.1 with explicit offsets: per stage the rule lists and the
    /// pipeline has (compute: one set visible to all), a table of <paramref name="maxSrvs"/> SRVs, one
    /// of the CBVs the stage binds, one of the rule's samplers and, for its UAV stages, one of the
    /// UAVs the stage binds; with TablesWhenUsed only the tables the stage binds from. The vendor
    /// extension slots ride along as UAV tables. Stages the pipeline lacks are denied root access.
    /// </summary>
    static Desc Stock(StockRule s, Dictionary<Stage, ShaderInfo> shaders, uint maxSrvs, bool nvExtension, bool nvidia)
    {
        var rows = new List<uint[]>();
        bool compute = shaders.ContainsKey(Stage.Compute);
        var stages = compute ? new List<Stage> { Stage.Compute } : s.Stages.Select(StageOf).Where(shaders.ContainsKey).ToList();
        var uavStages = s.UavStages.Select(StageOf).ToHashSet();
        foreach (var st in shaders.Keys.Where(k => !stages.Contains(k)))
            throw new SerializeException($"the stock root signature has no {st} stage");
        foreach (var st in stages)
        {
            var sh = shaders[st];
            uint vis = Visibility(st);
            foreach (var b in sh.Bindings)
            {
                bool fits = b.Space == 0 && b.Count != uint.MaxValue && b.Type switch
                {
                    0 => b.Register + b.Count <= maxSrvs,
                    1 => uavStages.Contains(st),
                    3 => b.Register + b.Count <= s.MaxSamplers,
                    _ => true,
                };
                if (!fits && !Extension(b, nvExtension, s.Ags)) throw new SerializeException($"{st} binds {b.Type}:{b.Register} space{b.Space} past the stock root signature");
            }
            uint Top(uint type) => sh.Bindings.Where(b => b.Type == type && b.Space == 0 && b.Count != uint.MaxValue)
                .Select(b => b.Register + b.Count).DefaultIfEmpty(0u).Max();
            void Table(uint type, uint count)
            {
                if (count > 0 && (!s.TablesWhenUsed || Top(type) > 0)) rows.Add([0, vis, type, count, 0, 0, 0, 0]);
            }
            Table(0, maxSrvs);
            Table(2, Top(2));
            Table(3, s.MaxSamplers);
            if (uavStages.Contains(st)) Table(1, Top(1));
        }
        if (s.Ags && !nvidia) rows.Add([0, 0, 1, 1, AgsSlot, AgsSpace, 0, 0]);
        if (nvExtension || s.NvExtension && nvidia) rows.Add([0, 0, 1, 1, NvSlot, 0, 0, 0]);
        // The input assembler is allowed, or with LayoutNeedsVertexInput only when the vertex stage reads vertex input.
        bool ia = !s.LayoutNeedsVertexInput || shaders.GetValueOrDefault(Stage.Vertex)?.Inputs.Any(i => i.SysValue == 0) == true;
        uint flags = compute ? 0 : (ia ? 0x1u : 0) | Deny(Stage.Vertex) | Deny(Stage.Hull) | Deny(Stage.Domain) | Deny(Stage.Geometry) | Deny(Stage.Pixel);
        if (s.DenyMesh) flags |= 0x300;
        if (s.HeapFlags) flags |= 0xC00;
        return new(flags, rows, false, false, true);

        uint Deny(Stage st) => shaders.ContainsKey(st) ? 0 : DenyBit(st);
    }

    /// <summary>A UAV a vendor extension's slot answers for.</summary>
    static bool Extension(Binding b, bool nv, bool ags)
        => b.Type == 1 && (nv && b.Register == NvSlot && b.Space == 0 || ags && b.Register == AgsSlot && b.Space == AgsSpace);

    /// <summary>
    /// The SRV table size for a game: the stock rule's, or with GrowSrvs as large as the highest SRV
    /// any indexed shader binds in space 0. Zero when the rule has no stock signature.
    /// </summary>
    public static uint MaxSrvsFor(PlanRule rule, IEnumerable<ShaderInfo> shaders)
    {
        if (rule.RootSignature?.Stock is not { } s) return 0;
        if (!s.GrowSrvs) return s.MaxSrvs;
        return shaders.SelectMany(x => x.Bindings).Where(b => b.Type == 0 && b.Space == 0 && b.Count != uint.MaxValue)
            .Select(b => b.Register + b.Count).Append(s.MaxSrvs).Max();
    }

    /// <summary>
    /// The rule's static samplers as serialized D3D12_STATIC_SAMPLER_DESCs, each row its 13 words;
    /// with <see cref="RootSigRule.StaticSamplers"/> they take consecutive registers from its
    /// register in its space, and a game's anisotropy caps the anisotropic ones. Empty without any.
    /// </summary>
    public static byte[] StaticSamplers(PlanRule rule, EngineInfo engine)
    {
        var rows = rule.RootSignature?.Samplers ?? [];
        var bytes = new byte[52 * rows.Length];
        foreach (var (i, row) in rows.Index())
        {
            if (row.Length != 13) throw new SerializeException($"static sampler {i} of rule {rule.Id} is not 13 words");
            var w = (uint[])row.Clone();
            if (rule.RootSignature!.StaticSamplers is { } at) { w[10] = at.Register + (uint)i; w[11] = at.Space; }
            if (engine.MaxAnisotropy is int a && w[5] > 1) w[5] = Math.Min(w[5], (uint)Math.Max(1, a));
            for (int k = 0; k < 13; k++) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(52 * i + 4 * k), w[k]);
        }
        return bytes;
    }

    /// <summary>A stage named in a rule: its enum name or its short form ("vs", "ps", "cs" …).</summary>
    internal static Stage StageOf(string name) => name.ToLowerInvariant() switch
    {
        "vs" => Stage.Vertex, "ps" => Stage.Pixel, "ds" => Stage.Domain, "hs" => Stage.Hull, "gs" => Stage.Geometry,
        "cs" => Stage.Compute, "as" => Stage.Amplification, "ms" => Stage.Mesh,
        _ => Enum.TryParse<Stage>(name, true, out var s) ? s : throw new InvalidDataException($"no stage {name}"),
    };
}
