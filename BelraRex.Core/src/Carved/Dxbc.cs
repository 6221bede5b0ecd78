using System.Buffers.Binary;

namespace BelraRex.Core.Carved;

/// <summary>
/// The DXBC container both shader models ship in: a 32-byte header ("DXBC", a 16-byte checksum,
/// version 1, the total size, the part count), one offset per part, then each part as its fourCC,
/// its size and its bytes. DXBC bytecode sits in SHEX/SHDR, DXIL in DXIL, next to the signatures
/// (ISGN/OSGN, ISG1/OSG1), PSV0, RTS0, SFI0 and RDEF. A root signature on its own is a container
/// holding only RTS0.
/// </summary>
public static class Dxbc
{
    /// <summary>
    /// The declared total size of the container whose header these 32 bytes are; 0 when they are
    /// not a header: no magic, another version, or a size too small for its own part table.
    /// </summary>
    public static int HeaderSize(ReadOnlySpan<byte> first32)
    {
        if (first32.Length < 32 || !first32[..4].SequenceEqual("DXBC"u8) || U32(first32, 20) != 1) return 0;
        ulong size = U32(first32, 24), parts = U32(first32, 28);
        return size < 32 + 4 * parts || size > int.MaxValue ? 0 : (int)size;
    }

    /// <summary>
    /// A whole container: its header declares exactly these bytes, and every part lies inside
    /// them. The checksum is not checked: unsigned containers carry zeros there.
    /// </summary>
    public static bool Valid(ReadOnlySpan<byte> c) => c.Length >= 32 && HeaderSize(c) == c.Length && Parts(c) >= 0;

    /// <summary>The bytes of the first part named <paramref name="fourCC"/>; empty when it is absent or the container doesn't hold together.</summary>
    public static ReadOnlySpan<byte> Part(ReadOnlySpan<byte> c, ReadOnlySpan<byte> fourCC)
    {
        int n = Parts(c);
        for (int i = 0; i < n; i++)
        {
            int at = (int)U32(c, 32 + 4 * i);
            if (c.Slice(at, 4).SequenceEqual(fourCC)) return c.Slice(at + 8, (int)U32(c, at + 4));
        }
        return default;
    }

    /// <summary>
    /// The program type: 0 pixel, 1 vertex, 2 geometry, 3 hull, 4 domain, 5 compute, 6 a DXIL
    /// library, 13 mesh, 14 amplification, read from the DXIL program header or the SHEX/SHDR
    /// version token. Negative when the container holds no shader (a root signature alone, or not
    /// a container).
    /// </summary>
    public static int Kind(ReadOnlySpan<byte> c)
    {
        var dxil = Part(c, "DXIL"u8);
        if (!dxil.IsEmpty)
            return dxil.Length >= 24 && U32(dxil, 8) == 0x4C495844 && (U32(dxil, 0) >> 16) is var k and (<= 6 or 13 or 14) ? (int)k : -1;
        var code = Part(c, "SHEX"u8);
        if (code.IsEmpty) code = Part(c, "SHDR"u8);
        return code.Length >= 8 && (U32(code, 0) >> 16) is var t and <= 5 ? (int)t : -1;
    }

    /// <summary>A container that carries a root signature and no shader: what D3D12SerializeRootSignature writes.</summary>
    public static bool IsRootSignatureOnly(ReadOnlySpan<byte> c)
        => Valid(c) && !Part(c, "RTS0"u8).IsEmpty && Part(c, "DXIL"u8).IsEmpty && Part(c, "SHEX"u8).IsEmpty && Part(c, "SHDR"u8).IsEmpty;

