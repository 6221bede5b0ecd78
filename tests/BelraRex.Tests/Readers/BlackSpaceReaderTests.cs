using System.Security.Cryptography;
using BelraRex.Core;
using BelraRex.Core.BlackSpace;
using static BelraRex.Tests.Readers.BlackSpacePacks;
using static BelraRex.Tests.Readers.Installs;
using static BelraRex.Tests.Readers.Packs;

namespace BelraRex.Tests.Readers;

public class BlackSpaceReaderTests
{
    private static string Sha1(byte[] b) => Convert.ToHexStringLower(SHA1.HashData(b));

    [Fact]
    public void CrimsonDesertsShadersIndexAndWithItsKeyItsPassTakesItsRootSignature()
    {
        using var home = new TempHome();
        var game = CrimsonDesert(Path.Combine(home.Root, "game"));
        var readers = new EngineReaders(home.Data);
        var found = readers.Detect(game)!;
        Assert.Equal((BlackSpaceReader.Family, BlackSpaceReader.Format), (found.Engine.Family, found.Engine.Version));

        var reader = (BlackSpaceReader)readers.For(found.Engine)!;
        Assert.False(reader.SetKey(game, Convert.ToHexString(new byte[32])));
        Assert.True(reader.SetKey(game, "0x" + Convert.ToHexString(Key)));
        Assert.True(readers.Stale(game, found));
        found = readers.Detect(game)!;
        Assert.Equal(BlackSpaceReader.Format + "+RTS0", found.Engine.Version);

        var index = readers.Index(game, found.Engine, null!, null!, CancellationToken.None);
        Assert.Equal([Sha1(Ps12), Sha1(Vs12)], index.Shaders.Keys.Order());
        Assert.All(index.Shaders.Values, s => Assert.Equal(Sha1(Root), s.RootSignature));
        var map = Assert.Single(index.Maps);
        Assert.Equal(("gbuffer", Sha1(Root)), (map.Library, map.RootSignature));

        var got = new Dictionary<string, byte[]>();
        readers.ReadShaders(game, found.Engine, new HashSet<string> { Sha1(Vs12), Sha1(Ps12), Sha1(Root) }, (s, b) => got[s] = b, CancellationToken.None);
        Assert.Equal([Vs12, Ps12, Root], [got[Sha1(Vs12)], got[Sha1(Ps12)], got[Sha1(Root)]]);
    }

    [Fact]
    public void WithoutAKeyTheShadersIndexButNoRootSignatureOpens()
    {
        using var home = new TempHome();
        var game = CrimsonDesert(Path.Combine(home.Root, "game"));
        var readers = new EngineReaders(home.Data);
        var index = readers.Index(game, readers.Detect(game)!.Engine, null!, null!, CancellationToken.None);
        Assert.Equal(2, index.Shaders.Count);
        Assert.All(index.Shaders.Values, s => Assert.Null(s.RootSignature));
        Assert.Empty(index.RootSignatures!);
    }

    [Fact]
    public void AKeyedEntryDoesntOpenWithoutTheKey()
    {
        using var home = new TempHome();
        CrimsonDesert(Path.Combine(home.Root, "game"));
        var pamt = Pamt.Read(Path.Combine(home.Root, "game", "0000", "0.pamt"));
        var pars = pamt.Files.Single(f => f.Path.EndsWith(".pars"));
        Assert.Equal(("shadercache__/d3d12/windows/gbuffer.pars", 3, KeyByte), (pars.Path, pars.Encryption, pamt.KeyByte));
        using var paz = System.IO.File.OpenHandle(Path.Combine(home.Root, "game", "0000", "0.paz"));
        Assert.Null(Pamt.Open(paz, pars, null, pamt.KeyByte, out var why));
        Assert.Equal("encrypted, no key", why);
        Assert.Equal(Root, Pamt.Open(paz, pars, Key, pamt.KeyByte, out _));
    }

    [Fact]
    public void NamesHashAsLookup3sHashlittle()
    {
        Assert.Equal(0x17770551u, PazCrypto.Hash("Four score and seven years ago", 0));
        Assert.Equal(0xCD628161u, PazCrypto.Hash("Four score and seven years ago", 1));
    }
}
