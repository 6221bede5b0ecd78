namespace BelraRex.Core.CryEngine;

/// A render pass: its render target formats and its depth-stencil format.
public sealed record CryPass(uint[] Rt, uint Dsv);