    /// <summary>
    /// Whether the container's RTS0 part reads whole: a known version (1.0, 1.1, 1.2), and every
    /// parameter, its descriptor ranges and the static samplers inside the part, with known
    /// parameter, visibility and range types.
    /// </summary>
    public static bool RootSignatureValid(ReadOnlySpan<byte> c)
    {
        var rs = Part(c, "RTS0"u8);
        if (rs.Length < 24) return false;
        uint version = U32(rs, 0);
        if (version is < 1 or > 3) return false;
        // 1.0 has no descriptor flags; 1.1 adds them to ranges and root descriptors; 1.2 adds
        // flags to static samplers.
        int range = version == 1 ? 20 : 24, descriptor = version == 1 ? 8 : 12, sampler = version == 3 ? 56 : 52;
        if (!Fits(rs, U32(rs, 8), U32(rs, 4), 12) || !Fits(rs, U32(rs, 16), U32(rs, 12), sampler)) return false;
        for (uint i = 0; i < U32(rs, 4); i++)
        {
            int p = (int)(U32(rs, 8) + 12 * i);
            uint type = U32(rs, p), payload = U32(rs, p + 8);
            if (U32(rs, p + 4) > 7) return false;
            switch (type)
            {
                case 0:
                    if (!Fits(rs, payload, 1, 8) || !Fits(rs, U32(rs, (int)payload + 4), U32(rs, (int)payload), range)) return false;
                    for (uint r = 0; r < U32(rs, (int)payload); r++)
                        if (U32(rs, (int)(U32(rs, (int)payload + 4) + range * r)) > 3) return false;
                    break;
                case 1: if (!Fits(rs, payload, 1, 12)) return false; break;
                case 2 or 3 or 4: if (!Fits(rs, payload, 1, descriptor)) return false; break;
                default: return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The wave-lane window a DXIL shader asks for (PSV0's minimum and maximum expected lane
    /// counts, from [WaveSize]); null when it asks for none or carries no PSV0.
    /// </summary>
    public static (uint Min, uint Max)? WaveLanes(ReadOnlySpan<byte> c)
    {
        var psv = Part(c, "PSV0"u8);
        if (psv.Length < 4 || U32(psv, 0) < 24 || psv.Length < 4 + U32(psv, 0)) return null;
        uint min = U32(psv, 4 + 16), max = U32(psv, 4 + 20);
        return min == 0 && max is 0 or uint.MaxValue ? null : (min, max);
    }

    /// <summary>
    /// The resource bindings PSV0 lists, in its order (resource type, space, lower bound, upper
    /// bound); upper bound all-ones is an unbounded range. Types: 1 sampler, 2 CBV, 3-5 SRV,
    /// 6-9 UAV. Null without a PSV0 or when its table doesn't fit the part.
    /// </summary>
    public static (uint, uint, uint, uint)[]? PsvBindings(ReadOnlySpan<byte> c)
    {
        var psv = Part(c, "PSV0"u8);
        if (psv.Length < 8) return null;
        long at = 4L + U32(psv, 0);
        if (at + 4 > psv.Length) return null;
        uint n = U32(psv, (int)at);
        if (n == 0) return [];
        if (at + 8 > psv.Length) return null;
        uint size = U32(psv, (int)at + 4);
        at += 8;
        if (size < 16 || at + (long)n * size > psv.Length) return null;
        var list = new (uint, uint, uint, uint)[n];
        for (int i = 0; i < n; i++)
        {
            int b = (int)(at + i * size);
            list[i] = (U32(psv, b), U32(psv, b + 4), U32(psv, b + 8), U32(psv, b + 12));
        }
        return list;
    }

    /// <summary>
    /// Whether a DXIL shader traces rays inline (RayQuery): its SFI0 feature flags carry
    /// Raytracing_Tier_1_1. Any other bytes answer false.
    /// </summary>
    public static bool InlineRayTracing(ReadOnlySpan<byte> c)
    {
        var sfi = Part(c, "SFI0"u8);
        return sfi.Length >= 8 && (BinaryPrimitives.ReadUInt64LittleEndian(sfi) & 0x100000) != 0;
    }

    /// <summary>
    /// Every whole, valid container in a buffer, by its offset, each copied out; the search goes
    /// on after a container's end, so "DXBC" bytes inside one are not taken for another.
    /// </summary>
    public static IEnumerable<(int Offset, byte[] Container)> Containers(byte[] buffer)
    {
        for (int i = 0; i + 32 <= buffer.Length;)
        {
            int at = buffer.AsSpan(i).IndexOf("DXBC"u8);
            if (at < 0 || i + at + 32 > buffer.Length) yield break;
            i += at;
            int size = HeaderSize(buffer.AsSpan(i, 32));
            if (size == 0 || size > buffer.Length - i || !Valid(buffer.AsSpan(i, size))) { i++; continue; }
            yield return (i, buffer.AsSpan(i, size).ToArray());
            i += size;
        }
    }

    /// <summary>The part count when the header and every part lie within the bytes; -1 otherwise.</summary>
    private static int Parts(ReadOnlySpan<byte> c)
    {
        int size = c.Length < 32 ? 0 : HeaderSize(c);
        if (size == 0 || size > c.Length) return -1;
        int n = (int)U32(c, 28);
        for (int i = 0; i < n; i++)
        {
            uint at = U32(c, 32 + 4 * i);
            if (at < 32 + 4 * n || (ulong)at + 8 > (ulong)size || (ulong)at + 8 + U32(c, (int)at + 4) > (ulong)size) return -1;
        }
        return n;
    }

    /// <summary>Whether <paramref name="count"/> records of <paramref name="size"/> bytes from <paramref name="at"/> lie inside <paramref name="b"/>.</summary>
    private static bool Fits(ReadOnlySpan<byte> b, uint at, uint count, int size) => (ulong)at + (ulong)count * (ulong)size <= (ulong)b.Length;

    private static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(at, 4));
}
