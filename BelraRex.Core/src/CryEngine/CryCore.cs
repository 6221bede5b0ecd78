using CUE4Parse.Compression;
using BelraRex.Core.Carved;

namespace BelraRex.Core.CryEngine;

/// <summary>
/// A pipeline identity: its layout and the serialized IA description it was read from.
/// </summary>
public sealed record CryPipeline(ulong Layout, byte[] Desc);

/// <summary>
/// A compiled shader as the two things that decide whether a mod still has its target: the stage,
/// and the resource bindings it consumes. Parsed from the container's DXBC: the RDEF chunk gives
/// constant BUFFERS, not bindings, which is why this reads PSV0 (the chunk that actually carries
/// them) and not RDEF.
/// </summary>
public sealed record CryShader(int Kind, (uint ResType, uint Space, uint Lo, uint Hi)[] Bindings)
{
    /// <summary>
    /// Returns null unless both the stage and the PSV0 bindings parse, so every CryShader carries a
    /// real kind and binding list.
    /// </summary>
    public static CryShader? Of(ReadOnlySpan<byte> container)
    {
        // A negative kind means the container is not a recognised shader, so PSV0 is never read
        // for it.
        int kind = Dxbc.Kind(container);
        // Null bindings, from either a bad kind or an unreadable PSV0 chunk, make Of return null
        // rather than a shader with empty bindings.
        var binds = kind < 0 ? null : Dxbc.PsvBindings(container);
        return binds == null ? null : new CryShader(kind, binds);
    }
}

/// <summary>A container shader's twin on the community's approved list.</summary>
public sealed record CryTwin(ulong Id, CryTwinState State, ulong[] Twins, int Pipelines, string Why,
    bool ByFit = false);
