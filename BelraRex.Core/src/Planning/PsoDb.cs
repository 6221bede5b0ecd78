using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BelraRex.Core.Planning;

/// <summary>
/// The record database the recorder writes, the planner and the warmer read: a run of records, each
/// a tag byte, a little-endian u32 payload length and the payload. A tag of '\0' ends the database,
/// so a zero-padded file reads as the records before the padding. Shader and root-signature blobs
/// ('B') are the SHA1 of their bytes followed by the bytes; everything else refers to them by that
/// SHA1, the all-zero SHA1 meaning no reference.
/// <para>
/// Payloads by tag: 'C' a compute pipeline (<see cref="Compute"/>), 'G' a graphics pipeline in the
/// order of the D3D12 graphics description, 'S' a pipeline-state stream (<see cref="Stream"/>), 'P'
/// a planned item (<see cref="ParseItem"/>), 'A' and 'R' state objects
/// (<see cref="ParseStateObject"/>), '3' and 'D' D3D11 draws (<see cref="ParseDraw11"/>), 'N' an
/// NV extension state (<see cref="NvState"/>).
/// </para>
/// </summary>
public static class PsoDb
{
    /// <summary>The all-zero SHA1: no reference.</summary>
    public const string Zero = "0000000000000000000000000000000000000000";

    /// <summary>
    /// One record. Key is the lowercase hex SHA1 of the payload, so any change to the payload, a
    /// rebound root signature included, makes another key.
    /// </summary>
    public sealed record Rec(char Tag, byte[] Payload)
    {
        private string? key;

        public string Key => key ??= Hex(SHA1.HashData(Payload));

        public bool Equals(Rec? other) => other is not null && Tag == other.Tag && Key == other.Key;

        public override int GetHashCode() => HashCode.Combine(Tag, Key);
    }

    /// <summary>
    /// One element of an input layout, as D3D12_INPUT_ELEMENT_DESC holds it: Offset is the aligned
    /// byte offset (uint.MaxValue to append), Class 0 per-vertex and 1 per-instance, Step the
    /// instance step rate. A struct, so a copy can be changed without touching the table it came
    /// from.
    /// </summary>
    public record struct LayoutElem(string Semantic, int Index, uint Format, uint Offset, uint Slot, uint Class, uint Step);

    /// <summary>
    /// A D3D11 draw: the shader references (Zero for an absent stage), the primitive topology,
    /// whether a pixel stage is bound, and the input layout.
    /// </summary>
    public sealed record Draw11(string Vs, string Gs, string Hs, string Ds, uint Topology, bool Ps, List<LayoutElem> Layout);

    /// <summary>A pipeline's root signature and its stages, keyed by D3D12 subobject type.</summary>
    public sealed record Pipeline(string Rs, Dictionary<int, string> Stages);

    /// <summary>
    /// What a state object is built from: its libraries and root signatures, and the keys of the
    /// state objects it adds to.
    /// </summary>
    public sealed record StateObject(IEnumerable<string> Libraries, IEnumerable<string> RootSignatures, List<string> Depends);

