using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using BelraRex.Core;
using BelraRex.Core.Planning;
using K4os.Compression.LZ4;
using static BelraRex.Tests.Carved.Built;
using static BelraRex.Tests.Readers.Installs;

namespace BelraRex.Tests.Readers;

/// <summary>
/// The archives of Santa Monica and Nixxes games made up in a test: LZ4 frames, SHDRPACK 11 shader
/// packs, PSARC and DSAR archives, each written to its public or read layout.
/// </summary>
internal static class Packs
{
    /// <summary>A serialized root signature of one root CBV (b0).</summary>
    public static readonly byte[] Root = RootSig.Serialize(new RootSig.Desc(0, [[2, 0, 0, 0, 0]]), []);

    /// <summary>An LZ4 frame of independent 64 KiB blocks: the content size when asked, a block checksum
    /// after each block when asked; blocks that don't shrink are stored raw.</summary>
    public static byte[] Lz4FrameOf(byte[] data, bool contentSize, bool checksums)
    {
        var o = new MemoryStream();
        o.Write(Words(0x184D2204));
        o.WriteByte((byte)(0x60 | (checksums ? 0x10 : 0) | (contentSize ? 0x08 : 0)));
        o.WriteByte(0x40);
        if (contentSize) o.Write(BitConverter.GetBytes((ulong)data.Length));
        o.WriteByte(0);
        for (int at = 0; at < data.Length; at += 1 << 16)
        {
            var block = data.AsSpan(at, Math.Min(1 << 16, data.Length - at));
            var packed = new byte[LZ4Codec.MaximumOutputSize(block.Length)];
            var n = LZ4Codec.Encode(block, packed);
            if (n <= 0 || n >= block.Length) { o.Write(Words((uint)block.Length | 0x80000000)); o.Write(block); }
            else { o.Write(Words((uint)n)); o.Write(packed, 0, n); }
            if (checksums) o.Write(Words(0));
        }
        o.Write(Words(0));
        return o.ToArray();
    }

    /// <summary>A SHDRPACK 11: the header, the shader, root and program tables, then the blobs; each
    /// program names a root signature and slots (vertex, pixel, …, compute) by hash.</summary>
    public static byte[] ShaderPack11((ulong Hash, byte[] Bytes)[] shaders, (ulong Hash, byte[] Bytes)[] roots,
        (ulong Root, ulong[] Slots)[] programs)
    {
        long oShaders = 128, oRoots = oShaders + 104 * shaders.Length, oPrograms = oRoots + 16 * roots.Length;
        long blob = oPrograms + 3744 * programs.Length;
        var b = new byte[blob + shaders.Sum(s => s.Bytes.Length) + roots.Sum(r => r.Bytes.Length)];
        "SHDRPACK"u8.CopyTo(b);
        ulong[] head = [11, (ulong)shaders.Length, (ulong)roots.Length, (ulong)programs.Length, 0,
            (ulong)oShaders, (ulong)oRoots, (ulong)oPrograms, 128, (ulong)blob, (ulong)blob];
        for (int i = 0; i < head.Length; i++) BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(8 + 8 * i), head[i]);
        long data = 0;
        foreach (var (i, (hash, bytes)) in shaders.Index())
        {
            var r = b.AsSpan((int)oShaders + 104 * i);
            BinaryPrimitives.WriteUInt64LittleEndian(r, hash);
            BinaryPrimitives.WriteUInt32LittleEndian(r[12..], (uint)bytes.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(r[16..], (uint)data);
            bytes.CopyTo(b, blob + data);
            data += bytes.Length;
        }
        foreach (var (i, (hash, bytes)) in roots.Index())
        {
            var r = b.AsSpan((int)oRoots + 16 * i);
            BinaryPrimitives.WriteUInt64LittleEndian(r, hash);
            BinaryPrimitives.WriteUInt32LittleEndian(r[8..], (uint)data);
            BinaryPrimitives.WriteUInt32LittleEndian(r[12..], (uint)bytes.Length);
            bytes.CopyTo(b, blob + data);
            data += bytes.Length;
        }
        foreach (var (i, (root, slots)) in programs.Index())
        {
            var r = b.AsSpan((int)oPrograms + 3744 * i);
            BinaryPrimitives.WriteUInt64LittleEndian(r, (ulong)i + 1);
            BinaryPrimitives.WriteUInt64LittleEndian(r[8..], root);
            for (int k = 0; k < slots.Length; k++) BinaryPrimitives.WriteUInt64LittleEndian(r[(1672 + 8 * k)..], slots[k]);
        }
        return b;
    }

