using BelraRex.Core;
using BelraRex.Core.NaughtyDog;
using BelraRex.Core.Nixxes;
using BelraRex.Core.SantaMonica;
using static BelraRex.Tests.Readers.Installs;
using static BelraRex.Tests.Readers.Packs;
using static BelraRex.Tests.Readers.ReaderTests;

namespace BelraRex.Tests.Readers;

public class PackReaderTests
{
    [Fact]
    public void Santa_monicas_shaderpack_gives_its_program_as_a_pipeline_under_its_root_signature()
    {
        var index = Reads(GodOfWar, SantaMonicaReader.Family, Vs12, Ps12);
        var map = Assert.Single(index.Maps);
        Assert.Equal([Sha1(Vs12), Sha1(Ps12)], map.Shaders);
        Assert.Equal(Sha1(Root), map.RootSignature);
        Assert.Equal(Root, index.RootSignatures![Sha1(Root)]);
    }

    [Fact]
    public void Nixxes_indexes_insomniacs_dsar_archive() => Reads(Insomniac, NixxesReader.Family, Vs12, Ps12);

    [Fact]
    public void Nixxes_leaves_out_the_dxbc_twin_right_before_a_dxil_shader_of_its_stage() => Reads(dir =>
    {
        File(dir, "toc", [0]);
        File(dir, "d/materialgraph", [0]);
        File(dir, "d/material", Dsar(([.. Vs11, .. Vs12, .. Ps12], false)));
        return Game(dir, "Spider-Man.exe");
    }, NixxesReader.Family, Vs12, Ps12);

    [Fact]
    public void Nixxes_indexes_the_xpps_entries_of_sucker_punchs_psarc() => Reads(SuckerPunch, NixxesReader.Family, Vs12, Ps12);

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void An_lz4_frame_reads_back_across_its_blocks(bool contentSize, bool checksums)
    {
        using var home = new TempHome();
        // Compressible text then random bytes, so the frame holds both LZ4 and stored blocks.
        var data = new byte[150_000];
        for (int i = 0; i < 80_000; i++) data[i] = (byte)"shader "[i % 7];
        new Random(1).NextBytes(data.AsSpan(80_000));
        var path = File(home.Root, "a.lz4", Lz4FrameOf(data, contentSize, checksums));

        using var f = Lz4Frame.Open(path);
        Assert.NotNull(f);
        Assert.Equal(data.Length, f.Length);
        Assert.Equal(data[60_000..140_000], f.Read(60_000, 80_000));
        Assert.Equal(data[^10..], f.Read(data.Length - 10, 10));
        Assert.Throws<InvalidDataException>(() => f.Read(data.Length - 10, 11));
    }

    [Fact]
    public void An_lz4_frame_cut_short_or_of_another_kind_doesnt_open()
    {
        using var home = new TempHome();
        var frame = Lz4FrameOf(new byte[100_000], contentSize: true, checksums: false);
        Assert.Null(Lz4Frame.Open(File(home.Root, "cut.lz4", frame[..^20])));
        Assert.Null(Lz4Frame.Open(File(home.Root, "pack.bin", ShaderPack11([], [], []))));
    }

    [Fact]
    public void A_psarc_reads_its_names_and_entries_back_across_zlib_and_stored_blocks()
    {
        using var home = new TempHome();
        var big = new byte[3 * 4096 + 100];
        new Random(2).NextBytes(big.AsSpan(4096, 4096));
        for (int i = 8192; i < big.Length; i++) big[i] = (byte)i;
        var path = File(home.Root, "a.psarc", PsarcOf(4096, ("a/big.bin", big), ("b/small.txt", "hello"u8.ToArray())));

        using var p = Psarc.Open(path);
        Assert.NotNull(p);
        Assert.Equal(3, p.Count);
        Assert.Equal(["a/big.bin", "b/small.txt"], p.Names[1..]);
        Assert.Equal(big, p.Read(1, 0, big.Length));
        Assert.Equal(big[4000..9000], p.Read(1, 4000, 5000));
        Assert.Equal("hello"u8.ToArray(), p.Read(2, 0, 5));
        Assert.Throws<InvalidDataException>(() => p.Read(2, 1, 5));
    }
}