    /// <summary>
    /// An NV extension state for the record keyed Target. Bare: no extension state set.
    /// </summary>
    public sealed record NvState(string Target, uint Slot, uint Space, uint Options, bool Bare)
    {
        /// <summary>Reads a 36-byte 'N' payload: the target's SHA1, then four u32 words.</summary>
        public static NvState Parse(Rec r)
        {
            var p = r.Payload;
            uint W(int at) => BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(at));
            return new(Hex(p.AsSpan(0, 20)), W(20), W(24), W(28), W(20) == 0 && W(24) == 0 && W(28) == 0 && W(32) == 0);
        }
    }

    public static string Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(bytes);

    public static bool IsStateObject(char tag) => tag is 'A' or 'R';

    // ---------------------------------------------------------------- framing

    public static void Write(Stream s, char tag, byte[] payload)
    {
        Span<byte> head = stackalloc byte[5];
        head[0] = (byte)tag;
        BinaryPrimitives.WriteUInt32LittleEndian(head[1..], (uint)payload.Length);
        s.Write(head);
        s.Write(payload);
    }

    public static void WriteBlob(Stream s, string sha, byte[] bytes) => Write(s, 'B', [.. Convert.FromHexString(sha), .. bytes]);

    /// <summary>
    /// The records of a database file, read as they are asked for. The file may be written to or
    /// deleted meanwhile; a record cut short ends the sequence.
    /// </summary>
    public static IEnumerable<Rec> Read(string path)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20);
        foreach (var r in Read(f)) yield return r;
    }

    /// <summary>The records up to the end, a record cut short, or a '\0' tag.</summary>
    public static IEnumerable<Rec> Read(Stream s)
    {
        byte[] head = new byte[5];
        while (s.ReadAtLeast(head, 5, false) == 5 && head[0] != 0)
        {
            uint n = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(1));
            // A length past the end of a file is a record the writer had not finished.
            if (n > int.MaxValue || s.CanSeek && n > s.Length - s.Position) yield break;
            byte[] payload = new byte[n];
            if (s.ReadAtLeast(payload, payload.Length, false) < payload.Length) yield break;
            yield return new Rec((char)head[0], payload);
        }
    }

    // ---------------------------------------------------------------- payloads

    /// <summary>A 'C' payload: root signature, compute shader, then NodeMask and Flags (zero).</summary>
    public static byte[] Compute(string rs, string cs) => [.. Convert.FromHexString(rs), .. Convert.FromHexString(cs), .. new byte[8]];

    /// <summary>
    /// An input layout: u32 count, then per element u32 name length, the ASCII name, and u32
    /// Index, Format, Slot, Offset, Class, Step.
    /// </summary>
    public static byte[] LayoutBytes(IReadOnlyList<LayoutElem> layout)
    {
        using var m = new MemoryStream();
        U32(m, (uint)layout.Count);
        foreach (var e in layout)
        {
            byte[] name = Encoding.ASCII.GetBytes(e.Semantic);
            U32(m, (uint)name.Length);
            m.Write(name);
            foreach (uint v in (uint[])[(uint)e.Index, e.Format, e.Slot, e.Offset, e.Class, e.Step]) U32(m, v);
        }
        return m.ToArray();
    }

    /// <summary>A D3D12_VIEW_INSTANCING_DESC: u32 count, the views, then the flags.</summary>
    public static byte[] ViewInstancingBytes((uint Viewport, uint RtArray)[] views, uint flags)
    {
        using var m = new MemoryStream();
        U32(m, (uint)views.Length);
        foreach (var (viewport, rtArray) in views) { U32(m, viewport); U32(m, rtArray); }
        U32(m, flags);
        return m.ToArray();
    }

    /// <summary>
    /// An 'S' payload: i32 subobject count, then each subobject as u32 D3D12 subobject type and
    /// its body. Stages are keyed by subobject type. Left-out states take their D3D12 defaults
    /// (depth off without a depth format); a sample mask of -1 takes every sample; viewInstancing
    /// is a <see cref="ViewInstancingBytes"/> body.
    /// </summary>
    public static byte[] Stream(string rs, IReadOnlyDictionary<int, string> stages, IReadOnlyList<LayoutElem> input,
        uint topologyType, uint[] rtFormats, uint dsvFormat, byte[]? blend, int sampleMask, byte[]? rasterizer,
        byte[]? depthStencil, byte[]? viewInstancing)
    {
        var subs = new List<(uint Type, byte[] Body)>
        {
            (18, [1, 0, 0, 0]),
            (0, Convert.FromHexString(rs)),
            (12, LayoutBytes(input)),
            (13, new byte[4]),
            (14, Words(topologyType)),
        };
        foreach (var (t, h) in stages.OrderBy(s => s.Key)) subs.Add(((uint)t, Convert.FromHexString(h)));
        subs.Add((8, blend ?? DefaultBlend()));
        subs.Add((21, depthStencil ?? DefaultDepthStencil(dsvFormat != 0)));
        subs.Add((16, Words(dsvFormat)));
        subs.Add((10, rasterizer ?? Words(3, 3, 0, 0, 0, 0, 1, 0, 0, 0, 0)));
        var rt = new uint[9];
        rt[0] = (uint)rtFormats.Length;
        rtFormats.CopyTo(rt, 1);
        subs.Add((15, Words(rt)));
        subs.Add((17, Words(1, 0)));
        subs.Add((9, Words((uint)sampleMask)));
        if (viewInstancing is not null) subs.Add((22, viewInstancing));
        using var m = new MemoryStream();
        U32(m, (uint)subs.Count);
        foreach (var (t, body) in subs) { U32(m, t); m.Write(body); }
        return m.ToArray();
    }

    // D3D12_BLEND_DESC defaults: no blending, every channel written.
    private static byte[] DefaultBlend()
    {
        var b = new byte[328];
        for (int i = 0; i < 8; i++)
        {
            Words(0, 0, 1, 2, 1, 1, 2, 1, 4).CopyTo(b, 8 + 40 * i);
            b[8 + 40 * i + 36] = 0xF;
        }
        return b;
    }

    // D3D12_DEPTH_STENCIL_DESC1 defaults: depth test less and write, no stencil, no bounds test.
    private static byte[] DefaultDepthStencil(bool depth)
    {
        var b = new byte[56];
        Words(depth ? 1u : 0, 1, 2, 0).CopyTo(b, 0);
        b[16] = b[17] = 0xFF;
        Words(1, 1, 1, 8, 1, 1, 1, 8).CopyTo(b, 20);
        return b;
    }

    // ---------------------------------------------------------------- parsing

    /// <summary>
    /// The root signature and stages of a 'C', 'G' or 'S' record; stages with no shader are left
    /// out. Throws InvalidDataException for another tag or a malformed stream.
    /// </summary>
    public static Pipeline Parse(Rec r)
    {
        var p = r.Payload;
        var stages = new Dictionary<int, string>();
        void Add(int stage, string h) { if (h != Zero) stages[stage] = h; }
        switch (r.Tag)
        {
            case 'C':
                Add(6, Hex(p.AsSpan(20, 20)));
                return new(Hex(p.AsSpan(0, 20)), stages);
            case 'G':
                // VS, PS, DS, HS, GS follow the root signature, as in the D3D12 description.
                foreach (var (stage, k) in ((int[])[1, 2, 3, 4, 5]).Select((s, k) => (s, k)))
                    Add(stage, Hex(p.AsSpan(20 + 20 * k, 20)));
                return new(Hex(p.AsSpan(0, 20)), stages);
            case 'S':
                string? rs = null;
                foreach (var (type, at, length) in Subobjects(p))
                    if (type == 0) rs = Hex(p.AsSpan(at, length));
                    else if (IsStage(type)) Add((int)type, Hex(p.AsSpan(at, length)));
                return new(rs ?? throw new InvalidDataException("stream without a root signature"), stages);
            default:
                throw new InvalidDataException($"'{r.Tag}' is not a pipeline");
        }
    }

    /// <summary>
    /// A 'P' payload: the key of the record it is planned from, its root signature, then u32
    /// count and per stage u32 subobject type and SHA1. Throws ArgumentException when cut short or
    /// followed by more bytes.
    /// </summary>
    public static (string Template, string Rs, Dictionary<int, string> Stages) ParseItem(byte[] payload)
    {
        var p = payload.AsSpan();
        int n = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(p.Slice(40, 4)));
        if (p.Length != checked(44 + 24 * n)) throw new ArgumentException("planned item of the wrong length");
        var stages = new Dictionary<int, string>();
        for (int i = 0; i < n; i++)
            stages[(int)BinaryPrimitives.ReadUInt32LittleEndian(p[(44 + 24 * i)..])] = Hex(p.Slice(48 + 24 * i, 20));
        return (Hex(p[..20]), Hex(p.Slice(20, 20)), stages);
    }

    /// <summary>A '3' or 'D' payload: VS, GS, HS, DS, u32 topology, u8 pixel stage, the layout.</summary>
    public static Draw11 ParseDraw11(byte[] payload)
    {
        var p = payload.AsSpan();
        var (layout, end) = Layout(payload, 85);
        if (end != p.Length) throw new InvalidDataException("draw of the wrong length");
        return new(Hex(p[..20]), Hex(p.Slice(20, 20)), Hex(p.Slice(40, 20)), Hex(p.Slice(60, 20)),
            BinaryPrimitives.ReadUInt32LittleEndian(p.Slice(80, 4)), p[84] != 0, layout);
    }

    /// <summary>
    /// An 'A' or 'R' payload: u32 count and the libraries' SHA1s, the same for the root signatures
    /// and for the keys of the state objects it adds to, a flags byte (1: it carries a launch
    /// alias), then the description of its subobjects. Throws InvalidDataException when cut short.
    /// </summary>
    public static StateObject ParseStateObject(Rec r)
    {
        var (libraries, rootSignatures, depends, _, _) = StateObjectParts(r);
        return new(libraries, rootSignatures, depends);
    }

    /// <summary>Whether a state object carries a launch alias.</summary>
    public static bool HasLaunchAlias(Rec r) => (StateObjectParts(r).Flags & 1) != 0;

    /// <summary>
    /// What a state object is apart from what it adds to and its flags: equal objects recorded
    /// under different keys have the same identity.
    /// </summary>
    public static string StateObjectIdentity(Rec r)
    {
        var (libraries, rootSignatures, _, _, body) = StateObjectParts(r);
        return Hex(SHA1.HashData([.. libraries.SelectMany(Convert.FromHexString), .. rootSignatures.SelectMany(Convert.FromHexString), .. body]));
    }

    private static (List<string> Libraries, List<string> RootSignatures, List<string> Depends, byte Flags, byte[] Body) StateObjectParts(Rec r)
    {
        if (!IsStateObject(r.Tag)) throw new InvalidDataException($"'{r.Tag}' is not a state object");
        var p = r.Payload;
        int at = 0;
        List<string> List()
        {
            if (p.Length - at < 4) throw new InvalidDataException("state object cut short");
            uint n = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(at));
            at += 4;
            if (n > (p.Length - at) / 20) throw new InvalidDataException("state object cut short");
            var list = new List<string>();
            for (int i = 0; i < n; i++, at += 20) list.Add(Hex(p.AsSpan(at, 20)));
            return list;
        }
        var libraries = List();
        var rootSignatures = List();
        var depends = List();
        if (at >= p.Length) throw new InvalidDataException("state object cut short");
        return (libraries, rootSignatures, depends, p[at], p[(at + 1)..]);
    }

    /// <summary>The stream-output subobject of an 'S' record, or null when it has none.</summary>
    public static byte[]? StreamOutputOf(Rec r)
    {
        if (r.Tag != 'S') return null;
        foreach (var (type, at, length) in Subobjects(r.Payload))
            if (type == 7) return r.Payload.AsSpan(at, length).ToArray();
        return null;
    }

    /// <summary>
    /// The record with its root signature replaced; for 'C', 'G', 'S' and 'P', which gives it a
    /// new key.
    /// </summary>
    public static Rec WithRootSignature(Rec r, string rs)
    {
        var p = (byte[])r.Payload.Clone();
        int at = r.Tag switch
        {
            'C' or 'G' => 0,
            'P' => 20,
            'S' => Subobjects(p).Where(s => s.Type == 0).Select(s => s.At).DefaultIfEmpty(-1).First(),
            _ => -1,
        };
        if (at < 0) throw new InvalidDataException($"'{r.Tag}' record without a root signature");
        Convert.FromHexString(rs).CopyTo(p, at);
        return new(r.Tag, p);
    }

    /// <summary>Throws InvalidDataException unless a pipeline or item record is whole.</summary>
    public static void Check(Rec r)
    {
        var p = r.Payload;
        try
        {
            switch (r.Tag)
            {
                case 'C':
                    if (p.Length != 48) throw new InvalidDataException("compute pipeline of the wrong length");
                    break;
                case 'G':
                    // The root signature and five stages, the 428 bytes of state before the input
                    // layout and the 56 after, then NodeMask and Flags.
                    if (p.Length < 548 || Layout(p, 548).End + 64 != p.Length)
                        throw new InvalidDataException("graphics pipeline of the wrong length");
                    break;
                case 'S':
                    _ = Parse(r);
                    break;
                case 'P':
                    _ = ParseItem(p);
                    break;
                case '3' or 'D':
                    _ = ParseDraw11(p);
                    break;
                case 'A' or 'R':
                    _ = StateObjectParts(r);
                    break;
            }
        }
        catch (Exception e) when (e is ArgumentException or OverflowException) { throw new InvalidDataException(e.Message, e); }
    }

    private static bool IsStage(uint type) => type is >= 1 and <= 6 or 24 or 25;

    /// <summary>The subobjects of an 'S' payload as type, body offset and body length.</summary>
    private static List<(uint Type, int At, int Length)> Subobjects(byte[] p)
    {
        if (p.Length < 4) throw new InvalidDataException("stream cut short");
        int n = BinaryPrimitives.ReadInt32LittleEndian(p);
        var list = new List<(uint, int, int)>();
        int at = 4;
        for (int i = 0; i < n; i++)
        {
            if (p.Length - at < 4) throw new InvalidDataException("stream cut short");
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(at));
            at += 4;
            int length = type switch
            {
                0 or (>= 1 and <= 6) or 24 or 25 => 20,
                7 => StreamOutputLength(p, at),
                8 => 328,
                9 or 13 or 14 or 16 or 18 or 20 => 4,
                10 => 44,
                11 => 52,
                12 => Layout(p, at).End - at,
                15 => 36,
                17 => 8,
                21 => 56,
                22 => ViewInstancingLength(p, at),
                _ => throw new InvalidDataException($"stream subobject {type} unknown"),
            };
            if (p.Length - at < length) throw new InvalidDataException("stream cut short");
            list.Add((type, at, length));
            at += length;
        }
        if (at != p.Length) throw new InvalidDataException("stream followed by more bytes");
        return list;
    }

    // A D3D12_STREAM_OUTPUT_DESC: u32 count, per entry u32 name length, the name, and u32 Stream,
    // SemanticIndex, StartComponent, ComponentCount, OutputSlot; u32 count and the strides; u32
    // RasterizedStream.
    private static int StreamOutputLength(byte[] p, int at)
    {
        int i = at;
        uint n = Word(p, ref i);
        for (uint k = 0; k < n; k++)
        {
            uint name = Word(p, ref i);
            i = checked(i + (int)name + 20);
        }
        uint strides = Word(p, ref i);
        return checked(i + 4 * (int)strides + 4 - at);
    }

    private static int ViewInstancingLength(byte[] p, int at)
    {
        int i = at;
        return checked(4 + 8 * (int)Word(p, ref i) + 4);
    }

    private static uint Word(byte[] p, ref int at)
    {
        if (at < 0 || p.Length - at < 4) throw new InvalidDataException("cut short");
        uint v = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(at));
        at += 4;
        return v;
    }

    /// <summary>The layout at <paramref name="at"/> and the offset just past it.</summary>
    private static (List<LayoutElem> Layout, int End) Layout(byte[] p, int at)
    {
        uint n = Word(p, ref at);
        var layout = new List<LayoutElem>();
        for (uint k = 0; k < n; k++)
        {
            uint length = Word(p, ref at);
            if (length > p.Length - at) throw new InvalidDataException("layout cut short");
            string name = Encoding.ASCII.GetString(p, at, (int)length);
            at += (int)length;
            uint index = Word(p, ref at), format = Word(p, ref at), slot = Word(p, ref at), offset = Word(p, ref at),
                cls = Word(p, ref at), step = Word(p, ref at);
            layout.Add(new(name, (int)index, format, offset, slot, cls, step));
        }
        return (layout, at);
    }

    private static void U32(Stream s, uint v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        s.Write(b);
    }

    private static byte[] Words(params uint[] words)
    {
        var b = new byte[4 * words.Length];
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4 * i), words[i]);
        return b;
    }
}