    /// <summary>God of War: exec\wad\pc_le with a SHDRPACK 11 pack of a vertex and pixel shader, their root
    /// signature and the program naming the three.</summary>
    public static Game GodOfWar(string dir)
    {
        var pack = ShaderPack11([(1, Vs12), (2, Ps12)], [(9, Root)], [(9, [1, 2, 0, 0, 0, 0])]);
        File(dir, "exec/wad/pc_le/root.shaderpack", Lz4FrameOf(pack, contentSize: false, checksums: false));
        return Game(dir, "GoW.exe");
    }

    /// <summary>A DSAR archive of these blocks, each stored raw (codec 0) or LZ4-compressed (codec 3),
    /// laid end to end in the decompressed stream.</summary>
    public static byte[] Dsar(params (byte[] Bytes, bool Lz4)[] blocks)
    {
        int first = 32 + 32 * blocks.Length;
        var table = new MemoryStream();
        var data = new MemoryStream();
        long total = 0;
        foreach (var (bytes, lz4) in blocks)
        {
            var packed = bytes;
            if (lz4)
            {
                packed = new byte[LZ4Codec.MaximumOutputSize(bytes.Length)];
                packed = packed[..LZ4Codec.Encode(bytes, packed)];
            }
            var e = new byte[32];
            BinaryPrimitives.WriteInt64LittleEndian(e, total);
            BinaryPrimitives.WriteInt64LittleEndian(e.AsSpan(8), first + data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(e.AsSpan(16), (uint)bytes.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(e.AsSpan(20), (uint)packed.Length);
            e[24] = (byte)(lz4 ? 3 : 0);
            table.Write(e);
            data.Write(packed);
            total += bytes.Length;
        }
        var head = new byte[32];
        "DSAR"u8.CopyTo(head);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(8), (uint)blocks.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), (uint)first);
        BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(16), total);
        return [.. head, .. table.ToArray(), .. data.ToArray()];
    }

    /// <summary>Insomniac (a Nixxes port): toc, d\materialgraph and d\material, the last a DSAR archive
    /// holding the vertex shader in an LZ4 block and the pixel shader in a stored one.</summary>
    public static Game Insomniac(string dir)
    {
        File(dir, "toc", [0]);
        File(dir, "d/materialgraph", [0]);
        File(dir, "d/material", Dsar(([.. new byte[100], .. Vs12], true), ([.. Ps12, .. new byte[7]], false)));
        return Game(dir, "Spider-Man.exe");
    }

    /// <summary>A PSARC 1.4 of zlib blocks: the manifest (the names, one a line) as entry 0, then the
    /// files; each block is zlib-compressed unless that doesn't shrink it, then stored.</summary>
    public static byte[] PsarcOf(int blockSize, params (string Name, byte[] Data)[] files)
    {
        var all = new List<byte[]> { Encoding.UTF8.GetBytes(string.Join('\n', files.Select(f => f.Name))) };
        all.AddRange(files.Select(f => f.Data));
        int width = blockSize <= 1 << 16 ? 2 : 3;
        var sizes = new List<int>();
        var data = new MemoryStream();
        var entries = new List<(int First, long Size, long Offset)>();
        foreach (var f in all)
        {
            entries.Add((sizes.Count, f.Length, data.Length));
            for (int at = 0; at < f.Length; at += blockSize)
            {
                var block = f.AsSpan(at, Math.Min(blockSize, f.Length - at));
                var z = new MemoryStream();
                using (var zlib = new ZLibStream(z, CompressionLevel.Optimal)) zlib.Write(block);
                var packed = z.ToArray();
                if (packed.Length >= block.Length) packed = block.ToArray();
                sizes.Add(packed.Length == blockSize ? 0 : packed.Length);
                data.Write(packed);
            }
        }
        int toc = 32 + 30 * all.Count + width * sizes.Count;
        var b = new MemoryStream();
        void Be(uint v) { var w = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(w, v); b.Write(w); }
        void Be40(long v) { b.WriteByte((byte)(v >> 32)); Be((uint)v); }
        b.Write("PSAR"u8); Be(0x00010004); b.Write("zlib"u8);
        Be((uint)toc); Be(30); Be((uint)all.Count); Be((uint)blockSize); Be(0);
        foreach (var (first, size, offset) in entries)
        {
            b.Write(new byte[16]); Be((uint)first); Be40(size); Be40(toc + offset);
        }
        foreach (var s in sizes)
            if (width == 2) { b.WriteByte((byte)(s >> 8)); b.WriteByte((byte)s); }
            else { b.WriteByte((byte)(s >> 16)); b.WriteByte((byte)(s >> 8)); b.WriteByte((byte)s); }
        data.WriteTo(b);
        return b.ToArray();
    }

    /// <summary>Sucker Punch (a Nixxes port): cache_pc\psarc with a PSARC whose .xpps entry holds both
    /// shaders, beside an entry of another kind.</summary>
    public static Game SuckerPunch(string dir)
    {
        File(dir, "cache_pc/psarc/shaders.psarc", PsarcOf(1 << 16, ("shaders/a.xpps", [.. Vs12, .. new byte[40], .. Ps12]),
            ("shaders/readme.txt", [.. Vs11])));
        return Game(dir, "GhostOfTsushima.exe");
    }
}

