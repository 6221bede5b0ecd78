namespace BelraRex.Core.CryEngine;

using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using BelraRex.Core.Games;

public sealed record CryBinding(ushort Stages, byte Register, byte Type, byte Flags, ulong Resource);

public sealed record CrySlot(byte Index, byte Kind, CryBinding[] Bindings);

/// <summary>
/// One resource layout from the shader cache: its key, its slots with their bindings,
/// and the optional flag word of the record.
/// </summary>
public sealed record CryLayout(ulong Id, CrySlot[] Slots, uint Flags = 0)
{
    // Bit 2 of the flag word.
    public bool SamplerTables => (Flags & 0b100) != 0;
}

/// <summary>
/// Reads the resource layout cache and the pipeline state cache from the game's shader cache pak.
/// </summary>
public static class CryLayouts
{
    public const string Entry = "shaders/cache/d3d12/resourcelayoutbincache.txt";
    const string Pak = "engine/shadercache.pak";
    const long MaxFile = 64L * 1024 * 1024;

    public static IReadOnlyDictionary<ulong, CryLayout> Read(string? installDir)
    {
        var pak = GameFiles.Find(installDir, Pak);
        if (!File.Exists(pak))
        {
            return new Dictionary<ulong, CryLayout>();
        }

        using var zip = CryEngineReader.OpenPak(installDir, pak);
        var entry = zip?.Entries.FirstOrDefault(x => x.FullName.Equals(Entry, StringComparison.OrdinalIgnoreCase));
        // An oversized entry is treated the same as a missing one, giving an empty result rather
        // than an error.
        if (entry == null || entry.Length > MaxFile)
        {
            return new Dictionary<ulong, CryLayout>();
        }

        // The size was capped above, so the cast from the entry's length fits in an array.
        var data = new byte[entry.Length];
        try
        {
            using var rd = entry.Open();
            rd.ReadExactly(data);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
            return new Dictionary<ulong, CryLayout>();
        }

        return Parse(data);
    }

    /// <summary>
    /// Walks the records in file order: a header, the body, and an optional newline after it.
    /// The walk ends where a header no longer frames. A key seen a second time keeps the first
    /// layout, and a body that won't walk is skipped; both are reported through the collection.
    /// </summary>
    public static Dictionary<ulong, CryLayout> Parse(ReadOnlySpan<byte> file, List<string>? rejected = null)
    {
        var layouts = new Dictionary<ulong, CryLayout>();
        int pos = 0;
        // Both tests guard the walk: a header must frame and its body must fit in what is left,
        // else the walk stops and the rest of the file is ignored.
        while (Header(file[pos..], out var key, out var length, out var head) && pos + head + length <= file.Length)
        {
            try
            {
                if (!layouts.TryAdd(key, Layout(key, file.Slice(pos + head, length))))
                {
                    rejected?.Add($"{key:x16}: key twice");
                }
            }
            catch (InvalidDataException e)
            {
                rejected?.Add($"{key:x16}: {e.Message}");
            }

            pos += head + length;
            // One newline may follow a body; any other byte there must start the next header.
            if (pos < file.Length && file[pos] == (byte)'\n')
            {
                pos++;
            }
        }

        return layouts;
    }

    // The pipeline state cache uses the same record framing as the layout cache.
    public const string PipelineEntry = "shaders/cache/d3d12/pipelinestatebincache.txt";
    const long MaxPipelineFile = 256L * 1024 * 1024;

    /// <summary>
    /// Effect name to the layouts its pipelines bind, each with whether it is a compute layout.
    /// Records that don't yield a mapping are counted in the collection by reason.
    /// </summary>
    public static IReadOnlyDictionary<string, HashSet<(ulong Layout, bool Compute)>> PipelineLayouts(
        string? installDir, Dictionary<string, int>? rejected = null)
    {
        var map = new Dictionary<string, HashSet<(ulong, bool)>>(StringComparer.Ordinal);
        var pak = GameFiles.Find(installDir, Pak);
        if (!File.Exists(pak))
        {
            return map;
        }

        using var zip = CryEngineReader.OpenPak(installDir, pak);
        var entry = zip?.Entries.FirstOrDefault(x => x.FullName.Equals(PipelineEntry, StringComparison.OrdinalIgnoreCase));
        if (entry == null || entry.Length > MaxPipelineFile)
        {
            return map;
        }

        var data = new byte[entry.Length];
        try
        {
            using var rd = entry.Open();
            rd.ReadExactly(data);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
            return map;
        }

        return Pipelines(data, rejected);
    }

