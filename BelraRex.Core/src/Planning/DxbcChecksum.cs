using System.Buffers.Binary;
using System.Numerics;

namespace BelraRex.Core.Planning;

/// <summary>
/// The checksum a DXBC container carries in bytes 4..20: MD5's block function over everything
/// after the checksum, with D3D's own ending. The bit count goes into the first word of the last
/// block (or of an extra block when the tail leaves no room) and the last word holds
/// (bits >> 2) | 1, where MD5 would put the 64-bit length.
/// </summary>
internal static class DxbcChecksum
{
    static readonly uint[] K = [.. Enumerable.Range(0, 64).Select(i => (uint)(Math.Abs(Math.Sin(i + 1)) * 4294967296.0))];
    static readonly int[] R = [7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21];

    /// <summary>The 16 checksum bytes of <paramref name="data"/>: a container from byte 20 on.</summary>
    public static byte[] Compute(ReadOnlySpan<byte> data)
    {
        uint[] h = [0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476];
        int full = data.Length & ~63;
        for (int at = 0; at < full; at += 64) Block(h, data.Slice(at, 64));
        var tail = data[full..];
        uint bits = (uint)data.Length * 8;
        Span<byte> last = stackalloc byte[64];
        if (tail.Length >= 56)
        {
            tail.CopyTo(last);
            last[tail.Length] = 0x80;
            Block(h, last);
            last.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(last, bits);
        }
        else
        {
            BinaryPrimitives.WriteUInt32LittleEndian(last, bits);
            tail.CopyTo(last[4..]);
            last[4 + tail.Length] = 0x80;
        }
        BinaryPrimitives.WriteUInt32LittleEndian(last[60..], (bits >> 2) | 1);
        Block(h, last);
        var digest = new byte[16];
        for (int i = 0; i < 4; i++) BinaryPrimitives.WriteUInt32LittleEndian(digest.AsSpan(4 * i), h[i]);
        return digest;
    }

    /// <summary>MD5's block function on one 64-byte block.</summary>
    static void Block(uint[] h, ReadOnlySpan<byte> block)
    {
        Span<uint> m = stackalloc uint[16];
        for (int i = 0; i < 16; i++) m[i] = BinaryPrimitives.ReadUInt32LittleEndian(block[(4 * i)..]);
        uint a = h[0], b = h[1], c = h[2], d = h[3];
        for (int i = 0; i < 64; i++)
        {
            uint f; int g;
            switch (i / 16)
            {
                case 0: f = (b & c) | (~b & d); g = i; break;
                case 1: f = (d & b) | (~d & c); g = (5 * i + 1) % 16; break;
                case 2: f = b ^ c ^ d; g = (3 * i + 5) % 16; break;
                default: f = c ^ (b | ~d); g = 7 * i % 16; break;
            }
            uint t = d;
            d = c;
            c = b;
            b += BitOperations.RotateLeft(a + f + K[i] + m[g], R[i / 16 * 4 + i % 4]);
            a = t;
        }
        h[0] += a; h[1] += b; h[2] += c; h[3] += d;
    }
}
