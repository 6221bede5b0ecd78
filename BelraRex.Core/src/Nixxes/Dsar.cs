using System.Buffers.Binary;
using K4os.Compression.LZ4;
using Microsoft.Win32.SafeHandles;

namespace BelraRex.Core.Nixxes;

/// <summary>
/// DSAR archives. The 32-byte header: 4-byte magic, 4 skipped bytes, 4-byte block count, 4-byte
/// first-block offset, 8-byte total size. Then 32-byte entries: decompressed offset, packed offset,
/// decompressed size, packed size, and a codec byte at offset 24. Codec 0 is stored raw (its packed size
/// must equal its decompressed size), codec 3 is LZ4, codec 254 reads as zeros. Ranges not covered by
/// any block also read as zeros.
///
/// Blocks are searched for the one covering a position, and the last decoded block is cached.
/// </summary>
public sealed class Dsar : IDisposable
{
    /// <summary>The most blocks an archive may declare.</summary>
    public const int MaxBlocks = 256 * 1024;
    /// <summary>The largest LZ4 block, packed or unpacked, that is decoded.</summary>
    public const int MaxBlock = 4 * 1024 * 1024;
    private const int Stored = 0, Lz4 = 3, Gap = 254; // block codecs: raw, LZ4, zero-filled

    private readonly SafeFileHandle h;
    private readonly long[] start, at;
    private readonly int[] size, packed;
    private readonly byte[] codec;

    public long Length { get; }

    private int cached = -1;
    private byte[] block = [];
    private readonly object gate = new();

    private Dsar(SafeFileHandle h, long length, long[] start, long[] at, int[] size, int[] packed, byte[] codec) =>
        (this.h, Length, this.start, this.at, this.size, this.packed, this.codec) =
        (h, length, start, at, size, packed, codec);

    /// <summary>Null when the file isn't a DSAR or doesn't look like one — game data is hostile input,
    /// and a read deep inside an archive throws on a bad block rather than returning how far it got.</summary>
    public static Dsar Open(string path, NixxesReader.Meter? meter = null)
    {
        SafeFileHandle h;
        try { h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        // A declined archive doesn't keep its handle.
        var d = Open(h, meter);
        // On success the returned Dsar owns the handle and releases it in Dispose.
        if (d is null) h.Dispose();
        return d;
    }

    public static Dsar? Open(SafeFileHandle h, NixxesReader.Meter? meter = null)
    {
        // Malformed input arrives as exceptions from reads and casts; these three become a
        // decline, and any other exception propagates.
        try { return Parse(h, meter); }
        catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException) { return null; }
    }

    private static Dsar? Parse(SafeFileHandle h, NixxesReader.Meter? meter)
    {
        var len = RandomAccess.GetLength(h);
        Span<byte> head = stackalloc byte[32];
        if (RandomAccess.Read(h, head, 0) != 32 || !"DSAR"u8.SequenceEqual(head[..4])) return null;
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(head[8..]);
        uint first = BinaryPrimitives.ReadUInt32LittleEndian(head[12..]);
        long total = BinaryPrimitives.ReadInt64LittleEndian(head[16..]);
        // A zero-block DSAR is never a real archive, and an absurd count is one to decline.
        if (count == 0 || count > MaxBlocks || 32 + 32L * count > first || first > len || total <= 0) return null;
        // The meter can refuse the table's cost before any list grows; a refusal is read as a
        // decline, like a bad header.
        if (meter?.Take(32L * count) == false) return null;

        var start = new List<long>(); var at = new List<long>();
        var size = new List<int>(); var packed = new List<int>(); var codec = new List<byte>();
        // The table in reads of up to 4096 entries.
        var scratch = new byte[32 * int.Min(4096, (int)count)];
        long from = 0;
        for (var i = 0; i < count;)
        {
            // Each read takes at most 4096 entries, so scratch, sized for the smaller of that and
            // count, is never overrun.
            var n = (int)long.Min(4096, count - i);
            // A table that runs off the end of the file is declined.
            if (RandomAccess.Read(h, scratch.AsSpan(0, 32 * n), 32 + 32L * i) != 32 * n) return null;
            for (var b = 0; b < n; b++, i++)
            {
                var entry = scratch.AsSpan(32 * b);
                // Both offsets are signed; a negative packed offset is declined.
                long doff = BinaryPrimitives.ReadInt64LittleEndian(entry);
                long poff = BinaryPrimitives.ReadInt64LittleEndian(entry[8..]);
                uint dsz = BinaryPrimitives.ReadUInt32LittleEndian(entry[16..]);
                uint psz = BinaryPrimitives.ReadUInt32LittleEndian(entry[20..]);
                byte id = entry[24];
                // Each uint is bounded before its cast to a signed length, so no span width turns negative.
                if (dsz == 0 || dsz > int.MaxValue || psz > int.MaxValue ||
                    doff < from || doff > total || dsz > total - doff ||
                    poff < 0 || poff > len || psz > len - poff ||
                    (id == Stored && psz != dsz)) return null;
                start.Add(doff); at.Add(poff);
                size.Add((int)dsz); packed.Add((int)psz); codec.Add(id);
                // Blocks must be sorted and not overlap, since the binary search in Read relies on
                // ascending starts; from is the end of the previous block.
                from = doff + dsz;
            }
        }
        return new Dsar(h, total, [.. start], [.. at], [.. size], [.. packed], [.. codec]);
    }

