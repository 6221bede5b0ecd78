/*
 * Reads entries out of a Naughty Dog block archive, either straight from the file handle or
 * through a Dsar wrapper that then owns that handle. The private constructor takes each entry's
 * first block-size slot, unpacked size and offset, together with the raw TOC bytes that hold every
 * block's stored size. Read maps a byte range of an entry onto its blocks. It sums stored sizes to
 * find the first wanted block's offset, reads each block, and inflates it with zlib or Oodle
 * unless its stored size equals its unpacked size. It then copies the wanted slice out. An
 * instance holds the handle until it is disposed.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Microsoft.Win32.SafeHandles;
using BelraRex.Core.Nixxes;
using static BelraRex.Core.Nixxes.NixxesReader;

namespace BelraRex.Core.NaughtyDog;

/// <summary>Naughty Dog's asset archive (".psarc"): entries stored in blocks, each block plain, zlib-compressed
/// or, in Oodle archives, run through the Oodle plugin (<see cref="App.Codecs"/>). A zero block size in the
/// table means a full block.</summary>
public sealed partial class Psarc : IDisposable
{
    private readonly SafeFileHandle h;
    private readonly Dsar? dsar;
    private readonly bool oodle;
    private readonly int blockSize;
    /// <summary>
    /// Per entry: the index of its first block-size slot in the TOC, its unpacked size, and the
    /// archive offset of its first block.
    /// </summary>
    private readonly (int Table, long Size, long Offset)[] entries;
    private readonly byte[] toc;
    /// <summary>
    /// The TOC offset where the block-size slots begin.
    /// </summary>
    private readonly int table;
    /// <summary>
    /// Bytes per slot: 2, or 3 for any other value, as Stored reads them.
    /// </summary>
    private readonly int width;

    public const int MaxToc = 32 << 20;

    private const int MaxNames = 64 << 20;

    /// <summary>The streams run through the <see cref="App.Codecs">Oodle plugin</see>.</summary>
    public bool Oodle => this.oodle;

    public string[] Names { get; }

    public int Count => this.entries.Length;

    public long Size(int entry) => this.entries[entry].Size;
    public bool Wrapped => this.dsar != null;

    private Psarc(SafeFileHandle h, Dsar? dsar, bool oodle, int blockSize, (int, long, long)[] entries,
                  byte[] toc, int table, int width)
    {
        this.h = h;
        this.dsar = dsar;
        this.oodle = oodle;
        this.blockSize = blockSize;
        this.entries = entries;
        this.toc = toc;
        this.table = table;
        this.width = width;
        // One name slot per entry, left null here.
        this.Names = new string[entries.Length];
    }

    public static Psarc? Open(string path, Meter? meter = null)
    {
        SafeFileHandle h;

        try
        {
            h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        Dsar? dsar = null;

        try
        {
            // A null wrapper means the archive is read straight from h.
            dsar = Dsar.Open(h, meter);

            var archive = Parse(h, dsar, meter);

            if (archive != null)
                return archive;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException or OverflowException)
        { }

        // The wrapper holds #h, so whichever owns it disposes of it.
        if (dsar != null) dsar.Dispose();
        else h.Dispose();

        return null;
    }

    private int ReadAt(Span<byte> b, long at)
    {
        // Past the wrapped stream's end a read returns nothing.
        if (this.dsar == null)
            return RandomAccess.Read(h, b, at);

        // Written as at > Length - b.Length so that at + b.Length can't overflow.
        if (at < 0 || at > this.dsar.Length - b.Length)
            return 0;

        this.dsar.Read(at, b);


        return b.Length;
    }

    /// <summary>A stretch of an entry's bytes.</summary>
    public byte[] Read(int entry, long from, int count)
    {
        var e = Range(entry, from, count);

        var at = e.Table;
        var stop = e.Offset;

        // Ceiling division counts the blocks up to the one holding the last wanted byte. For
        // example, blockSize 65536 and from + count of 70000 give 2 blocks. Their stored sizes
        // must fit in the archive before the output buffer is allocated.
        for (var block = 0; block < (from + count + this.blockSize - 1) / this.blockSize; block++)
            stop += Stored(at + block);

        if (stop > this.Length)
            throw new InvalidDataException("archive truncated");

        var output = new byte[count];

        this.Read(entry, from, output);

        return output;
    }

    /// <summary>What <see cref="Read(int, long, int)"/> does, into the caller's own memory.</summary>
    public void Read(int entry, long from, Span<byte> output)
    {
        var (at, end, offset) = Range(entry, from, output.Length);

        var count = output.Length;
        var block = (int)(from / this.blockSize);

        var packed = offset;

        // Blocks before the one containing from are skipped by adding their stored sizes to the
        // entry's offset.
        for (var skip = 0; skip < block; skip++)
            packed += Stored(at + skip);

        var position = (long)block * this.blockSize;
        var size = this.Length;

        while (position < from + count)
        {
            // An entry's last block can be shorter than blockSize.
            var unpacked = (int)Math.Min(this.blockSize, end - position);

            var stored = Stored(at + block);

            if (packed > size - stored)
                throw new InvalidDataException("archive truncated");

            var packedBytes = new byte[stored];

            if (ReadAt(packedBytes, packed) != packedBytes.Length)
                throw new InvalidDataException("archive truncated");

            packed += packedBytes.Length;

            // A block stored at exactly its unpacked size is taken as plain, so decompression is
            // tried only when the two sizes differ.
            var unpackedBytes = packedBytes.Length == unpacked ? packedBytes
                                : this.Decompress(packedBytes, unpacked);

            // Example: with blockSize 65536, from 70000 and count 100, reading starts at block 1,
            // at position 65536. There skipped is 4464 and taken is 4564, so 100 bytes land at
            // output[0].
            var skipped = (int)Math.Max(0L, from - position);
            var taken = (int)Math.Min(unpacked, from + count - position);

            unpackedBytes.AsSpan(skipped, taken - skipped).CopyTo(output[(int)(position + skipped - from)..]);

            position += this.blockSize;
            block++;
        }
    }

    private (int Table, long Size, long Offset) Range(int entry, long from, int count)
    {
        if ((uint)entry >= (uint)this.entries.Length)
            throw new InvalidDataException("no such entry");

        var e = this.entries[entry];

        // Comparing from with e.Size - count, rather than from + count with e.Size, avoids long
        // overflow. The uint cast above also rejects negative entry indexes.
        if (from < 0 || count < 0 || from > e.Size - count)
            throw new InvalidDataException("past the entry's end");


        return e;
    }

    private long Length => this.dsar?.Length ?? RandomAccess.GetLength(this.h);

    // A zero size is a full block.
    private int Stored(int block)
    {
        var at = this.table + block * this.width;

        // Slots are big-endian: 16-bit when width is 2, otherwise 24-bit.
        var stored = this.width == 2 ? BinaryPrimitives.ReadUInt16BigEndian(this.toc.AsSpan(at))
                     : (this.toc[at] << 16) | (this.toc[at + 1] << 8) | this.toc[at + 2];

        return stored == 0 ? this.blockSize : stored;
    }

    private byte[] Decompress(byte[] raw, int want)
    {
        byte[] unpacked;

        // In Oodle archives, a block whose first byte is 0x78, the usual zlib header byte, is
        // still inflated as zlib.
        if (!this.oodle || raw[0] == 0x78)
        {
            unpacked = new byte[want];

            using var inflate = new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress);

            try { inflate.ReadExactly(unpacked); }
            catch (EndOfStreamException e)
            {
                throw new InvalidDataException("a zlib block is short", e);
            }
        }
        else
        {
            App.Codecs.Load(false);

            try
            {
                unpacked = CUE4Parse.Compression.Compression.Decompress(raw,
                                                                        want,
                                                                        CUE4Parse.Compression.CompressionMethod.Oodle);
            }
            catch (Exception e) when (e is not InvalidDataException)
            {
                throw new InvalidDataException("an Oodle block doesn't decompress", e);
            }

            // Oodle output must match the block's unpacked size exactly, or the block is rejected.
            if (unpacked.Length != want)
                throw new InvalidDataException("an Oodle block didn't decompress to its size");
        }


        return unpacked;
    }

    public void Dispose()
    {
        // This follows Open's rule: when a wrapper is present, it owns the handle.
        if (this.dsar != null)
            this.dsar.Dispose();
        else
            this.h.Dispose();
    }
}
