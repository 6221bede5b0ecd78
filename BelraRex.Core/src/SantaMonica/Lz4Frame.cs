using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;
using K4os.Compression.LZ4;

namespace BelraRex.Core.SantaMonica;

/// An LZ4-frame-format file read in place: its 23-byte head and any byte range after it.
/// `Read` is one `RandomAccess.Read` at the block's position when the block is stored, else one decode,
/// the last block kept.
public sealed partial class Lz4Frame : IDisposable
{
    private const uint Magic = 0x184D2204;
    private const long MaxLength = 0x4_0000_0000L;
    private const int MaxRatio = 300;

    private readonly SafeFileHandle h;
    private readonly int blockSize;
    private readonly long[] at;   // where each block's bytes start
    private readonly int[] stored; // each block's length, sign = stored raw

    /// The decompressed length: every block is `blockSize` but the last, which ends at the file.
    public long Length { get; private set; }

    private (int I, byte[] Bytes) last = (-1, []);

    private Lz4Frame(SafeFileHandle h, int blockSize, long[] at, int[] stored)
    {
        this.h = h;
        this.blockSize = blockSize;
        this.at = at;
        this.stored = stored;
    }

    /// Null for a file that isn't an LZ4 frame.
    public static Lz4Frame? Open(string path)
    {
        SafeFileHandle h;
        try
        {
            h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        try
        {
            var f = Parse(h);
            if (f != null)
                return f;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or OverflowException)
        {
            // A truncated header, a block table past the file's end.
        }

        // The handle is released here on every failed parse; on success the returned frame owns it
        // until Dispose.
        h.Dispose();
        return null;
    }

    /// The frame header at byte 0.
    private static (int At, int BlockSize, bool BlockChecksum, long? Content)? Header(ReadOnlySpan<byte> b)
    {
        if (b.Length < 7 || BinaryPrimitives.ReadUInt32LittleEndian(b) != Magic)
            return null;
        var flg = b[4];
        var bd = b[5];
        // Version 01, independent blocks, no dictionary id, and a block size of at least 64 KiB.
        if (flg >> 6 != 1 || (flg & 0x20) == 0 || (flg & 0x01) != 0 || (bd >> 4 & 7) < 4)
            return null;
        var hasContent = (flg & 0x08) != 0;
        // The header checksum byte follows the content size, so block data starts at 7 without a
        // content size and at 15 with one.
        var at = 6 + (hasContent ? 8 : 0) + 1;
        if (b.Length < at + 4)
            return null;
        // BD's block-max code gives 4 → 65536 bytes, 5 → 256 KiB, 6 → 1 MiB, 7 → 4 MiB.
        var blockSize = 1 << (2 * (bd >> 4 & 7) + 8);
        var blockChecksum = (flg & 0x10) != 0;
        var content = hasContent ? (long?)(long)BinaryPrimitives.ReadUInt64LittleEndian(b[6..]) : null;
        return (at, blockSize, blockChecksum, content);
    }

    /// The first block's bytes, stored or decoded; null when the file isn't an LZ4 frame or the block is over budget.
    public static byte[]? First(string path, long budget, ref long read)
    {
        try
        {
            using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var head = new byte[23];
            var n = RandomAccess.Read(h, head, 0);
            read += n;

            // The 23-byte head covers the magic, FLG, BD, an 8-byte content size, the header
            // checksum and the first block's 4-byte length, so n < at + 4 means the first length
            // wasn't read.
            if (Header(head.AsSpan(0, n)) is not (int at, int blockSize, _, _) || n < at + 4)
                return null;
            var raw = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(at));
            // Masking off the stored bit leaves the byte count on disk.
            var len = (int)raw & int.MaxValue;
            // A zero length is the end mark, so a frame with no blocks yields null; len is also
            // capped by what the budget has left after the head.
            if (raw == 0 || len > blockSize || len > budget - n)
                return null;

            var comp = new byte[len];
            if (RandomAccess.Read(h, comp, at + 4) != len)
                return null;
            read += len;
            // The high bit of a block length marks a block stored uncompressed; its bytes are
            // returned as read.
            if ((raw & 0x80000000) != 0)
                return comp;
            var decoded = new byte[blockSize];
            var dn = LZ4Codec.Decode(comp, decoded);
            // A decode of zero or fewer bytes counts as failure, and the result is trimmed to the
            // decoded length.
            return dn > 0 ? decoded[..dn] : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public byte[] Read(long from, int count)
    {
        if (from < 0 || count < 0 || from + count > Length)
            throw new InvalidDataException("past the frame's end");
        var o = new byte[count];
        for (long p = from; p < from + count;)
        {
            // The block index comes from plain division, which holds only while every block before
            // the last decodes to exactly blockSize, as Block checks.
            var k = (int)(p / blockSize);
            var b = Block(k, exact: true);
            var skip = (int)(p - (long)k * blockSize);
            var take = (int)Math.Min(b.Length - skip, from + count - p);
            b.AsSpan(skip, take).CopyTo(o.AsSpan((int)(p - from)));
            p += take;
        }
        return o;
    }

    /// `exact` requires every block before the last to be full.
    private byte[] Block(int k, bool exact)
    {
        // Only the most recent block is cached, so reads that alternate between two blocks decode
        // each time.
        if (last.I == k)
            return last.Bytes;
        var comp = new byte[Math.Abs(stored[k])];
        if (RandomAccess.Read(h, comp, at[k]) != comp.Length)
            throw new InvalidDataException("frame truncated");
        byte[] b;
        if (stored[k] < 0)
        {
            b = comp;
        }
        else
        {
            var buf = new byte[blockSize];
            var n = LZ4Codec.Decode(comp, buf);
            if (n <= 0)
                throw new InvalidDataException("an LZ4 block doesn't decompress");
            // A full block keeps its buffer; only a short last block is copied down to size.
            b = n == blockSize ? buf : buf[..n];
        }
        if (exact && k < at.Length - 1 && b.Length != blockSize)
            throw new InvalidDataException("an LZ4 block before the last isn't full");
        last = (k, b);
        return b;
    }

    public void Dispose() => h.Dispose();
}
