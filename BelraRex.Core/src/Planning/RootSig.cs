using System.Buffers.Binary;
using BelraRex.Core.Carved;

namespace BelraRex.Core.Planning;

/// <summary>
/// D3D12 root signatures: their description as rows, serialized the way
/// D3D12SerializeVersionedRootSignature writes them (an RTS0 part in a DXBC container with its
/// checksum), so a rebuilt signature hashes like the recorded one; the stock signatures the rules
/// build; and the ranges a serialized one makes visible to each stage.
/// </summary>
public static partial class RootSig
{
    /// <summary>A root signature's flags and its parameters, each a row of [type, then the row's u32
    /// fields], with the three switches a rule may set: append the ranges to the stock ones, force
    /// version 1.0, restate each range's offset.</summary>
    /// <remarks>
    /// Rows by D3D12 root parameter type: 0 a descriptor table [0, visibility, ranges…], each range
    /// [range type (0 SRV, 1 UAV, 2 CBV, 3 sampler), count (uint.MaxValue unbounded), base register,
    /// space, flags unless Version10, offset when RangeOffsets (else appended)]; 1 root constants
    /// [1, visibility, register, space, 32-bit values]; 2, 3, 4 a root CBV, SRV, UAV [type,
    /// visibility, register, space, flags].
    /// </remarks>
    public sealed record Desc(uint Flags, IReadOnlyList<uint[]> Params, bool AppendRanges = false, bool Version10 = false,
        bool RangeOffsets = false);

    /// <summary>A description the serialized form cannot carry.</summary>
    public sealed class SerializeException(string message) : Exception(message);

    /// <summary>One range a root signature makes visible: a range type, its space, its first and
    /// last register (uint.MaxValue when unbounded) and the D3D12 shader visibility (0 all).</summary>
    public sealed record Range(uint Type, uint Space, uint Lo, uint Hi, uint Visibility);

    /// <summary>What a serialized root signature binds: its flags and every range, root
    /// descriptor, root constant and static sampler as a range.</summary>
    public sealed record Ranges(uint Flags, IReadOnlyList<Range> All);

    const uint Append = uint.MaxValue;

    /// <summary>
    /// The serialized root signature: a DXBC container holding one RTS0 part (version 1.0 when
    /// <see cref="Desc.Version10"/>, else 1.1) and the container checksum.
    /// <paramref name="staticSamplers"/> are whole 52-byte D3D12_STATIC_SAMPLER_DESCs.
    /// </summary>
    public static byte[] Serialize(Desc d, byte[] staticSamplers)
    {
        if (staticSamplers.Length % 52 != 0) throw new SerializeException($"static samplers of {staticSamplers.Length} bytes are not whole");
        uint version = d.Version10 ? 1u : 2u;
        int rangeWords = 4 + (d.Version10 ? 0 : 1) + (d.RangeOffsets ? 1 : 0);
        var head = new List<uint> { version, (uint)d.Params.Count, 24, (uint)staticSamplers.Length / 52, 0, d.Flags };
        var body = new List<uint>();
        // Parameter headers first, then each parameter's payload in order, then the samplers.
        uint at = 24 + 12 * (uint)d.Params.Count;
        var headers = new List<uint>();
        foreach (var (i, row) in d.Params.Index())
        {
            if (row.Length < 2) throw new SerializeException($"parameter {i} is cut short");
            if (row[1] > 7) throw new SerializeException($"parameter {i} has visibility {row[1]}");
            headers.AddRange([row[0], row[1], at + 4 * (uint)body.Count]);
            switch (row[0])
            {
                case 0:
                    if ((row.Length - 2) % rangeWords != 0) throw new SerializeException($"table {i} has a range cut short");
                    int n = (row.Length - 2) / rangeWords;
                    body.AddRange([(uint)n, at + 4 * (uint)body.Count + 8]);
                    bool samplers = false, others = false;
                    for (int k = 0; k < n; k++)
                    {
                        var r = row.AsSpan(2 + k * rangeWords, rangeWords);
                        if (r[0] > 3) throw new SerializeException($"table {i} has range type {r[0]}");
                        if (r[0] == 3) samplers = true; else others = true;
                        body.AddRange([r[0], r[1], r[2], r[3]]);
                        if (!d.Version10) body.Add(r[4]);
                        body.Add(d.RangeOffsets ? r[^1] : Append);
                    }
                    // The runtime refuses a table that mixes samplers with other descriptors.
                    if (samplers && others) throw new SerializeException($"table {i} mixes samplers with other descriptors");
                    break;
                case 1:
                    if (row.Length != 5) throw new SerializeException($"root constants {i} are not 5 words");
                    body.AddRange([row[2], row[3], row[4]]);
                    break;
                case 2 or 3 or 4:
                    if (row.Length != 5) throw new SerializeException($"root descriptor {i} is not 5 words");
                    body.AddRange([row[2], row[3]]);
                    if (!d.Version10) body.Add(row[4]);
                    break;
                default:
                    throw new SerializeException($"parameter {i} has type {row[0]}");
            }
        }
        head[4] = at + 4 * (uint)body.Count;
        var rts0 = new byte[4 * (head.Count + headers.Count + body.Count) + staticSamplers.Length];
        int w = 0;
        foreach (var x in head.Concat(headers).Concat(body)) { BinaryPrimitives.WriteUInt32LittleEndian(rts0.AsSpan(w), x); w += 4; }
        staticSamplers.CopyTo(rts0, w);
        return Container("RTS0"u8, rts0);
    }

