using System.Text.Json.Serialization;

namespace BelraRex.Core.Planning;

/// <summary>Per-game stock-pipeline rule: the stages it covers, SRV and sampler limits, UAV stages and
/// the switches for extensions and flags.</summary>
public sealed record StockRule(
    string[] Stages, uint MaxSrvs, uint MaxSamplers, string[] UavStages, bool TablesWhenUsed = false,
    bool LayoutNeedsVertexInput = false, bool GrowSrvs = false, bool Ags = false, bool RootConstants = false,
    bool Diagnostic = false, bool HeapFlags = false, bool NvExtension = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool DenyMesh = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool NvExtensionEverywhere = false);

/// <summary>A predicate's desc source.</summary>
/// <param name="Desc">Inline root signature.</param>
/// <param name="Any">Stages whose stock root signature is used.</param>
/// <param name="BindsNothing">The desc applies only where the stage binds nothing.</param>
/// <param name="Dxbc">The desc applies only to DXBC-built pipelines.</param>
public sealed record StagesDesc(
    DescData? Desc = null, string[]? Any = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool BindsNothing = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Dxbc = false)
{
    /// <summary>True when the desc is conditional on <see cref="BindsNothing"/> or <see cref="Dxbc"/>.</summary>
    internal bool Predicated => BindsNothing || Dxbc;
}

/// <summary>An inline root signature as raw rows.</summary>
/// <param name="Flags">Stock flag word.</param>
/// <param name="Rows">Each entry is a row as [type, then the row's u32 fields].</param>
/// <param name="AppendRanges">Append the ranges on top of the stock ones.</param>
/// <param name="Version10">Force version 1.0.</param>
/// <param name="RangeOffsets">Restate each range's offset.</param>
public sealed record DescData(
    uint Flags, uint[][] Rows,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool AppendRanges = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Version10 = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool RangeOffsets = false)
{
    /// <summary>
    /// The spread copies the outer row list into a new collection, so adding or swapping rows on
    /// the result leaves this record's Rows unchanged. Each inner uint[] row is still the same
    /// array, so writing into a row's fields shows up on both sides. The three switches pass
    /// through unchanged. Switches left out of the JSON read back as false, so a desc converts the
    /// same way before and after a round trip.
    /// </summary>
    public RootSig.Desc ToDesc() => new(Flags, [.. Rows], AppendRanges, Version10, RangeOffsets);
}

/// <summary>One static sampler's binding.</summary>
/// <param name="Register">Slot the shader declares.</param>
/// <param name="Space">HLSL space its declaration sits in.</param>
public sealed record SamplerSet(uint Register, uint Space);