    public void Read(long from, Span<byte> output)
    {
        // A read past the stream's end.
        if (from < 0 || from > Length || output.Length > Length - from)
            throw new InvalidDataException("past the DSAR stream's end");
        // The last block starting at or before `from`.
        var i = Array.BinarySearch(start, from);
        // A miss gives the complement of the insertion point; one less is the block before from.
        // Example: starts 0 and 100, from 50, insertion point 1, so i is 0.
        if (i < 0) i = ~i - 1;
        long pos = from;
        while (output.Length > 0)
        {
            // Step past the current block when pos has reached its end; i < 0 means from lies
            // before the first block, so the first block is next.
            if (i < 0 || i < start.Length && pos >= start[i] + size[i]) i++;
            // Past the last block the next boundary is the stream's end, so the trailing range
            // fills with zeros.
            long end = i < start.Length ? start[i] : Length;
            if (pos < end) // the gap before this block, or past the last — NULs
            {
                int n = (int)long.Min(output.Length, end - pos);
                output[..n].Clear();
                output = output[n..]; pos += n;
                continue;
            }
            long off = pos - start[i];
            // Casting to int holds because off is below size[i], so the span is at most one block.
            // Example: size 4096, off 4000, output 500, take 96.
            int take = (int)long.Min(output.Length, size[i] - off);
            if (codec[i] == Stored)
            {
                // Positional per read — this handle is shared, and a seek-then-read would let one
                // record's file bytes land in another record's output under concurrent use.
                if (RandomAccess.Read(h, output[..take], at[i] + off) != take)
                    throw new InvalidDataException("DSAR file truncated");
            }
            else if (codec[i] == Gap) output[..take].Clear();
            else Block(i).AsSpan((int)off, take).CopyTo(output);
            // output shrinks by exactly what was filled, so the loop ends once every byte is
            // written.
            output = output[take..]; pos += take;
            // The next block is checked again at the top of the loop, which fills any gap before
            // it.
            i++;
        }
    }

    private byte[] Block(int i)
    {
        lock (gate)
        {
            // Only one decoded block is kept; reads that keep moving between two LZ4 blocks decode
            // each time.
            if (cached == i) return block;
            if (codec[i] != Lz4) throw new InvalidDataException(codec[i] == 2
                ? "a GDeflate block (not decoded)" : $"a block of unknown codec {codec[i]}");
            // Blocks over the bound are refused rather than allocated.
            if (size[i] > MaxBlock || packed[i] > MaxBlock)
                throw new InvalidDataException($"an LZ4 block over {MaxBlock >> 20} MB");
            var raw = new byte[packed[i]];
            if (RandomAccess.Read(h, raw, at[i]) != raw.Length) throw new InvalidDataException("DSAR file truncated");
            var mem = new byte[size[i]];
            if (LZ4Codec.Decode(raw, mem) != mem.Length)
                throw new InvalidDataException("an LZ4 block doesn't decompress to its size");
            cached = i;
            // Gap and Stored blocks never reach this path, so a cached index is always an LZ4 block.
            return block = mem; // stored last: a throw above leaves the old block's cache intact
        }
    }

    public void Dispose() => h.Dispose();
}
