using System.Buffers.Binary;
using System.Text;

namespace BelraRex.Tests.Carved;

/// <summary>
/// Shader containers put together byte by byte from the documented DXBC layout: the header and
/// part table, DXIL program headers, ISG1/OSG1 signatures, PSV0, SFI0 and RTS0.
/// </summary>
internal static class Built
{
    /// <summary>A container of these parts, with a zero checksum and its true size.</summary>
    public static byte[] Container(params (string FourCC, byte[] Data)[] parts)
    {
        var b = new List<byte>();
        b.AddRange("DXBC"u8.ToArray());
        b.AddRange(new byte[16]);
        U(b, 1); U(b, 0); U(b, (uint)parts.Length);
        uint at = 32 + 4 * (uint)parts.Length;
        foreach (var p in parts) { U(b, at); at += 8 + (uint)p.Data.Length; }
        foreach (var p in parts) { b.AddRange(Encoding.ASCII.GetBytes(p.FourCC)); U(b, (uint)p.Data.Length); b.AddRange(p.Data); }
        var bytes = b.ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(24), (uint)bytes.Length);
        return bytes;
    }

    /// <summary>A DXIL program header of shader model 6.0 for this program type, with no bitcode.</summary>
    public static byte[] Dxil(uint kind) => Words(kind << 16 | 0x60, 6, 0x4C495844, 0x100, 16, 0);

    /// <summary>An ISG1/OSG1 signature: (name, index, system value, component type, register, mask, read/write mask).</summary>
    public static byte[] Sig1(params (string Name, uint Index, uint Sys, uint Comp, uint Reg, byte Mask, byte Rw)[] els)
    {
        var b = new List<byte>();
        U(b, (uint)els.Length); U(b, 8);
        var names = new List<byte>();
        uint strings = 8 + 32 * (uint)els.Length;
        foreach (var e in els)
        {
            U(b, 0); U(b, strings + (uint)names.Count); U(b, e.Index); U(b, e.Sys); U(b, e.Comp); U(b, e.Reg);
            b.Add(e.Mask); b.Add(e.Rw); b.Add(0); b.Add(0); U(b, 0);
            names.AddRange(Encoding.ASCII.GetBytes(e.Name + "\0"));
        }
        b.AddRange(names);
        while (b.Count % 4 != 0) b.Add(0);
        return b.ToArray();
    }

    /// <summary>A PSV0 of version 1 (36-byte runtime info) with this stage, lane window and bind table.</summary>
    public static byte[] Psv(uint kind, uint minLanes, uint maxLanes, params (uint Type, uint Space, uint Lo, uint Hi)[] binds)
    {
        var b = new List<byte>();
        U(b, 36);
        b.AddRange(new byte[16]); U(b, minLanes); U(b, maxLanes);
        b.Add((byte)kind); b.AddRange(new byte[11]);
        U(b, (uint)binds.Length);
        if (binds.Length > 0) U(b, 24);
        foreach (var (t, s, lo, hi) in binds) { U(b, t); U(b, s); U(b, lo); U(b, hi); U(b, 0); U(b, 0); }
        U(b, 0); U(b, 0);
        return b.ToArray();
    }

    /// <summary>Shader feature flags (SFI0).</summary>
    public static byte[] Sfi(ulong flags) => BitConverter.GetBytes(flags);

    /// <summary>A version 1.1 RTS0: one descriptor table of one SRV range (t0 space 0), one root CBV, no static samplers.</summary>
    public static byte[] Rts0() => Words(
        2, 2, 24, 0, 92, 0,
        0, 0, 48, 2, 0, 80,     // table at 48, root CBV at 80
        1, 56,                  // one range at 56
        0, 1, 0, 0, 0, 0,       // SRV, 1 descriptor, t0, space 0, flags, offset
        0, 0, 0);               // b0 space 0 flags

    public static byte[] Words(params uint[] w)
    {
        var b = new byte[4 * w.Length];
        for (int i = 0; i < w.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4 * i), w[i]);
        return b;
    }

    private static void U(List<byte> b, uint v) => b.AddRange(BitConverter.GetBytes(v));
}
