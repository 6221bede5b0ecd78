namespace BelraRex.Core.CryEngine;

/// One serialized PSO description: its effect, root layout, optional vertex format,
/// render pass and primitive topology.
public sealed record CryPso(string Effect, ulong Layout, ulong? VertexFormat,
    ulong RenderPass, uint Topology);
