using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using BelraRex.Core;
using BelraRex.Core.Decima;
using static BelraRex.Tests.Carved.Built;

namespace BelraRex.Tests.Readers;

/// <summary>
/// Game installs made up in a test, each in its engine's layout with a vertex and a pixel shader in
/// the engine's archive format.
/// </summary>
internal static class Installs
{
    /// <summary>A shader model 5 vertex and pixel shader (DXBC bytecode).</summary>
    public static readonly byte[] Vs11 = Container(("SHEX", Words(1 << 16 | 0x50, 2))), Ps11 = Container(("SHEX", Words(0 << 16 | 0x50, 2)));

    /// <summary>A shader model 6 vertex and pixel shader (DXIL).</summary>
    public static readonly byte[] Vs12 = Container(("PSV0", Psv(1, 0, 0)), ("DXIL", Dxil(1))), Ps12 = Container(("PSV0", Psv(0, 0, 0)), ("DXIL", Dxil(0)));

    public static Game Game(string dir, string exe) =>
        new("manual:" + Path.GetFileName(dir), Path.GetFileName(dir), Store.Manual, dir, Path.Combine(dir, exe));

    public static string File(string dir, string rel, byte[] bytes)
    {
        var path = Path.Combine([dir, .. rel.Split('/')]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Source 2: engine2.dll and a shaders_pc_dir.vpk whose .vcs entries each hold a shader in a zstd block.</summary>
    public static Game Source2(string dir)
    {
        File(dir, "game/bin/win64/engine2.dll", [0]);
        File(dir, "game/csgo/shaders_pc_dir.vpk", Vpk(("vcs", "shaders/vfx", "generic_pc_50_vs", Vcs(Vs11)),
            ("vcs", "shaders/vfx", "generic_pc_50_ps", Vcs(Ps11)), ("vcs", "shaders/vfx", "generic_pc_50_features", Vcs(Vs11))));
        return Game(dir, "game/bin/win64/cs2.exe");
    }

    /// <summary>A shader file of version 70: its header, then one bytecode block of kind 3 as a zstd frame.</summary>
    public static byte[] Vcs(byte[] bytecode)
    {
        var frame = new ZstdSharp.Compressor().Wrap(bytecode).ToArray();
        var b = new byte[8 + 12 + frame.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(b, 8);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(4), 12);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), 70);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), -3);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(12), bytecode.Length);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(16), frame.Length);
        frame.CopyTo(b, 20);
        return b;
    }

    /// <summary>A VPK version 1 directory file with its entries' data inside it.</summary>
    public static byte[] Vpk(params (string Type, string Dir, string Name, byte[] Data)[] files)
    {
        var tree = new MemoryStream();
        var data = new MemoryStream();
        void Str(string s) { tree.Write(Encoding.UTF8.GetBytes(s)); tree.WriteByte(0); }
        foreach (var type in files.GroupBy(f => f.Type))
        {
            Str(type.Key);
            foreach (var folder in type.GroupBy(f => f.Dir))
            {
                Str(folder.Key);
                foreach (var f in folder)
                {
                    Str(f.Name);
                    var e = new byte[18];
                    BinaryPrimitives.WriteUInt16LittleEndian(e.AsSpan(6), 0x7FFF);
                    BinaryPrimitives.WriteUInt32LittleEndian(e.AsSpan(8), (uint)data.Length);
                    BinaryPrimitives.WriteUInt32LittleEndian(e.AsSpan(12), (uint)f.Data.Length);
                    BinaryPrimitives.WriteUInt16LittleEndian(e.AsSpan(16), 0xFFFF);
                    tree.Write(e);
                    data.Write(f.Data);
                }
                tree.WriteByte(0);
            }
            tree.WriteByte(0);
        }
        tree.WriteByte(0);
        var head = Words(0x55AA1234, 1, (uint)tree.Length);
        return [.. head, .. tree.ToArray(), .. data.ToArray()];
    }

    /// <summary>Luminous: the exe and a shadergen archive holding the shaders as plain `.sb` entries.</summary>
    public static Game Luminous(string dir)
    {
        File(dir, "ffxv_s.exe", [0x4D, 0x5A]);
        File(dir, "datas/shader/shadergen/autoexternal.earc", Earc(("data://shader/a.vs.sb", Vs11), ("data://shader/a.ps.sb", Ps11)));
        return Game(dir, "ffxv_s.exe");
    }

    /// <summary>An unprotected EARC 3.20 archive of uncompressed entries: header, records, URIs, data.</summary>
    public static byte[] Earc(params (string Uri, byte[] Data)[] files)
    {
        const int head = 64, record = 40;
        var uris = files.SelectMany(f => Encoding.UTF8.GetBytes(f.Uri + "\0")).ToArray();
        int urisAt = head + record * files.Length, dataAt = urisAt + uris.Length;
        var b = new byte[dataAt + files.Sum(f => f.Data.Length)];
        Words(0x46415243, 0x30014, (uint)files.Length, 0, head, (uint)urisAt, (uint)(urisAt + uris.Length), 0, 0, 128).CopyTo(b, 0);
        int uri = urisAt, data = dataAt;
        for (int i = 0; i < files.Length; i++)
        {
            var r = b.AsSpan(head + record * i, record);
            BinaryPrimitives.WriteUInt64LittleEndian(r, (ulong)i + 1);
            BinaryPrimitives.WriteUInt32LittleEndian(r[8..], (uint)files[i].Data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(r[12..], (uint)files[i].Data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(r[20..], (uint)uri);
            BinaryPrimitives.WriteUInt64LittleEndian(r[24..], (ulong)data);
            files[i].Data.CopyTo(b, data);
            uri += Encoding.UTF8.GetByteCount(files[i].Uri) + 1;
            data += files[i].Data.Length;
        }
        uris.CopyTo(b, urisAt);
        return b;
    }

    /// <summary>ForzaTech: media\_library and media\ShadersDXIL.zip with a .vso and a .pso under one name.</summary>
    public static Game ForzaTech(string dir)
    {
        Directory.CreateDirectory(Path.Combine(dir, "media", "_library"));
        File(dir, "media/ShadersDXIL.zip", Zip(("shaders/sky.pcdxil.vso", Vs12), ("shaders/sky.pcdxil.pso", Ps12)));
        return Game(dir, "ForzaHorizon5.exe");
    }

    public static byte[] Zip(params (string Name, byte[] Data)[] files)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in files)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    /// <summary>Swarm: default.pak (a zip) with an .sdc cache of one zlib block holding both shaders.</summary>
    public static Game Swarm(string dir)
    {
        File(dir, "client_pc/root/paks/client/default/default.pak", Zip(("shader_cache/prebuild/pc/shaders.sdc", Sdc(Vs12, Ps12))));
        return Game(dir, "client_pc/root/bin/pc/Warhammer 40000 Space Marine 2.exe");
    }

    /// <summary>An .sdc of one block: the header, the block's size and entries (each with a 4-byte key), then the zlib block.</summary>
    public static byte[] Sdc(params byte[][] values)
    {
        var z = new MemoryStream();
        using (var zlib = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true))
            foreach (var v in values) zlib.Write(v);
        var block = z.ToArray();
        var tables = new List<byte>();
        tables.AddRange(Words((uint)block.Length, (uint)values.Length));
        foreach (var v in values) tables.AddRange(Words(0, (uint)v.Length, 4, 0x6B657921));
        return [.. Words(1, (uint)values.Length, (uint)block.Length, 0), .. tables, .. block];
    }

    /// <summary>StarEngine: a channel folder with Data.p4k and Bin64\StarCitizen.exe.</summary>
    public static Game StarEngine(string dir)
    {
        File(dir, "LIVE/Data.p4k", [0]);
        File(dir, "LIVE/Bin64/StarCitizen.exe", [0x4D, 0x5A]);
        return Game(dir, "LIVE/Bin64/StarCitizen.exe");
    }

    /// <summary>Frostbite: Data\layout.toc and a cas archive of two stored (codec 0) blocks, one shader each.</summary>
    public static Game Frostbite(string dir)
    {
        File(dir, "Data/layout.toc", [0]);
        File(dir, "Data/Win32/cas_01.cas", [.. CasBlock(Vs12), .. CasBlock(Ps12)]);
        return Game(dir, "bf2042.exe");
    }

    /// <summary>A stored block: big-endian raw size, codec 0, the 0x7 marker and the stored size, then the bytes.</summary>
    public static byte[] CasBlock(byte[] raw)
    {
        var h = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(h, (uint)raw.Length);
        h[5] = (byte)(0x70 | raw.Length >> 16);
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(6), (ushort)raw.Length);
        return [.. h, .. raw];
    }

    /// <summary>Horizon Zero Dawn: Packed_DX12 with a plain archive of one chunk, the shaders Oodle-packed in it.</summary>
    public static Game HorizonZeroDawn(string dir)
    {
        byte[] packed = [.. Vs12, .. Ps12];
        var b = new byte[DecimaArchive.HeaderSize + DecimaArchive.EntrySize + packed.Length];
        Words(DecimaArchive.Plain, 0, (uint)b.Length, 0, (uint)packed.Length, 0, 0, 0, 1, (uint)packed.Length).CopyTo(b, 0);
        Words(0, 0, (uint)packed.Length, 0, 72, 0, (uint)packed.Length, 0).CopyTo(b, DecimaArchive.HeaderSize);
        packed.CopyTo(b, 72);
        File(dir, "Packed_DX12/initial.bin", b);
        return Game(dir, "HorizonZeroDawn.exe");
    }

    /// <summary>Death Stranding: data with an encrypted archive (only its magic and seed are needed) and the exe.</summary>
    public static Game DeathStranding(string dir)
    {
        File(dir, "data/7017f9bb9d52fc1c4433599203cc51b1.bin", Words(DecimaArchive.Encrypted, 1, 0, 0, 0, 0, 0, 0, 0, 0));
        File(dir, "ds.exe", [0x4D, 0x5A]);
        return Game(dir, "ds.exe");
    }
}
