using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BelraRex.Core.Planning;

namespace BelraRex.Core.Vulkan;

/// <summary>
/// A Fossilize database of v5/v6, read off its entries' headers, merged and written.
/// </summary>
public static class Foz
{
    public const int
        ApplicationInfo = 0,
        ShaderModule = 4,
        Graphics = 6,
        Compute = 7,
        BlobLink = 8,
        RayTracing = 9,
        BucketInfo = 10, TagCount = 11;

    public static bool IsPipeline(int tag) => tag is Graphics or Compute or RayTracing;

    public const int Version = 6, MinVersion = 5;

    private static readonly byte[] Magic = [0x81, .. "FOSSILIZEDB"u8, 0, 0, 0];

    /// <summary>
    /// The header is 56 bytes: a 40-character name, the payload length at byte 40, the format at
    /// 44, and the unpacked size at 52.
    /// </summary>
    private const int NameLength = 40, HeadLength = 8 + 16 + 4 + 4 + 4 + 4 + 8 + 8;

    public const int MaxPayload = 64 << 20, MaxEntries = 4_000_000;

    public const long MaxInbox = 4L << 30;

    /// <summary>
    /// Tag 5 appears twice, so a record of either render-pass section counts as shared.
    /// </summary>
    private static readonly (int Tag, string Section)[] Sections =
        [(1, "samplers"), (2, "setLayouts"), (3, "pipelineLayouts"), (5, "renderPasses"), (5, "renderPasses2"), (6, "graphicsPipelines"), (7, "computePipelines"), (9, "raytracingPipelines")];

    public const char SharedTag = 'F';

    public const int MaxShared = 1 << 20;

    /// <summary>
    /// An entry's name: its tag in 24 hex digits, then its hash in 16.
    /// </summary>
    public static string Name(int tag, ulong hash) => $"{tag:x24}{hash:x16}";

    /// <summary>
    /// The entries of an archive, read off their headers without unpacking a payload.
    /// A file that isn't an archive throws; a torn last entry ends the list.
    /// </summary>
    public static List<Entry> List(Stream f) => List(f, out _);

    public static List<Entry> List(Stream f, out long end)
    {
        var entries = new List<Entry>();
        end = Walk(f, e =>
        {
            entries.Add(e);
            return true;
        });
        return entries;
    }

    /// <summary>
    /// The first entry <paramref name="match"/> is true of; the walk stops there.
    /// </summary>
    public static Entry? First(Stream f, Func<Entry, bool> match)
    {
        Entry? found = null;
        Walk(f, e =>
        {
            if (!match(e)) return true;
            found = e;
            return false;
        });
        return found;
    }

