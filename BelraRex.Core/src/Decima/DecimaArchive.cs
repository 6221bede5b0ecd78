/*
 * Reads a chunked, optionally masked archive as one flat byte range. Open takes a shared read
 * handle and hands it to Parse. Parse decodes the 40-byte header, unmasking it with Salts when the
 * magic says encrypted, and checks the header against the file length. It then reads the chunk
 * table in windows, validates each entry, sorts the chunks by start and rejects overlaps. Read
 * maps a position to chunks by binary search and fills gaps with zeros, while Chunk reads, unmasks
 * and Oodle-decompresses one chunk into a reused buffer. Concurrent calls would share the buffers
 * and the cache index.
 */
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using CUE4Parse.Compression;
using Microsoft.Win32.SafeHandles;
using BelraRex.Core.Nixxes;

namespace BelraRex.Core.Decima;

/// Decima's `.arc`: a header, a chunk table, then the data. In an encrypted archive the header,
/// every entry and every chunk's bytes are masked with salts; the chunks are Oodle-compressed.
public sealed class DecimaArchive : IDisposable
{
    /// <summary>
    /// The value of the first four bytes of an unmasked archive; Encrypted differs only in its top
    /// byte.
    /// </summary>
    public const uint Plain = 0x20304050;
    public const uint Encrypted = 0x21304050;
    public const int HeaderSize = 40;
    public const int EntrySize = 32;
    /// <summary>
    /// Upper bound for both a chunk's stored size and its decompressed size.
    /// </summary>
    public const int MaxChunk = 4 * 1024 * 1024;
    public const int MaxChunks = 2 * 1024 * 1024;
    /// <summary>
    /// Bounds how far a chunk's start may reach relative to the file size, so a 1 MiB file cannot
    /// place chunks beyond about 64 MiB.
    /// </summary>
    public const int MaxRatio = 64;

    private readonly SafeFileHandle h;
    private readonly Salts salts;
    /// <summary>
    /// Parallel per-chunk arrays, sorted by start after Parse: start is the offset in the readable
    /// range and at is where the stored bytes sit in the file.
    /// </summary>
    private readonly long[] start, at;
    /// <summary>
    /// size is the decompressed length and packed is the stored length of each chunk.
    /// </summary>
    private readonly int[] size, packed;
    private readonly uint[] key;   //entry bytes 12..16, and part of a masked chunk's MD5 key
    /// <summary>
    /// raw receives stored bytes and block holds the decompressed cached chunk; both are sized to
    /// the largest chunk of either kind.
    /// </summary>
    private readonly byte[] block, raw;

    public long Length { get; }

    public int Chunks => start.Length;

    public NixxesReader.Readable Readable => new NixxesReader.Readable(Length, Read);

    private DecimaArchive(SafeFileHandle h, Salts salts, int maxChunk, long[] start, long[] at, int[] size, int[] packed, uint[] key)
    {
        this.h = h;
        this.salts = salts;
        this.start = start;
        this.at = at;
        this.size = size;
        this.packed = packed;
        this.key = key;
        // Chunks are sorted and disjoint, so the last one ends the range: a last start of 0x10000
        // with size 0x8000 gives Length 0x18000.
        Length = start.Length == 0 ? 0 : start[^1] + size[^1];
        block = new byte[maxChunk];
        raw = new byte[maxChunk];
    }

    /// The file's first four bytes, or 0 when it can't be read.
    public static uint Magic(string path)
    {
        try
        {
            using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> b = stackalloc byte[4];
            // A file shorter than four bytes yields 0, like an unreadable one.
            return RandomAccess.Read(h, b, 0) == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(b) : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return 0; }
    }

    //salts can be null when every archive a source would want is plain.
    public static DecimaArchive? Open(string path, Salts? salts, NixxesReader.Meter? meter = null)
        => Open(path, salts, out _, meter);