    /// <summary>A DXBC container of one part, with its checksum filled in.</summary>
    internal static byte[] Container(ReadOnlySpan<byte> fourCC, byte[] part)
    {
        var c = new byte[32 + 4 + 8 + part.Length];
        "DXBC"u8.CopyTo(c);
        BinaryPrimitives.WriteUInt32LittleEndian(c.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(c.AsSpan(24), (uint)c.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(c.AsSpan(28), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(c.AsSpan(32), 36);
        fourCC.CopyTo(c.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(c.AsSpan(40), (uint)part.Length);
        part.CopyTo(c, 44);
        DxbcChecksum.Compute(c.AsSpan(20)).CopyTo(c.AsSpan(4));
        return c;
    }

    /// <summary>
    /// The ranges a serialized root signature (a container with RTS0) binds. Throws
    /// InvalidDataException when it does not read whole.
    /// </summary>
    public static Ranges Parse(byte[] rsDoc)
    {
        if (!Dxbc.RootSignatureValid(rsDoc)) throw new InvalidDataException("not a whole root signature");
        var rs = Dxbc.Part(rsDoc, "RTS0"u8).ToArray();
        uint U(int at) => BinaryPrimitives.ReadUInt32LittleEndian(rs.AsSpan(at));
        uint version = U(0);
        int range = version == 1 ? 20 : 24, sampler = version == 3 ? 56 : 52;
        var all = new List<Range>();
        for (int i = 0; i < U(4); i++)
        {
            int p = (int)U(8) + 12 * i, at = (int)U(p + 8);
            uint type = U(p), vis = U(p + 4);
            if (type == 0)
                for (int k = 0; k < U(at); k++)
                {
                    int r = (int)U(at + 4) + range * k;
                    uint count = U(r + 4), lo = U(r + 8);
                    all.Add(new(U(r), U(r + 12), lo, count == uint.MaxValue ? uint.MaxValue : lo + count - 1, vis));
                }
            else
                // Root constants read as a CBV; root CBV, SRV and UAV (2, 3, 4) as one register of
                // range type CBV, SRV, UAV.
                all.Add(new(type switch { 1 or 2 => 2u, 3 => 0u, _ => 1u }, U(at + 4), U(at), U(at), vis));
        }
        for (int i = 0; i < U(12); i++)
        {
            int s = (int)U(16) + sampler * i;
            all.Add(new(3, U(s + 44), U(s + 40), U(s + 40), U(s + 48)));
        }
        return new(U(20), all);
    }

    /// <summary>
    /// The first binding of <paramref name="shader"/> that no range visible to
    /// <paramref name="stage"/> covers, named like "Pixel SRV t3 space0"; null when all are covered.
    /// A stage the flags deny root access sees no range.
    /// </summary>
    public static string? Uncovered(Ranges ranges, Stage stage, ShaderInfo shader)
    {
        uint vis = Visibility(stage);
        bool denied = (ranges.Flags & DenyBit(stage)) != 0;
        foreach (var b in shader.Bindings)
        {
            uint hi = b.Count == uint.MaxValue ? uint.MaxValue : b.Register + b.Count - 1;
            if (!denied && ranges.All.Any(r => r.Type == b.Type && r.Space == b.Space && (r.Visibility == 0 || r.Visibility == vis && vis != 0)
                && r.Lo <= b.Register && hi <= r.Hi))
                continue;
            var (name, letter) = b.Type switch { 0 => ("SRV", 't'), 1 => ("UAV", 'u'), 2 => ("CBV", 'b'), _ => ("sampler", 's') };
            return $"{stage} {name} {letter}{b.Register} space{b.Space}";
        }
        return null;
    }

    /// <summary>The D3D12 shader visibility of a stage; compute sees only what all stages see.</summary>
    static uint Visibility(Stage s) => s switch
    {
        Stage.Vertex => 1, Stage.Hull => 2, Stage.Domain => 3, Stage.Geometry => 4, Stage.Pixel => 5,
        Stage.Amplification => 6, Stage.Mesh => 7, _ => 0,
    };

    /// <summary>The root signature flag that denies a stage root access.</summary>
    static uint DenyBit(Stage s) => s switch
    {
        Stage.Vertex => 0x2, Stage.Hull => 0x4, Stage.Domain => 0x8, Stage.Geometry => 0x10, Stage.Pixel => 0x20,
        Stage.Amplification => 0x100, Stage.Mesh => 0x200, _ => 0,
    };
}
