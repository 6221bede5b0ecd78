namespace BelraRex.Core.Planning;

/// <summary>
/// What plans are made of and how their stages fit together: the rules the planner
/// (<see cref="Default"/>) and the readers share.
/// </summary>
public static class Planner
{
    /// <summary>The planner the program plans its games with: D3D12 and D3D11 ones by
    /// <see cref="D3D12Planner"/>, Vulkan ones through <see cref="Vulkan.VulkanPlan"/>.</summary>
    public static IPlanner Default { get; } = new D3D12Planner();

    /// <summary>
    /// Whether <paramref name="to"/> can follow <paramref name="from"/>: every plain element it reads
    /// (with <paramref name="exact"/>, every plain element it declares) is written by
    /// <paramref name="from"/> under the same semantic and index, in every component read. System
    /// values are the rasterizer's to give and are not matched here.
    /// </summary>
    public static bool Links(ShaderInfo from, ShaderInfo to, bool exact)
        => to.Inputs.Where(i => i.SysValue == 0 && (exact || i.ReadMask != 0)).All(i => from.Outputs.Any(o =>
            o.Semantic.Equals(i.Semantic, StringComparison.OrdinalIgnoreCase) && o.Index == i.Index
            && (o.Mask & (exact ? i.Mask : i.ReadMask)) == (exact ? i.Mask : i.ReadMask)));

    /// <summary>
    /// A signature as text, to compare two: each element's semantic (upper case), index, register,
    /// system value and component type in register order; with <paramref name="full"/> every
    /// element, else only those read.
    /// </summary>
    public static string Sig(IReadOnlyList<SigElement> elements, bool full)
        => string.Join(';', elements.Where(e => full || e.ReadMask != 0)
            .OrderBy(e => e.Register).ThenBy(e => e.Semantic.ToUpperInvariant(), StringComparer.Ordinal).ThenBy(e => e.Index)
            .Select(e => $"{e.Semantic.ToUpperInvariant()}{e.Index}@{e.Register}:{e.SysValue}:{e.CompType}"));

    /// <summary>The records of a plan file's body.</summary>
    public static List<PsoDb.Rec> PlanBody(string planFile) => [.. PlanFile.Read(planFile).Body];

    /// <summary>Whether a plan leaves a record out when ray tracing is off: state objects and ray-tracing items.</summary>
    public static bool LeftOutWithoutRt(PsoDb.Rec r) => PsoDb.IsStateObject(r.Tag) || r.Tag is 'Y' or 'H';

    /// <summary>Whether a plan for a D3D11 game leaves a record out: everything D3D12 builds.</summary>
    public static bool LeftOutOnD3D11(PsoDb.Rec r) => r.Tag is 'C' or 'G' or 'S' or 'P' or 'Y' or 'H' || PsoDb.IsStateObject(r.Tag);

    /// <summary>Whether a record is something to compile, not a blob or a state that goes with one.</summary>
    public static bool IsItem(char tag) => tag is not ('B' or 'N' or 'L' or 'W' or '\0');

    /// <summary>The items a plan's body compiles, each by its key, in plan order.</summary>
    public static IEnumerable<(string Key, PsoDb.Rec R)> PlanInputs(List<PsoDb.Rec> body)
        => body.Where(r => IsItem(r.Tag)).Select(r => (r.Key, r));

    /// <summary>A 'P' payload: the template's key, the root signature, then u32 count and per stage
    /// u32 subobject type and SHA1 (read back by <see cref="PsoDb.ParseItem"/>).</summary>
    public static byte[] Item(string template, string rs, IReadOnlyDictionary<int, string> stages)
        => [.. Convert.FromHexString(template), .. Convert.FromHexString(rs), .. Le((uint)stages.Count),
            .. stages.OrderBy(s => s.Key).SelectMany(s => (byte[])[.. Le((uint)s.Key), .. Convert.FromHexString(s.Value)])];

    static byte[] Le(uint v)
    {
        var b = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        return b;
    }
}
