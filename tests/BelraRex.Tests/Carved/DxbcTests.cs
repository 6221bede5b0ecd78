/*
 * Reads DXBC containers built byte by byte with Built, through the static Dxbc helpers. It covers
 * a shader's kind, parts, wave lane window, PSV0 bindings and feature flags. It also covers
 * root-signature-only containers and how damaged or cut containers fail. The last two tests carve
 * containers out of a larger buffer and detect AMD intrinsics by register space.
 */
using BelraRex.Core.Carved;
using BelraRex.Core.Planning;
using static BelraRex.Tests.Carved.Built;

namespace BelraRex.Tests.Carved;

public class DxbcTests
{
    /// <summary>
    /// A vertex shader, kind 1 in both PSV0 and the DXIL header, with a 16..64 lane window and two
    /// PSV0 bindings. The second binding has an open upper end (uint.MaxValue).
    /// </summary>
    private static byte[] Vs() => Container(
        ("SFI0", Sfi(0x100000)),
        ("ISG1", Sig1(("POSITION", 0, 0, 3, 0, 0x7, 0x7))),
        ("OSG1", Sig1(("SV_Position", 0, 1, 3, 0, 0xF, 0))),
        ("PSV0", Psv(1, 16, 64, (2, 0, 0, 0), (3, 1, 4, uint.MaxValue))),
        ("RTS0", Rts0()),
        ("DXIL", Dxil(1)));

    [Fact]
    public void ADxilShaderReadsAsItsKindPartsLanesBindingsAndFeatures()
    {
        var c = Vs();
        Assert.True(Dxbc.Valid(c));
        // HeaderSize needs only the first 32 bytes, because it returns the total size stored in
        // the header at byte 24.
        Assert.Equal(c.Length, Dxbc.HeaderSize(c.AsSpan(0, 32)));
        Assert.Equal(1, Dxbc.Kind(c));
        Assert.Equal(Sfi(0x100000), Dxbc.Part(c, "SFI0"u8).ToArray());
        Assert.True(Dxbc.Part(c, "SHEX"u8).IsEmpty);
        Assert.Equal((16u, 64u), Dxbc.WaveLanes(c));
        Assert.Equal([(2u, 0u, 0u, 0u), (3u, 1u, 4u, uint.MaxValue)], Dxbc.PsvBindings(c));
        // The SFI0 flag value 0x100000 is expected to read as inline ray tracing.
        Assert.True(Dxbc.InlineRayTracing(c));
        Assert.False(Dxbc.IsRootSignatureOnly(c));
    }

    [Fact]
    public void WithoutALaneWindowOrPsv0ThereAreNoLanesOrBindings()
    {
        // A window of 0..uint.MaxValue gives null, the same as having no lane window at all.
        Assert.Null(Dxbc.WaveLanes(Container(("PSV0", Psv(5, 0, uint.MaxValue)), ("DXIL", Dxil(5)))));
        // A shader model 5 container has an SHEX part and no PSV0. Its kind still comes from the
        // upper 16 bits of the program header word, here 5.
        var sm5 = Container(("SHEX", Words(5 << 16 | 0x50, 2)));
        Assert.Equal(5, Dxbc.Kind(sm5));
        Assert.Null(Dxbc.WaveLanes(sm5));
        Assert.Null(Dxbc.PsvBindings(sm5));
        Assert.False(Dxbc.InlineRayTracing(sm5));
    }

    [Fact]
    public void ARootSignatureAloneIsNoShaderAndChecksWhole()
    {
        var rs = Container(("RTS0", Rts0()));
        Assert.True(Dxbc.IsRootSignatureOnly(rs));
        Assert.True(Dxbc.RootSignatureValid(rs));
        // A container holding only RTS0 has no program header, so Kind reports a negative value.
        Assert.True(Dxbc.Kind(rs) < 0);

        var range = Rts0();
        range[52] = 200;  // the table's ranges now lie past the part's end
        Assert.False(Dxbc.RootSignatureValid(Container(("RTS0", range))));
        var type = Rts0();
        type[24] = 9;     // no such parameter type
        Assert.False(Dxbc.RootSignatureValid(Container(("RTS0", type))));
    }

    [Fact]
    public void ADamagedContainerIsNotValidAndYieldsNothing()
    {
        var c = Vs();
        var cut = c[..^4];
        Assert.False(Dxbc.Valid(cut));
        Assert.True(Dxbc.Part(cut, "DXIL"u8).IsEmpty);
        // Cutting four bytes off leaves the stored size larger than the buffer. Part lookups then
        // come back empty and Kind returns -1.
        Assert.Equal(-1, Dxbc.Kind(cut));

        var offset = (byte[])c.Clone();
        offset[32] = 0xFF; offset[33] = 0xFF;  // the first part starts past the end
        Assert.False(Dxbc.Valid(offset));
        Assert.False(Dxbc.IsRootSignatureOnly(Container(("RTS0", Rts0()))[..^1]));

        var notHeader = (byte[])c.Clone();
        // The header word at byte 20 is 1 in every built container. Changing it to 2 makes
        // HeaderSize return 0, which marks the bytes as not a header.
        notHeader[20] = 2;
        Assert.Equal(0, Dxbc.HeaderSize(notHeader.AsSpan(0, 32)));
    }

    [Fact]
    public void ContainersAreCarvedFromABufferByOffset()
    {
        var a = Vs();
        var b = Container(("RTS0", Rts0()));
        // "DXBC junk" is 9 bytes long, so the first real container starts at 9. The second starts
        // after it plus three padding bytes. The leading "DXBC junk" and the trailing bare "DXBC"
        // are not reported as containers.
        byte[] buffer = [.. "DXBC junk"u8, .. a, 0, 0, 0, .. b, .. "DXBC"u8];
        var found = Dxbc.Containers(buffer).ToList();
        Assert.Equal([9, 9 + a.Length + 3], found.Select(f => f.Offset));
        Assert.Equal(a, found[0].Container);
        Assert.Equal(b, found[1].Container);
    }

    [Fact]
    public void AmdIntrinsicsAreToldByTheirRegisterSpace()
    {
        // A single PSV0 binding in register space Middleware.AmdIntrinsicsSpace is enough. The Vs
        // container binds only in spaces 0 and 1, so it is not detected.
        Assert.True(Middleware.UsesAmdIntrinsics(Container(("PSV0", Psv(5, 0, 0, (7, Middleware.AmdIntrinsicsSpace, 0, 0))), ("DXIL", Dxil(5)))));
        Assert.False(Middleware.UsesAmdIntrinsics(Vs()));
    }
}
