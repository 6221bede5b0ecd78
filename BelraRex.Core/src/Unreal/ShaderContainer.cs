using System.Buffers.Binary;
using System.Text;
using BelraRex.Core.Carved;

namespace BelraRex.Core.Unreal;

/// <summary>
/// Reflects one DXBC or DXIL shader container into a <see cref="ShaderInfo"/>: its stage, its
/// input and output signatures (ISG1/OSG1, or ISGN/OSGN/OSG5 for DXBC bytecode), its resource
/// bindings (PSV0, or RDEF for DXBC bytecode), whether it carries its own root signature (RTS0)
/// and whether it traces rays inline.
/// </summary>
public static class ShaderContainer
{
    /// <summary>
    /// Null when the container holds no shader (a root signature on its own). A container that
    /// doesn't hold together, or a signature or binding table running past its part, throws
    /// <see cref="ArgumentException"/> or <see cref="IndexOutOfRangeException"/>. Without
    /// <paramref name="counts"/> the counts are those of the bindings. An input's ReadMask is the
    /// components the shader reads; an output's is the signature's never-written mask.
    /// </summary>
    public static ShaderInfo? Parse(ReadOnlySpan<byte> container, string sha1, ResourceCounts? counts = null)
    {
        if (!Dxbc.Valid(container)) throw new ArgumentException("not a whole shader container", nameof(container));
        Stage? stage = Dxbc.Kind(container) switch
        {
            0 => Stage.Pixel, 1 => Stage.Vertex, 2 => Stage.Geometry, 3 => Stage.Hull, 4 => Stage.Domain,
            5 => Stage.Compute, 6 => Stage.Library, 13 => Stage.Mesh, 14 => Stage.Amplification, _ => null,
        };
        if (stage is not { } st) return null;
        var bindings = Bindings(container);
        return new ShaderInfo(sha1, st,
            Signature(container, "ISG1", "ISGN"),
            Signature(container, "OSG1", "OSGN", "OSG5"),
            bindings,
            counts ?? CarvedReader.Counts(bindings),
            Dxbc.Part(container, "RTS0"u8).IsEmpty ? null : sha1,
            Dxbc.InlineRayTracing(container));
    }

    /// <summary>
    /// The ranges a shader binds, as descriptor range types (0 SRV, 1 UAV, 2 CBV, 3 sampler): from
    /// PSV0 where there is one, else from RDEF's bound resources; none when neither is carried.
    /// </summary>
    internal static IReadOnlyList<Binding> Bindings(ReadOnlySpan<byte> c)
    {
        if (Dxbc.PsvBindings(c) is { } psv)
            return [.. psv.Where(b => b.Item1 is >= 1 and <= 9).Select(b => new Binding(
                b.Item1 switch { 1 => 3u, 2 => 2u, <= 5 => 0u, _ => 1u }, b.Item2, b.Item3,
                b.Item4 == uint.MaxValue ? uint.MaxValue : b.Item4 - b.Item3 + 1))];
        if (!Dxbc.Part(c, "PSV0"u8).IsEmpty) throw new ArgumentException("PSV0 bind table runs past its part");
        var rdef = Dxbc.Part(c, "RDEF"u8);
        if (rdef.IsEmpty) return [];
        // The header: constant buffers (count, offset), bound resources (count, offset), then the
        // target version: minor, major. Shader model 5.1 adds the space and an id to each
        // resource, 40 bytes instead of 32.
        uint n = U32(rdef, 8), at = U32(rdef, 12);
        int size = rdef[17] > 5 || rdef[17] == 5 && rdef[16] >= 1 ? 40 : 32;
        if ((ulong)at + (ulong)n * (ulong)size > (ulong)rdef.Length) throw new ArgumentException("RDEF bind table runs past its part");
        var list = new List<Binding>();
        for (int i = 0; i < n; i++)
        {
            var r = rdef.Slice((int)at + i * size, size);
            // D3D_SHADER_INPUT_TYPE: cbuffer 0, sampler 3; tbuffer 1, texture 2, structured 5,
            // byte address 7 and acceleration structure 12 read; the rest write.
            uint type = U32(r, 4) switch { 0 => 2u, 3 => 3u, 1 or 2 or 5 or 7 or 12 => 0u, _ => 1u };
            uint count = U32(r, 24);
            list.Add(new Binding(type, size == 40 ? U32(r, 32) : 0, U32(r, 20), count == 0 ? uint.MaxValue : count));
        }
        return list;
    }

    /// <summary>The first of these signature parts the container carries, read element by element; empty when it has none.</summary>
    private static IReadOnlyList<SigElement> Signature(ReadOnlySpan<byte> c, params ReadOnlySpan<string> names)
    {
        foreach (var name in names)
        {
            var sig = Dxbc.Part(c, Encoding.ASCII.GetBytes(name));
            if (sig.IsEmpty) continue;
            // ISGN/OSGN elements are 24 bytes; OSG5 puts the stream first (28); ISG1/OSG1 put the
            // stream first and the minimum precision last (32).
            int size = name[3] == '1' ? 32 : name[3] == '5' ? 28 : 24, skip = size == 24 ? 0 : 4;
            uint n = U32(sig, 0), at = U32(sig, 4);
            if ((ulong)at + (ulong)n * (ulong)size > (ulong)sig.Length) throw new ArgumentException($"{name} runs past its part");
            var list = new List<SigElement>((int)n);
            for (int i = 0; i < n; i++)
            {
                var e = sig.Slice((int)at + i * size + skip);
                var text = sig[(int)U32(e, 0)..];
                int end = text.IndexOf((byte)0);
                if (end < 0) throw new ArgumentException($"{name} has an unterminated name");
                list.Add(new SigElement(Encoding.ASCII.GetString(text[..end]), (int)U32(e, 4), U32(e, 16), U32(e, 8), U32(e, 12), e[20], e[21]));
            }
            return list;
        }
        return [];
    }

    private static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(at, 4));
}