    /// <summary>
    /// On success the archive owns the handle; on any failure the handle is disposed here and why
    /// says which check failed.
    /// </summary>
    public static DecimaArchive? Open(string path, Salts? salts, out string why, NixxesReader.Meter? meter = null)
    {
        SafeFileHandle h;
        try { h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { why = "can't be read"; return null; }
        try
        {
            var a = Parse(h, salts, meter, out why);
            if (a != null)
                return a;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException)
        { why = "can't be read"; }
        h.Dispose();
        return null;
    }

    public record struct Header(uint Magic, long FileSize, long DataSize, long Files, uint Chunks, uint MaxChunk);
    public const string WrongSize = "its header gives another file size";

    //the 40 bytes Parse opens on, decoded so a caller can tell an archive by another name.
    public static Header? ReadHeader(ReadOnlySpan<byte> head, Salts? salts)
    {
        if (head.Length < HeaderSize)
            return null;
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(head);
        // An encrypted header cannot be unmasked without salts, so it is treated as unrecognised.
        if ((magic != Plain && magic != Encrypted) || (magic == Encrypted && salts == null))
            return null;
        Span<byte> b = stackalloc byte[EntrySize];
        // Bytes 4..8 hold the mask seed and bytes 8..40 hold the header fields.
        head.Slice(8, EntrySize).CopyTo(b);
        if (magic == Encrypted)
        {
            // The two 16-byte halves are masked with consecutive seeds.
            uint seed = BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);
            salts.Xor(b[..16], seed);
            salts.Xor(b[16..], seed + 1);
        }
        // Decoded field offsets: file size at 0, data size at 8, file count at 16, chunk count at
        // 24, largest chunk at 28.
        return new Header(magic, BinaryPrimitives.ReadInt64LittleEndian(b), BinaryPrimitives.ReadInt64LittleEndian(b[8..]),
            BinaryPrimitives.ReadInt64LittleEndian(b[16..]), BinaryPrimitives.ReadUInt32LittleEndian(b[24..]),
            BinaryPrimitives.ReadUInt32LittleEndian(b[28..]));
    }

