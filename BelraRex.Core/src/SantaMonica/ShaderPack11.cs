/*
 * Parses a version-11 shader pack held in an Lz4Frame into three lists (shaders, roots and
 * programs), with each shader and root located by an offset into the frame. Read checks every
 * count and table offset in the 128-byte header before it touches any table, then streams each
 * table through Records in batched reads. A caller-owned budget caps the total number of records
 * that all packs parsed against it may produce.
 */
namespace BelraRex.Core.SantaMonica;

/// <summary>
/// SHDRPACK11: shaders, raíces y programas, leídos de un frame LZ4.
/// </summary>
public sealed class ShaderPack11
{
    public const int Version = 11;
    public const int HeaderSize = 128;
    public const int ShaderRecord = 104;
    public const int RootRecord = 16;
    public const int ProgramRecord = 3744;
    public const int PassRecord = 904;
    public const int SlotsAt = 1672;
    private const long MaxCount = 1 << 20;
    private const int Chunk = 1 << 20;

    public required IReadOnlyList<Shader> Shaders { get; init; }
    public required IReadOnlyList<Root> Roots { get; init; }
    public required IReadOnlyList<Program> Programs { get; init; }

    public static bool IsPack(ReadOnlySpan<byte> head)
        => head.Length >= HeaderSize
        && head[.."SHDRPACK"u8.Length].SequenceEqual("SHDRPACK"u8)
        && System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(head[8..]) == Version;

    public static ShaderPack11? Read(Lz4Frame f, ref long budget)
    {
        if (f.Length < HeaderSize)
            return null;
        var h = f.Read(0, HeaderSize);
        // Header fields are u64; values above long.MaxValue are clamped to it, so they fail the
        // range checks instead of turning negative.
        long U(int at) => (long)Math.Min(System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(at)), long.MaxValue);
        // n is capped at 2^20 and record sizes are at most 3744, so n * size cannot overflow
        // before it is compared with the bytes left after at.
        bool Fits(long at, long n, long size) => n <= MaxCount && at >= HeaderSize && at <= f.Length && n * size <= f.Length - at;
        if (!IsPack(h))
            return null;
        var nS = U(16);
        var nR = U(24);
        var nP = U(32);
        var nPass = U(40);
        var oShaders = U(48);
        var oRoots = U(56);
        var oPrograms = U(64);
        var oPasses = U(72);
        var blob = U(80);
        var passB = U(88);
        if (!Fits(oShaders, nS, ShaderRecord) || !Fits(oRoots, nR, RootRecord) || !Fits(oPrograms, nP, ProgramRecord)
            || !Fits(oPasses, nPass, PassRecord) || blob > f.Length || passB > f.Length)
            return null;
        // The budget is spent before parsing and stays spent on failure: with 1000 left and 600 +
        // 300 + 200 records, it drops to -100 and the pack is rejected.
        if ((budget -= nS + nR + nP) < 0)
            return null;

        var s = new List<Shader>();
        foreach (var r in Records(f, oShaders, nS, ShaderRecord))
        {
            var size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(r.Span[12..]);
            // Shader offsets count from the base at header byte 80, and root offsets from the base
            // at byte 88. Each base may be as large as the frame length, so every sum is checked
            // against the frame again.
            var at = blob + System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(r.Span[RootRecord..]);
            if (size is < 32 or > 64 << 20 || at + size > f.Length)
                return null;
            s.Add(new(System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(r.Span), System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(r.Span[8..]), at, (int)size));
        }
        var roots = new List<Root>();
        foreach (var r in Records(f, oRoots, nR, RootRecord))
        {
            var at = passB + System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(r.Span[8..]);
            var size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(r.Span[12..]);
            if (size is < 32 or > 64 << 20 || at + size > f.Length)
                return null;
            roots.Add(new(System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(r.Span), at, (int)size));
        }

        var p = new List<Program>();
        // Each program holds its hash, a root-signature hash at byte 8, and six u64 slots starting
        // at byte 1672.
        foreach (var r in Records(f, oPrograms, nP, ProgramRecord))
            p.Add(new(System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(r.Span), System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(r.Span[8..]), [.. Enumerable.Range(0, 6).Select(k => System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(r.Span[(SlotsAt + 8 * k)..]))]));
        return new() { Shaders = s, Roots = roots, Programs = p };
    }

    /// <summary>
    /// Yields records lazily in reads of at most 1 MiB, for example 10082 shader records or 280
    /// program records per batch. Each slice points into its batch's buffer, and stopping the
    /// enumeration early skips the remaining reads.
    /// </summary>
    private static IEnumerable<ReadOnlyMemory<byte>> Records(Lz4Frame f, long at, long n, int size)
    {
        var per = Math.Max(1, Chunk / size);
        for (long i = 0; i < n; i += per)
        {
            var k = (int)Math.Min(per, n - i);
            var b = f.Read(at + i * size, k * size);
            for (var j = 0; j < k; j++)
                yield return b.AsMemory(j * size, size);
        }
    }

    public sealed record Shader(ulong Hash, int Type, long Offset, int Size);
    public sealed record Root(ulong Hash, long Offset, int Size);
    public sealed record Program(ulong Hash, ulong RootSignature, ulong[] Slots);
}