    private static long Walk(Stream f, Func<Entry, bool> each)
    {
        var head = new byte[HeadLength];
        f.Position = 0;

        // The version byte comes right after the magic, so at least Magic.Length + 1 bytes must be
        // there before anything is compared.
        if (f.ReadAtLeast(head.AsSpan(0, Magic.Length + 1), Magic.Length + 1, throwOnEndOfStream: false) < Magic.Length + 1
            || !head.AsSpan(0, Magic.Length).SequenceEqual(Magic)
            || head[Magic.Length] is < MinVersion or > Version)
            throw new InvalidDataException("not a Fossilize v5 or v6 archive");

        var seen = new HashSet<(int Tag, ulong Hash)>();
        var offset = (long)(Magic.Length + 1);
        var size = f.Length;
        while (offset + HeadLength <= size)
        {
            f.Position = offset;
            f.ReadExactly(head);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(NameLength));
            if (length > MaxPayload)
                throw new InvalidDataException($"an entry of {length} bytes at byte {offset}");

            // A torn last entry ends the walk without an error, so the offset returned is the end
            // of the last whole entry; Merge truncates to it before appending.
            if (offset + HeadLength + length > size) break; // a torn last entry: what's before it is the archive.
            if (!ulong.TryParse(Encoding.ASCII.GetString(head, 0, 24), NumberStyles.HexNumber, null, out var tag)
                || !ulong.TryParse(Encoding.ASCII.GetString(head, 24, 16), NumberStyles.HexNumber, null, out var hash))
                throw new InvalidDataException($"an entry name that isn't hex at byte {offset}");

            // The entry's length includes its 56-byte header, so Copy moves the header and payload
            // together.
            var entry = new Entry((int)tag, hash, offset, HeadLength + length);
            offset += HeadLength + length;

            // The offset has already moved past this entry, so an entry skipped here still counts
            // toward the next header's position. Only the first copy of a (tag, hash) pair is
            // reported.
            if (tag >= TagCount || !seen.Add(((int)tag, hash))) continue; // tags past TagCount and repeated entries are skipped.
            if (seen.Count > MaxEntries) throw new InvalidDataException($"over {MaxEntries:N0} entries");
            // When the callback stops the walk, the offset returned is the end of the entry it
            // stopped at, not the end of the archive.
            if (!each(entry)) return offset;
        }
        return offset;
    }

    /// <summary>
    /// The entries of the archive at <paramref name="path"/>.
    /// </summary>
    public static List<Entry> List(string path)
    {
        using var f = OpenShared(path);
        return List(f);
    }

    /// <summary>
    /// A file opened for reading, shared against readers, writers and deleters alike.
    /// </summary>
    public static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

    /// <summary>
    /// An entry's record, unpacked.
    /// </summary>
    public static byte[] Payload(Stream f, Entry e)
    {
        var head = new byte[HeadLength];
        f.Position = e.Offset;
        f.ReadExactly(head);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(NameLength));
        var format = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(44));
        var inflated = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(52));
        // Both sizes are checked before allocating, so a forged header cannot request more than 64
        // MB.
        if (length > MaxPayload || inflated > MaxPayload) throw new InvalidDataException($"{e.Name}: a payload over {MaxPayload >> 20} MB");

        var packed = new byte[length];
        f.ReadExactly(packed);
        // Format 1 payloads are stored uncompressed and returned as read.
        if (format == 1) return packed;
        if (format != 2) throw new InvalidDataException($"{e.Name}: unknown format {format}");

        var record = new byte[inflated];
        using var z = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
        // The data must unpack to exactly the header's size. Falling short, or having even one
        // byte left over, throws.
        if (z.ReadAtLeast(record, record.Length, throwOnEndOfStream: false) != record.Length || z.ReadByte() >= 0) throw new InvalidDataException($"{e.Name}: unpacks to another size than its header's");
        return record;
    }

    /// <summary>
    /// Writes one entry, its payload packed at zlib's fastest setting.
    /// </summary>
    public static void Append(Stream f, int tag, ulong hash, byte[] payload)
    {
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Fastest, leaveOpen: true))
            z.Write(payload);

        var head = new byte[HeadLength];
        Encoding.ASCII.GetBytes(Name(tag, hash).AsSpan(), head);
        // Format 2 means zlib. The length field holds the packed size, and byte 52 holds the size
        // the payload unpacks to.
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(NameLength), (uint)packed.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(44), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(52), (uint)payload.Length);
        f.Write(head);
        // GetBuffer can be longer than the data, so only the first Length bytes are written.
        f.Write(packed.GetBuffer(), 0, (int)packed.Length);
    }

    /// <summary>
    /// Writes an entry of a name only: a length of 0 and an uncompressed format.
    /// </summary>
    public static void AppendName(Stream f, int tag, ulong hash)
    {
        var head = new byte[HeadLength];
        Encoding.ASCII.GetBytes(Name(tag, hash).AsSpan(), head);
        // Format 1 means stored as is. A zero length means Payload returns an empty array.
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(44), 1);
        f.Write(head);
    }

    public static void WriteMagic(Stream f) => f.Write([.. Magic, Version]);

    /// <summary>
    /// An entry's bytes, header and all, copied whole off one stream onto another.
    /// </summary>
    public static void Copy(Stream from, Entry e, Stream to)
    {
        from.Position = e.Offset;
        // The buffer is capped at 1 MB. Every entry is at least 56 bytes long because Length
        // includes the header, so the buffer is never empty.
        var buf = new byte[(int)Math.Min(e.Length, 1 << 20)];
        for (var left = e.Length; left > 0;)
        {
            var n = (int)Math.Min(left, buf.Length);
            from.ReadExactly(buf, 0, n);
            to.Write(buf, 0, n);
            left -= n;
        }
    }

    /// <summary>
    /// Appends to the archive at <paramref name="store"/> the entries of <paramref name="from"/>
    /// it doesn't have yet, after its last whole entry, and returns them.
    /// </summary>
    public static List<Entry> Merge(string store, Stream from)
    {
        var pulled = List(from);
        // FileShare.Read keeps other writers out while entries are appended after the recorded
        // end.
        using (var f = new FileStream(store, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
        {
            List<Entry> have;
            long end;
            // An empty or new file gets the magic and version first, so the appended entries
            // follow a valid start.
            if (f.Length == 0) { WriteMagic(f); end = f.Position; have = []; }
            else have = List(f, out end);
            var had = have.Select(e => (e.Tag, e.Hash)).ToHashSet();
            var add = pulled.Where(e => !had.Contains((e.Tag, e.Hash))).ToList();
            if (add.Count == 0) return [];

            // Truncating to the end drops any torn tail, so new entries follow directly after the
            // last whole one.
            f.SetLength(end);
            f.Position = end;
            // The buffer is 1 MB, so most entries are copied through in one write; Flush pushes
            // the rest before the file is closed.
            var appended = new BufferedStream(f, MaxShared);
            foreach (var e in add) Copy(from, e, appended);
            appended.Flush();
            return add;
        }
    }

    /// <summary>
    /// The shared records of the archive at <paramref name="path"/>: each entry of a known
    /// section whose payload unpacks and is shared, as a record of its name and payload.
    /// </summary>
    public static List<PsoDb.Rec> SharedRecords(string path)
    {
        using var f = OpenShared(path);
        var records = new List<PsoDb.Rec>();
        // Only tags listed in Sections are read, so shader modules, blob links and application
        // info never become shared records.
        foreach (var e in List(f).Where(x => Sections.Any(s => s.Tag == x.Tag)))
        {
            byte[] json;
            try { json = Payload(f, e); }
            catch (InvalidDataException) { continue; }

            if (IsShared(e.Tag, e.Hash, json))
                records.Add(new PsoDb.Rec(SharedTag, [.. Encoding.ASCII.GetBytes(e.Name), .. json]));
        }
        return records;
    }

    /// <summary>
    /// An archive of the shared records, or null if one of them isn't a shared record.
    /// Names whose records differ are left out.
    /// </summary>
    public static byte[] FromShared(IReadOnlyList<PsoDb.Rec> records, out int pipelines)
    {
        pipelines = 0;
        var byName = new Dictionary<string, (int Tag, ulong Hash, byte[]? Json)>(StringComparer.Ordinal);
        foreach (var r in records)
        {
            // Any record that isn't shared rejects the whole list, not just that record.
            if (r.Tag != SharedTag || r.Payload.Length <= NameLength) return null!;
            var name = Encoding.ASCII.GetString(r.Payload, 0, NameLength);
            // Only lowercase hex is accepted, matching what Name writes, so an uppercase name
            // cannot stand for the same entry twice.
            if (!name.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') || !ulong.TryParse(name[..24], NumberStyles.HexNumber, null, out var tag) || tag > TagCount || !ulong.TryParse(name[24..], NumberStyles.HexNumber, null, out var hash)) return null!;

            var json = r.Payload[NameLength..];
            // A name seen twice keeps its record only if both payloads are byte-identical. Once a
            // name holds null for differing bytes, it stays null for every later record, so it is
            // never written.
            if (IsShared((int)tag, hash, json)) byName[name] = (byName.TryGetValue(name, out var had) && (had.Json is null || !had.Json.SequenceEqual(json)) ? (had.Tag, had.Hash, null /* differing bytes */) : ((int)tag, hash, json));
        }

        var segment = new MemoryStream();
        WriteMagic(segment);
        foreach (var (tag, hash, json) in byName.Values)
            if (json is not null)
            {
                Append(segment, tag, hash, json);
                if (IsPipeline(tag)) pipelines++;
            }
        return segment.ToArray();
    }

    /// <summary>
    /// Whether a payload is the JSON of one section of its tag, holding one object named by its hash.
    /// </summary>
    private static bool IsShared(int tag, ulong hash, byte[] json)
    {
        if (json.Length > MaxShared) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;

            var kvs = doc.RootElement.EnumerateObject().ToList();
            if (kvs.Count != 2 || kvs.Count(p => p.Name == "version") != 1) return false;

            // Either property order is accepted. The count check above guarantees exactly one of
            // the two is "version".
            var (version, body) = kvs[0].Name == "version" ? (kvs[0], kvs[1]) : (kvs[1], kvs[0]);

            return version.Value.ValueKind == JsonValueKind.Number
                && version.Value.TryGetInt32(out _)
                && Sections.Contains((tag, body.Name))
                && body.Value.ValueKind == JsonValueKind.Object
                && body.Value.EnumerateObject().Select(o => o.Name).SequenceEqual([$"{hash:x16}"]);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public readonly record struct Entry(int Tag, ulong Hash, long Offset, long Length)
    {
        public string Name => Foz.Name(Tag, Hash);
    }
}
