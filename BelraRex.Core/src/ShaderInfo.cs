namespace BelraRex.Core;

/// <summary>
/// One shader as a reader found it: its stage, signatures and resource bindings, reflected from its
/// container. RootSignature is the SHA1 of the blob that carries the root signature it was built
/// against, or null when it carries none. Written to JSON by the scan journal, so every member
/// round-trips.
/// </summary>
public sealed record ShaderInfo(
    string Sha1,
    Stage Stage,
    IReadOnlyList<SigElement> Inputs,
    IReadOnlyList<SigElement> Outputs,
    IReadOnlyList<Binding> Bindings,
    ResourceCounts Counts,
    string? RootSignature = null,
    bool InlineRayTracing = false);

/// <summary>
/// One element of an input or output signature. SysValue 0 marks a plain (non system-value)
/// element; CompType is the D3D register component type (1 uint, 2 sint, 3 float); Mask is the
/// components declared and ReadMask those the shader reads (0: never read).
/// </summary>
public sealed record SigElement(
    string Semantic,
    int Index,
    uint Register,
    uint SysValue,
    uint CompType,
    byte Mask,
    byte ReadMask);

/// <summary>
/// One resource range a shader binds. Type is the descriptor range type (0 SRV, 1 UAV, 2 CBV,
/// 3 sampler); Count is uint.MaxValue for an unbounded range.
/// </summary>
public sealed record Binding(uint Type, uint Space, uint Register, uint Count);

/// <summary>
/// How many descriptors of each kind a shader binds; Unbounded counts the ranges without an end.
/// </summary>
public sealed record ResourceCounts(int Srvs, int Uavs, int Cbvs, int Samplers, int Unbounded);
