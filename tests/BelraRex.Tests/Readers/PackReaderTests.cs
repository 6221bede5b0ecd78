/*
 * Tests check the pack readers against archives built in memory by the Packs helpers. The
 * engine-level tests go through ReaderTests.Reads, which detects, indexes and reads back the given
 * shaders. The container tests open an LZ4 frame or a PSARC directly and read byte ranges that
 * cross their block boundaries.
 */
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
    public void SantaMonicasShaderpackGivesItsProgramAsAPipelineUnderItsRootSignature()
    {
        // The pack's one program fills its slots with the two shader hashes and zeros, so the map
        // lists only the vertex then the pixel shader, keyed by SHA-1.
        var index = Reads(GodOfWar, SantaMonicaReader.Family, Vs12, Ps12);
        var map = Assert.Single(index.Maps);
        Assert.Equal([Sha1(Vs12), Sha1(Ps12)], map.Shaders);
        Assert.Equal(Sha1(Root), map.RootSignature);
        Assert.Equal(Root, index.RootSignatures![Sha1(Root)]);
    }

    [Fact]
    public void NixxesIndexesInsomniacsDsarArchive() => Reads(Insomniac, NixxesReader.Family, Vs12, Ps12);

    [Fact]
    public void NixxesLeavesOutTheDxbcTwinRightBeforeADxilShaderOfItsStage() => Reads(dir =>
    {
        File(dir, "toc", [0]);
        File(dir, "d/materialgraph", [0]);
        File(dir, "d/material", Dsar(([.. Vs11, .. Vs12, .. Ps12], false)));
        return Game(dir, "Spider-Man.exe");
    }, NixxesReader.Family, Vs12, Ps12);

    [Fact]
    public void NixxesIndexesTheXppsEntriesOfSuckerPunchsPsarc() => Reads(SuckerPunch, NixxesReader.Family, Vs12, Ps12);

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void AnLz4FrameReadsBackAcrossItsBlocks(bool contentSize, bool checksums)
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
        // The frame has 64 KiB blocks starting at 0, 65,536 and 131,072, so the range from 60,000
        // to 140,000 crosses all three.
        Assert.Equal(data[60_000..140_000], f.Read(60_000, 80_000));
        Assert.Equal(data[^10..], f.Read(data.Length - 10, 10));
        // Asking for 11 bytes at 10 before the end runs one byte past the content.
        Assert.Throws<InvalidDataException>(() => f.Read(data.Length - 10, 11));
    }

    [Fact]
    public void AnLz4FrameCutShortOrOfAnotherKindDoesntOpen()
    {
        using var home = new TempHome();
        var frame = Lz4FrameOf(new byte[100_000], contentSize: true, checksums: false);
        // Dropping the last 20 bytes leaves the frame without its end, and a shader pack does not
        // carry the frame magic.
        Assert.Null(Lz4Frame.Open(File(home.Root, "cut.lz4", frame[..^20])));
        Assert.Null(Lz4Frame.Open(File(home.Root, "pack.bin", ShaderPack11([], [], []))));
    }

    [Fact]
    public void APsarcReadsItsNamesAndEntriesBackAcrossZlibAndStoredBlocks()
    {
        using var home = new TempHome();
        var big = new byte[3 * 4096 + 100];
        new Random(2).NextBytes(big.AsSpan(4096, 4096));
        for (int i = 8192; i < big.Length; i++) big[i] = (byte)i;
        var path = File(home.Root, "a.psarc", PsarcOf(4096, ("a/big.bin", big), ("b/small.txt", "hello"u8.ToArray())));

        using var p = Psarc.Open(path);
        Assert.NotNull(p);
        Assert.Equal(3, p.Count);
        // Entry 0 is the manifest, so the named files start at index 1.
        Assert.Equal(["a/big.bin", "b/small.txt"], p.Names[1..]);
        Assert.Equal(big, p.Read(1, 0, big.Length));
        // The blocks are 4,096 bytes and the first three are zeros, random (stored) and a byte
        // ramp, so the range from 4,000 to 9,000 crosses a zlib block, a stored block and another
        // zlib block.
        Assert.Equal(big[4000..9000], p.Read(1, 4000, 5000));
        Assert.Equal("hello"u8.ToArray(), p.Read(2, 0, 5));
        // The entry is 5 bytes long, so reading 5 bytes from offset 1 overruns it by one.
        Assert.Throws<InvalidDataException>(() => p.Read(2, 1, 5));
    }
}