    /// <summary>
    /// Walk the pipeline cache. Each body is walked from the first marker within its first 8 bytes,
    /// markers allowed between fields. A record must carry exactly one 8-byte layout field
    /// (4247 for a compute layout, 27867 for a graphics one) and exactly one effect name (24621).
    /// A record that can't be framed is counted as well.
    /// </summary>
    internal static Dictionary<string, HashSet<(ulong Layout, bool Compute)>> Pipelines(
        ReadOnlySpan<byte> file, Dictionary<string, int>? rejected = null)
    {
        // Counts are kept per reason, so the collection gives a tally rather than a list of
        // records.
        void Reject(string why) { if (rejected != null) { rejected[why] = rejected.GetValueOrDefault(why) + 1; } }
        var map = new Dictionary<string, HashSet<(ulong, bool)>>(StringComparer.Ordinal);
        int pos = 0;
        while (Header(file[pos..], out _, out var length, out var head) && pos + head + length <= file.Length)
        {
            try
            {
                var body = file.Slice(pos + head, length);
                // The marker is only looked for in the first 8 bytes; with none there, the body is
                // walked from its start.
                int start = body[..Math.Min(8, body.Length)].IndexOf(Marker);
                // Markers are skipped between pipeline fields, and a field id may repeat here,
                // which is why this walk does not go through Fields.
                var fields = Walk(body[Math.Max(start, 0)..], "pipeline", true);
                var kind = fields.Where(f => f.Id is 4247 or 27867).ToList();
                var name = fields.Where(f => f.Id == 24621).ToList();
                if (kind.Count != 1)
                {
                    // Two hits with different ids mean both kinds are present; two with the same
                    // id mean one kind was given twice.
                    Reject(kind.Count == 0 ? "no layout" : kind.Select(x => x.Id).Distinct().Count() > 1 ? "both a compute and a graphics layout" : "its layout twice");
                }
                else if (kind[0].Body.Length != 8)
                {
                    Reject("a layout field not 8 bytes");
                }
                else if (name.Count != 1)
                {
                    Reject(name.Count == 0 ? "no effect name" : "its effect name twice");
                }
                else
                {
                    // The name is ASCII with NUL padding; it is keyed in lower case.
                    var effect = Encoding.ASCII.GetString(name[0].Body).TrimEnd('\0').ToLowerInvariant();
                    if (!map.TryGetValue(effect, out var set))
                    {
                        map[effect] = set = [];
                    }

                    // The set keeps one entry per layout and kind, so a pipeline seen again under
                    // the same effect adds nothing.
                    set.Add((BinaryPrimitives.ReadUInt64LittleEndian(kind[0].Body), kind[0].Id == 4247));
                }
            }
            catch (InvalidDataException) { Reject("doesn't frame"); }

            pos += head + length;
            if (pos < file.Length && file[pos] == (byte)'\n')
            {
                pos++;
            }
        }
        // Only the pipeline walk reports leftover bytes; here they mean a header that didn't frame
        // or a body that ran past the end.
        if (pos < file.Length) { Reject("truncated"); }
        return map;
    }

    /// <summary>
    /// One record header, 32 bytes: spaces at 4, 21 and 26, the key as 16 hex digits at 5,
    /// the body length as 4 hex digits at 27, and a '|' at 31. Returns the key, the body length
    /// and how many bytes the header takes.
    /// </summary>
    internal static bool Header(ReadOnlySpan<byte> b, out ulong key, out int len, out int head)
    {
        key = 0; len = 0; head = 32;
        // Only the separators are checked here; the hex fields at 0 to 3 and 22 to 25 are not
        // read.
        if (b.Length < head || b[4] != ' ' || b[21] != ' ' || b[26] != ' ' || b[31] != '|')
        {
            return false;
        }

        // Each hex text must parse completely; a length parsed from 4 hex digits is never negative
        // and at most 65535.
        return ulong.TryParse(Encoding.ASCII.GetString(b.Slice(5, 16)), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out key)
            && int.TryParse(Encoding.ASCII.GetString(b.Slice(27, 4)), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out len);
    }

    internal static readonly byte[] Marker = [0x7f, 0xc1, 0xa4, 0xb1];

