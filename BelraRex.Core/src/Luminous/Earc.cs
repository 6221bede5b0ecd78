using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BelraRex.Core.Luminous;

/// <summary>Luminous engine asset archive (".earc"): a 64-byte header, a 40-byte record per entry and a table
/// of NUL-terminated UTF-8 URIs. Protected archives mask each record's sizes and offset; compressed entries
/// are stored as length-prefixed zlib chunks.</summary>
public static class Earc
{
    public const uint Magic = 0x46415243;        // "CRAF", little-endian

    public const uint Version = 0x0003_0014;

    private const uint ProtectedBit = 0x8000_0000;

    private const uint Compressed = 0x02;

    private const int HeaderSize = 64;

    private const int EntrySize = 40;

    private const int MaxEntries = 4 << 20;

    private const int MaxUris = 256 << 20;              // string table size

    private const int MaxChunk = 64 << 20;              // per-entry chunk size

    private const int MaxUri = 1 << 10;                 // a URI, from its offset to the first NUL

    private const int MaxFoundUris = 64 << 20;

    public const int MaxEntry = 64 << 20;               // one entry, stored or decompressed

    /// <summary>The archive's version with its protected bit cleared (0x30014 is 3.20), or null when the file
    /// can't be read or isn't an archive.</summary>
    public static uint? VersionOf(string path)
    {
        try
        {
            using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var head = new byte[8];

            if (RandomAccess.Read(h, head, 0) != head.Length || U32(head, 0) != Magic)
                return null;

            return U32(head, 4) & ~ProtectedBit;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The entries whose uri ends in <paramref name="suffix"/>. Protected archives have their records
    /// unmasked first; plain archives are parsed as is.</summary>
    public static List<Entry>? Entries(SafeFileHandle h, string suffix)
    {
        var size = RandomAccess.GetLength(h);

        var head = new byte[HeaderSize];

        if (size < HeaderSize || RandomAccess.Read(h, head, 0) != HeaderSize || U32(head, 0) != Magic)
            return null;

        var version = U32(head, 4);

        if ((version & ~ProtectedBit) != Version)
            return null;

        var namecount = U32(head, 8);
        var tablestart = U32(head, 16);
        var urisstart = U32(head, 20);
        var urisend = U32(head, 24);

        // The header gives the chunk size in KiB, so 128 means 131072 bytes.
        var chunk = U32(head, 36) * 1024L;

        // The product is taken in ulong so a large namecount can't wrap. namecount is capped
        // first, which keeps the later int casts in range.
        if (namecount > MaxEntries || (long)(tablestart + namecount * (ulong)EntrySize) > size || urisstart > urisend ||
            urisend > size || urisend - urisstart > MaxUris || chunk == 0 || chunk > MaxChunk)
        {
            throw new InvalidDataException("archive header out of range");
        }

        var table = new byte[(int)namecount * EntrySize];
        var uris = new byte[(int)(urisend - urisstart)];

        if (RandomAccess.Read(h, table, tablestart)  != table.Length ||
            RandomAccess.Read(h, uris, urisstart) != uris.Length)
        {
            throw new InvalidDataException("archive tables cut short");
        }

        // The archive's hash, read at header offset 40, seeds the mask.
        Mask? mask = (version & ProtectedBit) != 0 ? new Mask(BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(40))) : null;

        var suffixBytes = Encoding.UTF8.GetBytes(suffix);
        var entries = new List<Entry>();
        var uriBytes = 0L;

        // The mask's state chains from record to record. Every record must be unmasked in table
        // order, including the ones skipped below, or all later records decode wrong.
        for (long i = 0; i < namecount; i++)
        {
            var record = table.AsSpan((int)(i * EntrySize), EntrySize);

            var hash      = BinaryPrimitives.ReadUInt64LittleEndian(record);
            var decoded   = U32(record, 8);
            var stored    = U32(record, 12);
            var uriAt     = U32(record, 20);
            var offset    = BinaryPrimitives.ReadUInt64LittleEndian(record[24..]);

            if (mask != null)
                mask.Apply(hash, ref decoded, ref stored, ref offset);

            // uriAt is an absolute file offset that must fall inside the URI table.
            if (uriAt < urisstart || uriAt >= urisend)
                continue;

            // At most MaxUri bytes are scanned. A URI with no NUL inside that window is skipped
            // rather than rejected.
            var rest = uris.AsSpan((int)(uriAt - urisstart), Math.Min(MaxUri, uris.Length - (int)(uriAt - urisstart)));
            var end = rest.IndexOf((byte)0);

            if (end < 0 || !rest[..end].EndsWith(suffixBytes))
                continue;

            // Ranges are only checked after unmasking and only for matched entries. Because stored
            // <= size, size - stored can't go negative.
            if (decoded > MaxEntry || stored > MaxEntry || stored > size || offset > (ulong)(size - stored))
                throw new InvalidDataException($"entry {i} out of range");

            // This caps the total bytes of matched URIs, not the table itself.
            if ((uriBytes += end) > MaxFoundUris)
                throw new InvalidDataException("archive URIs over budget");

            // Flags sits at record offset 16 and the chunk key at 38.
            entries.Add(new Entry(Encoding.UTF8.GetString(rest[..end]), U32(record, 16), (long)offset, (int)decoded, (int)stored,
                                 BinaryPrimitives.ReadUInt16LittleEndian(record[38..]), (int)chunk));
        }

        return entries;
    }

    /// <summary>One entry's decoded bytes. Flag 0x02 marks zlib chunks, each prefixed by its compressed and
    /// decompressed lengths and padded to a 4-byte boundary; every chunk must decompress to exactly its
    /// declared length, at most <see cref="Entry.ChunkSize"/>.</summary>
    /// <param name="h">An open handle to this archive.</param>
    /// <param name="e">The entry, as <see cref="Entries"/> returned it.</param>
    public static byte[] Read(SafeFileHandle h, Entry e)
    {
        var record = new byte[e.Stored];

        if (RandomAccess.Read(h, record, e.Offset) != record.Length)
            throw new InvalidDataException($"{e.Uri}: cut short");

        if ((e.Flags & Compressed) == 0)
        {
            if (e.Size > record.Length)
                throw new InvalidDataException($"{e.Uri}: cut short");

            return record[..e.Size];
        }

        var data = new byte[e.Size];
        var at = 0;
        var pos = 0;

        while (at < data.Length)
        {
            // Written as record.Length - 8 so that pos + 8 can't overflow. Each chunk starts with
            // two little-endian uints, the stored length and then the decompressed length.
            if (pos > record.Length - 8)
                throw new InvalidDataException($"{e.Uri}: chunk header past the end");

            var length = U32(record, pos);
            var unpacked = U32(record, pos + 4);

            // A keyed entry masks its first chunk's header.
            if (pos == 0 && e.Key != 0)
            {
                var key = ChunkKey(e.Key);

                length ^= (uint)(key >> 32);
                unpacked ^= (uint)key;
            }

            pos += 8;

            // A zero decompressed length would never advance at, so the loop could not finish. The
            // other checks keep the chunk inside both buffers.
            if (unpacked == 0 || unpacked > e.ChunkSize || unpacked > data.Length - at || length > record.Length - pos)
                throw new InvalidDataException($"{e.Uri}: chunk out of range");

            try
            {
                using var zlib = new ZLibStream(new MemoryStream(record, pos, (int)length), CompressionMode.Decompress);

                zlib.ReadExactly(data.AsSpan(at, (int)unpacked));

                // A chunk holding more output than its declared length is rejected rather than
                // silently cut.
                if (zlib.ReadByte() >= 0)
                    throw new InvalidDataException($"{e.Uri}: chunk decompresses past its length");
            }
            catch (EndOfStreamException)
            {
                throw new InvalidDataException($"{e.Uri}: chunk decompresses short");
            }

            at += (int)unpacked;
            pos += (int)length;
            // The next chunk header is 4-byte aligned, so a pos of 13 becomes 16.
            pos = (pos + 3) & ~3;
        }

        return data;
    }

    // Two LCG steps over the entry's key: the top 32 bits mask the first chunk's stored length, the low 32 bits
    // its decompressed one.
    internal static ulong ChunkKey(ushort key)
    {
        // Arithmetic wraps modulo 2^64 as unchecked ulong.
        static ulong Step(ulong x) => x * 1103515245UL + 12345UL;

        return Step(Step(key));
    }

    private static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);

    public sealed record Entry(string Uri, uint Flags, long Offset, int Size, int Stored, ushort Key, int ChunkSize);

    internal sealed class Mask
    {
        private const ulong Basis = 0xCBF29CE484222325;   // 64-bit FNV offset basis

        private const ulong Prime = 0x100000001B3;        // FNV_PRIME_64

        private ulong state;

        public Mask(ulong archiveHash) => this.state = Basis ^ archiveHash;

        public void Apply(ulong hash, ref uint size, ref uint stored, ref ulong offset)
        {
            // Each record's mask depends on the state left by the one before it and on the
            // record's own hash.
            var next = this.state * Prime ^ hash;

            size   ^= (uint)(next >> 32);
            stored ^= (uint)next;

            // The offset mask takes a second step with the complemented hash, and that step
            // becomes the state for the next record.
            this.state = next * Prime ^ ~hash;
            offset ^= this.state;
        }
    }
}
