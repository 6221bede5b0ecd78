/*
 * Turns built DXBC containers into ShaderInfo through ShaderContainer.Parse, and checks what is
 * read from them. It covers stage, signatures, bindings, counts and root signature. It then checks
 * what the readers build on top of that: NorthlightReader.Feeds matches vertex outputs to pixel
 * inputs by register, and CarvedReader names a lane platform and picks the API from the
 * executable's bytes. RootSigCarriers links each shader to a root signature and prefers a
 * standalone one over one a shader carries.
 */
using BelraRex.Core;
using BelraRex.Core.Carved;
using BelraRex.Core.Northlight;
using BelraRex.Core.Unreal;
using static BelraRex.Tests.Carved.Built;

namespace BelraRex.Tests.Carved;

public class ShaderContainerTests
{
    /// <summary>
    /// uvRegister moves the vertex shader's TEXCOORD output to another register. This lets a test
    /// break the match with the pixel shader's TEXCOORD input, which sits at register 1.
    /// </summary>
    private static byte[] Vs(uint uvRegister = 1) => Container(
        ("ISG1", Sig1(("POSITION", 0, 0, 3, 0, 0x7, 0x7), ("TEXCOORD", 0, 0, 3, 1, 0x3, 0))),
        ("OSG1", Sig1(("SV_Position", 0, 1, 3, 0, 0xF, 0), ("TEXCOORD", 0, 0, 3, uvRegister, 0x3, 0xC))),
        ("PSV0", Psv(1, 0, uint.MaxValue, (2, 0, 0, 1), (3, 0, 0, 3), (3, 1, 0, uint.MaxValue), (1, 0, 0, 0))),
        ("RTS0", Rts0()),
        ("DXIL", Dxil(1)));

    private static byte[] Ps() => Container(
        ("ISG1", Sig1(("SV_Position", 0, 1, 3, 0, 0xF, 0), ("TEXCOORD", 0, 0, 3, 1, 0x3, 0x3), ("SV_IsFrontFace", 0, 9, 1, 2, 0x1, 0x1))),
        ("OSG1", Sig1(("SV_Target", 0, 64, 3, 0, 0xF, 0))),
        ("PSV0", Psv(0, 0, uint.MaxValue)),
        ("DXIL", Dxil(0)));

    [Fact]
    public void AVertexShaderReflectsItsStageSignaturesBindingsAndRootSignature()
    {
        var vs = ShaderContainer.Parse(Vs(), "vs")!;
        Assert.Equal(Stage.Vertex, vs.Stage);
        Assert.Equal(new SigElement("TEXCOORD", 0, 1, 0, 3, 0x3, 0), vs.Inputs[1]);
        Assert.Equal(["SV_Position", "TEXCOORD"], vs.Outputs.Select(o => o.Semantic));
        // Each PSV0 range lo..hi becomes a binding whose last field is hi - lo + 1: 0..1 gives 2
        // and 0..3 gives 4. The open upper end stays uint.MaxValue. PSV0 types 2, 3 and 1 come out
        // as 2, 0 and 3.
        Assert.Equal([new Binding(2, 0, 0, 2), new Binding(0, 0, 0, 4), new Binding(0, 1, 0, uint.MaxValue), new Binding(3, 0, 0, 1)], vs.Bindings);
        Assert.Equal(new ResourceCounts(4, 0, 2, 1, 1), vs.Counts);
        // A shader that carries its own RTS0 names its own key ("vs") as its root signature. The
        // pixel shader has no RTS0, so its root signature is null.
        Assert.Equal("vs", vs.RootSignature);
        Assert.False(vs.InlineRayTracing);

        var ps = ShaderContainer.Parse(Ps(), "ps", new ResourceCounts(0, 0, 0, 0, 0))!;
        Assert.Equal(Stage.Pixel, ps.Stage);
        Assert.Null(ps.RootSignature);
        Assert.Equal(new ResourceCounts(0, 0, 0, 0, 0), ps.Counts);
    }

