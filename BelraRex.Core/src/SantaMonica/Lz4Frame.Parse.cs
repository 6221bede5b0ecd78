using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace BelraRex.Core.SantaMonica;

public sealed partial class Lz4Frame
{
    /// Walks the frame's block table: each block is a 4-byte length (high bit = stored raw), its
    /// bytes, then a 4-byte block checksum when FLG asks for one, up to the zero end mark. The
    /// length is the content size the header gives, else what the last block decodes to; null for
    /// a file that isn't an LZ4 frame this reads.
    private static Lz4Frame? Parse(SafeFileHandle h)
    {
        var file = RandomAccess.GetLength(h);
        var head = new byte[23];
        var n = RandomAccess.Read(h, head, 0);
        // Header's BlockChecksum is FLG's 0x10 bit, which is the block checksum flag: when set, four
        // checksum bytes follow each block.
        if (Header(head.AsSpan(0, n)) is not (int pos, int blockSize, bool checksums, var content))
            return null;

        var at = new List<long>();
        var stored = new List<int>();
        Span<byte> word = stackalloc byte[4];
        long p = pos;
        while (true)
        {
            if (RandomAccess.Read(h, word, p) != 4)
                throw new InvalidDataException("frame truncated");
            var raw = BinaryPrimitives.ReadUInt32LittleEndian(word);
            if (raw == 0)
                break;
            var len = (int)(raw & int.MaxValue);
            if (len == 0 || len > blockSize || len > file - p - 4)
                throw new InvalidDataException("an LZ4 block past the frame's end");
            at.Add(p + 4);
            stored.Add((raw & 0x80000000) != 0 ? -len : len);
            p += 4 + len + (checksums ? 4 : 0);
        }

        var frame = new Lz4Frame(h, blockSize, [.. at], [.. stored]);
        var full = (long)Math.Max(0, at.Count - 1) * blockSize;
        long length;
        if (content is { } c)
        {
            // The content size must end inside the last block.
            if (at.Count == 0 ? c != 0 : c <= full || c > full + blockSize)
                return null;
            length = c;
        }
        else
            length = at.Count == 0 ? 0 : full + frame.Block(at.Count - 1, exact: false).Length;
        // Neither more than the cap nor more than the file could decompress to.
        if (length > MaxLength || length > file * MaxRatio)
            return null;
        frame.Length = length;
        return frame;
    }
}
