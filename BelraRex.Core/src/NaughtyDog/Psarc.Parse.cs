using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;
using BelraRex.Core.Nixxes;
using static BelraRex.Core.Nixxes.NixxesReader;

namespace BelraRex.Core.NaughtyDog;

public sealed partial class Psarc
{
    private const int HeadSize = 32;

    /// <summary>
    /// Reads the table of contents. The header is big-endian: "PSAR", the version, the block
    /// compression ("zlib" or "oodl"), the TOC's length counting the header, the size and count of
    /// its entries, the block size and flags. Each entry is an MD5 of its name, the index of its
    /// first block's size in the size table, then its size and its offset in 40 bits each. The
    /// block sizes follow the entries, 2 bytes each for blocks up to 64 KiB, 3 up to 16 MiB. Entry
    /// 0 is the manifest: the other entries' names, one a line. Null when the bytes aren't a PSARC
    /// this reads or the meter refuses them.
    /// </summary>
    private static Psarc? Parse(SafeFileHandle h, Dsar? dsar, Meter? meter)
    {
        // Past the wrapped stream's end a read returns nothing, as in ReadAt.
        int Read(Span<byte> b, long at)
        {
            if (dsar == null) return RandomAccess.Read(h, b, at);
            if (at < 0 || at > dsar.Length - b.Length) return 0;
            dsar.Read(at, b);
            return b.Length;
        }

        var head = new byte[HeadSize];
        if (Read(head, 0) != HeadSize || !head.AsSpan(0, 4).SequenceEqual("PSAR"u8)) return null;
        var method = Encoding.ASCII.GetString(head, 8, 4);
        uint tocLength = U32(head, 12), entrySize = U32(head, 16), count = U32(head, 20), blockSize = U32(head, 24);
        int width = blockSize <= 1 << 16 ? 2 : blockSize <= 1 << 24 ? 3 : 0;
        if (method is not ("zlib" or "oodl") || width == 0 || blockSize == 0 || count == 0 || entrySize < 30
            || tocLength is < HeadSize or > MaxToc || (long)count * entrySize > tocLength - HeadSize)
            return null;
        if (meter?.Take(tocLength) == false) return null;

        var toc = new byte[tocLength];
        if (Read(toc, 0) != toc.Length) return null;
        int table = HeadSize + (int)(count * entrySize);
        long sizes = (tocLength - table) / width;
        var entries = new (int Table, long Size, long Offset)[count];
        for (var i = 0; i < count; i++)
        {
            var e = toc.AsSpan(HeadSize + i * (int)entrySize);
            uint first = BinaryPrimitives.ReadUInt32BigEndian(e[16..]);
            long size = U40(e[20..]), offset = U40(e[25..]);
            // Every block the entry spans must have its size in the table.
            if (first > sizes || (size + blockSize - 1) / blockSize > sizes - first) return null;
            entries[i] = ((int)first, size, offset);
        }

        var archive = new Psarc(h, dsar, method == "oodl", (int)blockSize, entries, toc, table, width);
        var manifest = entries[0].Size;
        if (manifest > MaxNames || meter?.Take(manifest) == false) return null;
        var names = Encoding.UTF8.GetString(archive.Read(0, 0, (int)manifest)).Split('\n');
        for (var i = 1; i < count && i - 1 < names.Length; i++)
            archive.Names[i] = names[i - 1].TrimEnd('\r');
        return archive;
    }

    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));

    private static long U40(ReadOnlySpan<byte> b) => (long)b[0] << 32 | BinaryPrimitives.ReadUInt32BigEndian(b[1..]);
}
