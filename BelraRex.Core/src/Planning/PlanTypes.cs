/*
 * Declares immutable records: every RootSigRule member is optional and defaults to null, while
 * ReRule requires its base and size arrays and defaults its flags and counts.
 */
using System.Text.Json.Serialization;

namespace BelraRex.Core.Planning;

public sealed record RootSigRule(
    StockRule? Stock = null,
    string[]? Select = null,
    StagesDesc[]? ByStages = null,
    SamplerSet? StaticSamplers = null,
    ReRule? Re = null,
    uint[][]? Samplers = null);

public sealed record ReRule(
    uint CbvBase,
    uint[] CbvSizes,
    uint[] SrvSizes,
    uint[] UavSizes,
    uint ComputeUavs,
    bool HeapIndexed = false,
    bool DenyMesh = true,
    bool CbvUavAbove = false,
    uint BindlessSpaces = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] uint? OtherCbvBase = null);