/// <summary>A BlackSpace install made up after the layout Pamt reads: one .pamt and one .paz.</summary>
internal static class BlackSpacePacks
{
    public const byte KeyByte = 0x5A;
    public static readonly byte[] Key = [.. Enumerable.Range(1, 32).Select(i => (byte)(i * 7))];

    /// <summary>The pass prefix of a shader file name: the pass name's hash as eight hex digits.</summary>
    public static string Pass(string name) => BelraRex.Core.BlackSpace.PazCrypto.Hash(name, BelraRex.Core.BlackSpace.PazCrypto.Seed).ToString("x8");

    /// <summary>A PASC wrapper: the tag, a 36-byte header whose u32 at 16 gives where the DXBC starts.</summary>
    public static byte[] Pasc(byte[] dxbc)
    {
        var h = new byte[36];
        "PASC"u8.CopyTo(h);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), 36);
        return [.. h, .. dxbc];
    }

    /// <summary>Crimson Desert: meta\0.papgt, the exe naming the "gbuffer" pass, and 0000\0.pamt + 0.paz
    /// holding the pass's vertex shader (LZ4), pixel shader (stored) and its keyed root signature.</summary>
    public static Game CrimsonDesert(string dir)
    {
        var pass = Pass("gbuffer");
        var vs = Pasc(Vs12);
        var packedVs = new byte[LZ4Codec.MaximumOutputSize(vs.Length)];
        packedVs = packedVs[..LZ4Codec.Encode(vs, packedVs)];
        var rs = Packs.Root.ToArray();
        BelraRex.Core.BlackSpace.PazCrypto.Apply(rs, "gbuffer.pars", Key, KeyByte);
        (string Name, byte[] Stored, int Orig, uint Flags)[] files =
        [
            (pass + "_0_vs.padxil", packedVs, vs.Length, 2 << 16),
            (pass + "_1_ps.padxil", Pasc(Ps12), Pasc(Ps12).Length, 0),
            ("gbuffer.pars", rs, rs.Length, 3 << 20),
        ];
        var paz = files.SelectMany(f => f.Stored).ToArray();

        var b = new MemoryStream();
        void U(uint v) => b.Write(Words(v));
        void Section(params (uint Parent, string Name)[] names)
        {
            U((uint)names.Sum(n => 5 + n.Name.Length));
            foreach (var (parent, name) in names) { U(parent); b.WriteByte((byte)name.Length); b.Write(Encoding.ASCII.GetBytes(name)); }
        }
        U(0x544D4150); U(1); U(0); b.Write([KeyByte, 0, 0, 0]); U(0); U((uint)paz.Length);
        Section((0xFFFFFFFF, "shadercache__/d3d12/"), (0, "windows"));
        var nodes = new List<(uint, string)>();
        var nodeAt = new List<uint>();
        uint at = 0;
        foreach (var f in files) { nodeAt.Add(at); nodes.Add((0xFFFFFFFF, f.Name)); at += 5 + (uint)f.Name.Length; }
        Section([.. nodes]);
        U(1); U(0); U(0); U(25); U(0); U((uint)files.Length);
        uint offset = 0;
        foreach (var (i, f) in files.Index())
        {
            U(nodeAt[i]); U(offset); U((uint)f.Stored.Length); U((uint)f.Orig); U(f.Flags);
            offset += (uint)f.Stored.Length;
        }
        File(dir, "meta/0.papgt", [0]);
        File(dir, "0000/0.pamt", b.ToArray());
        File(dir, "0000/0.paz", paz);
        File(dir, "bin64/CrimsonDesert.exe", "MZ\0pass gbuffer\0"u8.ToArray());
        return Game(dir, "bin64/CrimsonDesert.exe");
    }
}