    private static DecimaArchive? Parse(SafeFileHandle h, Salts? salts, NixxesReader.Meter? meter, out string why)
    {
        long size = RandomAccess.GetLength(h);
        var head = new byte[HeaderSize];
        why = "not a Decima archive";
        if (RandomAccess.Read(h, head, 0) != HeaderSize || ReadHeader(head, salts) is not { } hd)
            return null;
        bool encrypted = hd.Magic == Encrypted;
        why = WrongSize;
        if (hd.FileSize != size)
            return null;
        why = "its header's counts don't fit the file";
        // File entries and chunk entries must both fit after the header. With a 360-byte file and
        // 4 chunks, (360-40)/32 - 4 allows at most 6 files.
        if (hd.Chunks > MaxChunks || hd.MaxChunk is 0 or > MaxChunk || hd.Files < 0 || hd.Files > (size - HeaderSize) / EntrySize - hd.Chunks)
            return null;
        why = "over the read budget";
        // The whole chunk table is charged to the meter before any of it is read; a null meter
        // sets no limit.
        if (meter?.Take((long)EntrySize * hd.Chunks) == false)
            return null;
        why = "its chunk table is truncated or out of bounds";

        // The chunk table follows the per-file entries, which are skipped.
        long entries = HeaderSize + (long)EntrySize * hd.Files;
        int count = (int)hd.Chunks;
        var start = new List<long>();
        var at = new List<long>();
        var size2 = new List<int>();
        var packed = new List<int>();
        var key = new List<uint>();
        // One window of up to 4096 entries (128 KiB) is reused for every batch; with no chunks it
        // is empty and the loop never runs.
        var win = new byte[EntrySize * Math.Min(4096, count)];
        for (int i = 0; i < count; i += 4096)
        {
            var n = Math.Min(4096, count - i);
            if (RandomAccess.Read(h, win.AsSpan(0, EntrySize * n), entries + (long)EntrySize * i) != EntrySize * n)
                return null;
            for (int e = 0; e < n; e++)
            {
                var entry = win.AsSpan(EntrySize * e, EntrySize);
                if (encrypted)
                    salts.XorEntry(entry);
                // Entry layout: start at 0, decompressed size at 8, key at 12, file offset at 16,
                // stored size at 24.
                long s = BinaryPrimitives.ReadInt64LittleEndian(entry), at_ = BinaryPrimitives.ReadInt64LittleEndian(entry[16..]);
                uint u = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]), p = BinaryPrimitives.ReadUInt32LittleEndian(entry[24..]);
                // Rejects a negative or far-off start, a zero or oversize length of either kind,
                // and stored bytes that would lie outside the file after the header.
                if (s < 0 || s / MaxRatio > size || u == 0 || u > hd.MaxChunk || s + u - MaxChunk > (long)MaxRatio * size
                    || p == 0 || p > MaxChunk || at_ < HeaderSize || at_ > size - p)
                    return null;
                start.Add(s); at.Add(at_); size2.Add((int)u); packed.Add((int)p);
                // XorEntry leaves bytes 12..16 as stored, so the key kept here is the value the
                // chunk key is later derived from.
                key.Add(BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]));
            }
        }
        //the readable space is disjoint ranges, and the seek is by start alone.
        var order = Enumerable.Range(0, count).OrderBy(i => start[i]).ToArray();
        // After sorting, each chunk must begin at or after the previous one's end. Start 0 with
        // size 100 followed by start 80 is rejected.
        for (int i = 1; i < count; i++)
            if (start[order[i]] < start[order[i - 1]] + size2[order[i - 1]])
            {
                why = "its chunks overlap";
                return null;
            }
        why = "";
        // DefaultIfEmpty makes the buffer size 0 when there are no chunks. Every array is
        // reordered by the same permutation so Read can binary-search start.
        return new DecimaArchive(h, encrypted ? salts : null, Math.Max(size2.DefaultIfEmpty().Max(), packed.DefaultIfEmpty().Max()),
            order.Select(i => start[i]).ToArray(), order.Select(i => at[i]).ToArray(),
            order.Select(i => size2[i]).ToArray(), order.Select(i => packed[i]).ToArray(), order.Select(i => key[i]).ToArray());
    }

    //gaps between chunks read as zeros. Throws past the end.
    public void Read(long from, Span<byte> output)
    {
        // A zero-length read at from == Length passes and copies nothing.
        if (from < 0 || from > Length || output.Length > Length - from)
            throw new InvalidDataException("past the archive's end");
        // A miss gives the complement of the next larger start, so ~i-1 is the chunk starting
        // before from. With starts {0,100,300} and from 150 this yields chunk 1, and from before
        // the first chunk yields -1.
        int i = Array.BinarySearch(start, from);
        if (i < 0) i = ~i - 1;
        for (var pos = from; output.Length > 0; )
        {
            // Moves on when before the first chunk or past the current chunk's end, that is,
            // inside a gap.
            if (i < 0 || pos >= start[i] + size[i])
                i++;
            if (pos < start[i])
            {
                // Zero-fills only up to the next chunk's start, then loops to copy from it.
                int n = (int)Math.Min(output.Length, start[i] - pos);
                output[..n].Clear();
                output = output[n..];
                pos += n;
                continue;
            }
            // c is the offset inside the chunk, and the copy stops at the chunk's end or at the
            // output's end.
            int c = (int)(pos - start[i]), n2 = Math.Min(output.Length, size[i] - c);
            Chunk(i).AsSpan(c, n2).CopyTo(output);
            output = output[n2..];
            pos += n2;
            i++;
        }
    }

    //the most recent chunk is kept, so reads within one chunk decompress and unmask it once.
    private int cached = -1;

    private byte[] Chunk(int i)
    {
        if (cached == i)
            return block;
        // Cleared first so that a failed read or decompression, which may have overwritten block,
        // never leaves the old chunk marked as cached.
        cached = -1;
        var data = raw.AsSpan(0, packed[i]);
        ReadRaw(data, at[i]);
        //the chunk's 16-byte key is MD5 of (Murmur3 of the plain entry XOR Salts.Data).
        if (salts != null) salts.XorChunk(data, PlainEntry(start[i], size[i], key[i]));
        Decompress(raw, packed[i], block, size[i]);
        cached = i;
        return block;
    }

    /// <summary>
    /// Picks the chunk with the smallest stored size among those whose stored size is below their
    /// decompressed size, or null when none is.
    /// </summary>
    internal (int chunk, int packed)? Compressed()
    {
        (int chunk, int packed)? v = null;
        for (int i = 0; i < Chunks; i++)
            if (packed[i] < size[i] && (v == null || packed[i] < v.Value.packed))
                v = (i, packed[i]);
        return v;
    }

    //a chunk's stored bytes, its decompressed size and the plain entry its key is taken from.
    internal (byte[] packed, int size, byte[] plainEntry) Raw(int i)
    {
        // The unsigned cast also rejects negative indices.
        if ((uint)i >= Chunks)
            throw new InvalidDataException("no such chunk");
        // The bytes are returned still masked and are read into a fresh array, so the cache and
        // shared buffers are untouched.
        var p = new byte[packed[i]];
        ReadRaw(p, at[i]);
        return (p, size[i], PlainEntry(start[i], size[i], key[i]));
    }

    private void ReadRaw(Span<byte> b, long offset)
    {
        int r;
        try { r = RandomAccess.Read(h, b, offset); }
        catch (IOException ex) { throw new InvalidDataException("archive unreadable", ex); }
        // A short read means the file ended before the chunk's stored bytes did.
        if (r != b.Length)
            throw new InvalidDataException("archive truncated");
    }

    //the block a chunk's MD5 key is taken from.
    internal static byte[] PlainEntry(long start, int size, uint key)
    {
        // Same layout as the first unmasked half of a chunk entry: start, then size, then key.
        var b = new byte[16];
        BinaryPrimitives.WriteInt64LittleEndian(b, start);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), size);    //a chunk's decompressed size
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(12), key);
        return b;
    }

    internal static void Decompress(byte[] src, int count, byte[] into, int want)
    {
        // The fallback decompressor returns no count, so n keeps want on that path.
        long n = want;
        try
        {
            App.Codecs.Load(false);
            if (OodleHelper.Instance is { } oodle)
                n = oodle.Decompress(src.AsSpan(0, count), into.AsSpan(0, want));
            else
                CUE4Parse.Compression.Compression.Decompress(src, 0, count, into, 0, want, CUE4Parse.Compression.CompressionMethod.Oodle);
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        { throw new InvalidDataException("an Oodle chunk doesn't decompress", ex); }
        if (n != want)
            throw new InvalidDataException("an Oodle chunk doesn't decompress to its size");
    }

    /// <summary>
    /// Only the handle needs releasing; the buffers are managed arrays.
    /// </summary>
    public void Dispose() => h.Dispose();

    // MurmurHash3 x64 128 of a single 16-byte block, with the seed set to 42.
    public static void Murmur3(ReadOnlySpan<byte> b16, Span<byte> out16)
    {
        ulong h1 = 42, h2 = 42;
        ulong k1 = BinaryPrimitives.ReadUInt64LittleEndian(b16), k2 = BinaryPrimitives.ReadUInt64LittleEndian(b16[8..]);
        k1 *= 0x87c37b91114253d5; k1 = BitOperations.RotateLeft(k1, 31); k1 *= 0x4cf5ad432745937f;
        h1 ^= k1; h1 = BitOperations.RotateLeft(h1, 27); h1 += h2; h1 = h1 * 5 + 0x52dce729;
        k2 *= 0x4cf5ad432745937f; k2 = BitOperations.RotateLeft(k2, 33); k2 *= 0x87c37b91114253d5;
        h2 ^= k2; h2 = BitOperations.RotateLeft(h2, 31); h2 += h1; h2 = h2 * 5 + 0x38495ab5;
        // Both halves are mixed with the input length, 16, before the finalisation step.
        h1 ^= 16; h2 ^= 16;
        h1 += h2; h2 += h1;
        h1 = Fmix(h1); h2 = Fmix(h2);
        h1 += h2; h2 += h1;
        BinaryPrimitives.WriteUInt64LittleEndian(out16, h1);
        BinaryPrimitives.WriteUInt64LittleEndian(out16[8..], h2);
    }

    /// <summary>
    /// Final avalanche step applied to each 64-bit half.
    /// </summary>
    private static ulong Fmix(ulong k)
    {
        k ^= k >> 33; k *= 0xff51afd7ed558ccd;
        k ^= k >> 33; k *= 0xc4ceb9fe1a85ec53;
        return k ^ (k >> 33);
    }

    /// An encrypted archive's salts: a 12-byte IV for the header and entries, 16 bytes for chunk keys.
    public sealed class Salts
    {
        /// <summary>
        /// Length checked to be 12 by the constructor; it fills bytes 4..16 of each mask seed.
        /// </summary>
        public byte[] Iv { get; }
        public byte[] Data { get; }

        public Salts(byte[] iv, byte[] data)
        {
            if (iv.Length != 12 || data.Length != 16)
                throw new ArgumentException("salts are 12 and 16 bytes");
            Iv = iv;
            Data = data;
        }

        /// <summary>
        /// The mask is Murmur3 of the key in bytes 0..4 followed by the IV. Because XOR undoes
        /// itself, the same call both masks and unmasks.
        /// </summary>
        public void Xor(Span<byte> b16, uint key)
        {
            Span<byte> seed = stackalloc byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(seed, key);
            Iv.CopyTo(seed[4..]);
            Span<byte> m = stackalloc byte[16];
            DecimaArchive.Murmur3(seed, m);
            for (int i = 0; i < 16; i++) b16[i] ^= m[i];
        }

        //each 16-byte half, restoring the stored key
        public void XorEntry(Span<byte> e32)
        {
            // Each half's bytes 12..16 stay unmasked and act as that half's own seed. Xor
            // scrambles them too, so they are written back afterward.
            for (int i = 0; i < EntrySize; i += 16)
            {
                var b = e32.Slice(i, 16);
                var key = BinaryPrimitives.ReadUInt32LittleEndian(b[12..]);
                Xor(b, key);
                BinaryPrimitives.WriteUInt32LittleEndian(b[12..], key);
            }
        }

        /// <summary>
        /// Derives the 16-byte key from the plain entry and XORs it over the data, which is again
        /// symmetric.
        /// </summary>
        public void XorChunk(Span<byte> data, ReadOnlySpan<byte> plainEntry16)
        {
            Span<byte> key = stackalloc byte[16];
            ChunkKey(plainEntry16, key);
            XorRepeated(data, key);
        }

        /// <summary>
        /// key16 must have room for the 16-byte MD5 digest.
        /// </summary>
        internal void ChunkKey(ReadOnlySpan<byte> plainEntry16, Span<byte> key16)
        {
            Span<byte> input = stackalloc byte[16];
            DecimaArchive.Murmur3(plainEntry16, input);
            for (int i = 0; i < 16; i++)
                input[i] ^= Data[i];
            MD5.HashData(input, key16);
        }

        internal static void XorRepeated(Span<byte> data, ReadOnlySpan<byte> key16)
        {
            // i & 15 cycles through the key every 16 bytes, the same as i % 16 for these
            // non-negative indices.
            for (int i = 0; i < data.Length; i++)
                data[i] ^= key16[i & 15];
        }
    }
}