    // One layout: the slot list (15407) and an optional flag word (27306); one slot: its header (11985) with index (16696)
    // and kind (41821), and its bindings (30568); one binding: its bind point (11985) with type (41821), register (53197),
    // stages (34183), flags (24057) and a field 64715 that must be 0, and its resource (30568) with the handle (12997).
    static CryLayout Layout(ulong key, ReadOnlySpan<byte> body)
    {
        // A leading marker is dropped once; markers anywhere else in a layout body make it fail to
        // walk.
        if (body.StartsWith(Marker))
        {
            body = body[4..];
        }

        var slots = new List<CrySlot>();
        var top = Fields(body, "record");
        foreach (var sl in List(Get(top, 15407), "slot list"))
        {
            var slot = Fields(sl, "slot");
            var head = Fields(Get(slot, 11985), "slot header");
            var bindings = new List<CryBinding>();
            foreach (var bd in List(Get(slot, 30568), "binding list"))
            {
                var b = Fields(bd, "binding");
                var bp = Fields(Get(b, 11985), "bind point");
                // A bind point with a nonzero value here makes the whole layout be rejected, not
                // just the binding.
                if (Int(bp, 64715, 4) != 0)
                {
                    throw new InvalidDataException("bind point field cbfc isn't 0");
                }

                bindings.Add(new CryBinding((ushort)Int(bp, 34183, 2), (byte)Int(bp, 53197, 1), (byte)Int(bp, 41821, 1), (byte)Int(bp, 24057, 1),
                    (ulong)Int(Fields(Get(b, 30568), "binding resource"), 12997, 8)));
            }
            slots.Add(new CrySlot((byte)Int(head, 16696, 1), (byte)Int(head, 41821, 1), bindings.ToArray()));
        }

        // The flag word is read only when present, and then must be exactly 4 bytes; otherwise the
        // flags stay 0.
        return new CryLayout(key, slots.ToArray(), top.ContainsKey(27306) ? (uint)Int(top, 27306, 4) : 0);
    }

    /// <summary>
    /// One record as fields keyed by id. A field id seen twice is a record we won't trust.
    /// </summary>
    static Dictionary<ushort, byte[]> Fields(ReadOnlySpan<byte> b, string what)
    {
        var f = new Dictionary<ushort, byte[]>();
        foreach (var (id, value) in Walk(b, what))
        {
            if (!f.TryAdd(id, value))
            {
                throw new InvalidDataException($"{what} has field {id:x4} twice");
            }
        }
        return f;
    }

    /// <summary>
    /// Fields in order: a 16-bit id, a length byte (254 means a 16-bit length follows), that many bytes, repeat.
    /// A field cut short is an error. Where the caller allows it, a marker may stand between fields and is skipped.
    /// </summary>
    static List<(ushort Id, byte[] Body)> Walk(ReadOnlySpan<byte> b, string what, bool markers = false)
    {
        var list = new List<(ushort, byte[])>();
        int p = 0;
        while (p < b.Length)
        {
            if (markers && b[p..].StartsWith(Marker))
            {
                p += 4;
                continue;
            }

            // Three bytes are needed for an id and a length byte; fewer left over is a cut-off
            // field, not padding.
            if (b.Length - p < 3)
            {
                throw new InvalidDataException(what + " ends inside a field");
            }

            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(b[p..]);
            int len = b[p + 2];
            p += 3;
            // For example, length byte 0xfe followed by 0x10 0x01 gives a body of 0x0110, which is
            // 272 bytes.
            if (len == 0xfe)
            {
                if (b.Length - p < 2)
                {
                    throw new InvalidDataException(what + " ends inside a field length");
                }

                len = BinaryPrimitives.ReadUInt16LittleEndian(b[p..]);
                p += 2;
            }

            if (b.Length - p < len)
            {
                throw new InvalidDataException(what + " has a field past its end");
            }

            list.Add((id, b.Slice(p, len).ToArray()));
            p += len;
        }

        return list;
    }

    /// <summary>A list field: one count byte, then that many walked fields - an empty field can't be one.</summary>
    static List<byte[]> List(byte[] b, string what)
    {
        if (b.Length == 0)
        {
            throw new InvalidDataException(what + " has no count");
        }

        var list = Walk(b.AsSpan(1), what);
        // The count is one byte, so a list holds at most 255 entries; any bytes after the last
        // entry count as more fields.
        if (list.Count != b[0])
        {
            throw new InvalidDataException($"{what} counts {b[0]} but holds {list.Count}");
        }

        return [.. list.Select(x => x.Body)];
    }

    static byte[] Get(Dictionary<ushort, byte[]> f, ushort id) =>
        f.TryGetValue(id, out var v) ? v : throw new InvalidDataException($"no field {id:x4}");

    static long Int(Dictionary<ushort, byte[]> f, ushort id, int width)
    {
        var b = Get(f, id);
        if (b.Length != width)
        {
            throw new InvalidDataException($"field {id:x4} is {b.Length} bytes, not {width}");
        }

        // Narrow fields are zero-extended: a 2-byte field 0x34 0x12 reads as 0x1234.
        Span<byte> padded = stackalloc byte[8];
        padded.Clear();
        b.CopyTo(padded);
        return BinaryPrimitives.ReadInt64LittleEndian(padded);
    }
}
