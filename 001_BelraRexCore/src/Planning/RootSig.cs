namespace BelraRex.Core.Planning;

/// <summary>
/// D3D12 root signatures. Only their description is here yet, as the rules files carry it.
/// </summary>
public static partial class RootSig
{
    /// <summary>A root signature's flags and its parameters, each a row of [type, then the row's u32
    /// fields], with the three switches a rule may set: append the ranges to the stock ones, force
    /// version 1.0, restate each range's offset.</summary>
    public sealed record Desc(uint Flags, IReadOnlyList<uint[]> Params, bool AppendRanges = false, bool Version10 = false,
        bool RangeOffsets = false);
}
