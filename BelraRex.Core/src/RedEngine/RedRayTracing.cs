using System.Buffers.Binary;
using BelraRex.Core.Planning;

namespace BelraRex.Core.RedEngine;

/// <summary>REDengine's ray-tracing states ('H' items): one hit group and the root signatures it runs with.</summary>
public static class RedRayTracing
{
    /// <summary>What the state's pipeline is shaped by: the global root signature and the payload,
    /// attribute and recursion limits.</summary>
    public sealed record Shape(string Global, uint Payload, uint Attributes, uint Depth);

    /// <summary>One hit group: its closest-hit and optional any-hit library, its shape and its local root signature.</summary>
    public sealed record Item(string ClosestHit, string? AnyHit, Shape Shape, string Local);

    /// <summary>
    /// An 'H' payload: the closest-hit, any-hit (all zero: none), global and local SHA1s, then u32
    /// payload size, attribute size and recursion depth. Throws ArgumentException for any other length.
    /// </summary>
    public static Item ParseItem(byte[] payload)
    {
        if (payload.Length != 92) throw new ArgumentException("ray-tracing state of the wrong length");
        string At(int i) => PsoDb.Hex(payload.AsSpan(20 * i, 20));
        uint W(int at) => BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(at));
        var any = At(1);
        return new(At(0), any == PsoDb.Zero ? null : any, new(At(2), W(80), W(84), W(88)), At(3));
    }
}