    [Fact]
    public void ARootSignatureAloneIsNoShaderAndADamagedContainerThrows()
    {
        // A root signature alone parses to null instead of throwing. A container cut by one byte,
        // or a signature claiming nine elements in space for one, throws an ArgumentException.
        Assert.Null(ShaderContainer.Parse(Container(("RTS0", Rts0())), "rs"));
        Assert.ThrowsAny<ArgumentException>(() => ShaderContainer.Parse(Vs()[..^1], "cut"));
        var sig = Sig1(("POSITION", 0, 0, 3, 0, 0x7, 0x7));
        sig[0] = 9;  // nine elements in a part that holds one
        Assert.ThrowsAny<ArgumentException>(() => ShaderContainer.Parse(Container(("ISG1", sig), ("DXIL", Dxil(1))), "bad"));
    }

    [Fact]
    public void AVertexShaderFeedsAPixelShaderOnlyThroughMatchingRegisters()
    {
        var ps = ShaderContainer.Parse(Ps(), "ps")!;
        // The pairs are checked in order, vertex shader first. Register 1 on both sides matches,
        // while register 2 on the vertex output does not.
        Assert.True(NorthlightReader.Feeds([ShaderContainer.Parse(Vs(), "vs")!, ps]));
        Assert.False(NorthlightReader.Feeds([ShaderContainer.Parse(Vs(uvRegister: 2), "vs2")!, ps]));
        // With two pixel shaders there is no vertex stage to feed from, so the answer is null
        // rather than false.
        Assert.Null(NorthlightReader.Feeds([ps, ps]));
    }

    [Fact]
    public void LaneWindowsNameThePlatformTheyNeed()
    {
        Assert.Null(CarvedReader.LanePlatform(null));
        // A mixed 16..64 window does not name a platform. Only a fixed width, such as 64..64 or
        // 16..16, does.
        Assert.Null(CarvedReader.LanePlatform((16, 64)));
        Assert.Equal("D3D12 wave64", CarvedReader.LanePlatform((64, 64)));
        Assert.Equal("D3D12 wave16", CarvedReader.LanePlatform((16, 16)));
    }

    [Fact]
    public void TheApiIsTheOneTheExeNames()
    {
        using var home = new TempHome();
        Game Exe(string name, byte[] bytes)
        {
            var path = Path.Combine(home.Home, name);
            File.WriteAllBytes(path, bytes);
            return new Game(name, name, Store.Manual, home.Home, path);
        }
        // Each executable is written into the temporary home as a manual-store game, so Api reads
        // its bytes from disk.
        Assert.Equal("D3D11", CarvedReader.Api(Exe("old.exe", [.. new byte[100], .. "D3D11.dll"u8])));
        // The match ignores case. "d3d12.DLL" starts at 9 + (1 << 20) - 12, which is three bytes
        // before the 1 MiB mark, so the name crosses that mark and must still be found. D3D12 wins
        // even though d3d11 appears first.
        Assert.Equal("D3D12", CarvedReader.Api(Exe("new.exe", [.. "d3d11.dll"u8, .. new byte[(1 << 20) - 12], .. "d3d12.DLL"u8])));
        // An executable that names neither DLL defaults to D3D12.
        Assert.Equal("D3D12", CarvedReader.Api(Exe("none.exe", [1, 2, 3])));
    }

    [Fact]
    public void AShaderCarryingARootSignatureLinksToTheStandaloneOneFirst()
    {
        var carriers = new RootSigCarriers();
        var shaders = new Dictionary<string, ShaderInfo> { ["vs"] = ShaderContainer.Parse(Vs(), "vs")! };
        // Seeing a shader with its own RTS0 records that blob under the shader's key. Apply then
        // sets the shader's root signature to that key.
        carriers.See(Vs(), "vs", Dxbc.Kind(Vs()));
        Assert.True(carriers.Blobs.ContainsKey("vs"));
        carriers.Apply(shaders);
        Assert.Equal("vs", shaders["vs"].RootSignature);

        var rs = Container(("RTS0", Rts0()));
        // Once a standalone root signature ("rs") has been seen, Apply replaces the shader's own
        // link with it.
        carriers.See(rs, "rs", Dxbc.Kind(rs));
        carriers.Apply(shaders);
        Assert.Equal("rs", shaders["vs"].RootSignature);
    }
}
