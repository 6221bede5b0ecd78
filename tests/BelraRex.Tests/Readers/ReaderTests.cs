/*
 * Tests engine detection and shader reading across the readers on made-up installs. Reads is the
 * shared path used here and by other test classes. It detects the install, checks that the
 * detection is not stale, indexes the install, and reads the shaders back through a callback. The
 * other tests cover detection details: how the graphics API is chosen, engines that are detected
 * but cannot be indexed, and a matrix in which each reader accepts only its own install.
 */
using System.Security.Cryptography;
using BelraRex.Core;
using BelraRex.Core.Decima;
using BelraRex.Core.ForzaTech;
using BelraRex.Core.Frostbite;
using BelraRex.Core.Luminous;
using BelraRex.Core.Source2;
using BelraRex.Core.StarEngine;
using BelraRex.Core.Swarm;
using static BelraRex.Tests.Readers.Installs;

namespace BelraRex.Tests.Readers;

public class ReaderTests
{
    /// <summary>
    /// Shaders are keyed everywhere by the lowercase hex SHA-1 of their bytes.
    /// </summary>
    internal static string Sha1(byte[] b) => Convert.ToHexStringLower(SHA1.HashData(b));

    /// <summary>The program's readers detect the made-up install as the engine, index its shaders and read them back;
    /// gives the index.</summary>
    internal static ShaderIndex Reads(Func<string, Game> install, string family, params byte[][] shaders)
    {
        using var home = new TempHome();
        var game = install(Path.Combine(home.Root, "game"));
        // The readers get the temp home's data folder, which keeps anything they store away from
        // the real one.
        var readers = new EngineReaders(home.Data);

        var found = readers.Detect(game);
        Assert.NotNull(found);
        Assert.Equal(family, found.Engine.Family);
        Assert.Null(found.Engine.Unsupported);
        // Stale has to be false right after Detect. Otherwise the later tests that expect a file
        // change to mark the detection stale would prove nothing.
        Assert.False(readers.Stale(game, found));

        // These calls pass null for two arguments, so the readers under test must index without
        // them.
        var index = readers.Index(game, found.Engine, null!, null!, CancellationToken.None);
        var wanted = shaders.Select(Sha1).ToHashSet();
        // The index must hold exactly the wanted hashes, so any extra shader the reader picks up
        // fails the test.
        Assert.Equal(wanted, index.Shaders.Keys.ToHashSet());

        var got = new Dictionary<string, byte[]>();
        // ReadShaders passes each found shader to the callback, and the loop below checks that
        // every one of them came back byte for byte.
        readers.ReadShaders(game, found.Engine, wanted, (sha1, bytes) => got[sha1] = bytes, CancellationToken.None);
        foreach (var s in shaders) Assert.Equal(s, got[Sha1(s)]);
        return index;
    }

    [Fact]
    public void Source2ReadsTheVcsEntriesOfItsVpk() => Reads(Source2, Source2Reader.Family, Vs11, Ps11);

    [Fact]
    public void Source2TakesItsApiFromSteamsLaunchOptionsThenBootVcfgAndEitherChangeDetectsAgain()
    {
        using var home = new TempHome();
        var dir = Path.Combine(home.Root, "game");
        var game = Source2(dir) with { Id = "steam:730" };
        var readers = new EngineReaders(home.Data);
        var found = readers.Detect(game)!;
        // With no config present, the API falls back to D3D11 and carries no source note.
        Assert.Equal("D3D11", found.Engine.GraphicsApi);

        // Writing boot.vcfg changes the install, so the earlier detection has to count as stale.
        File(dir, "game/csgo/cfg/boot.vcfg", "\"DefaultRenderSystemOption\" \"-vulkan\""u8.ToArray());
        Assert.True(readers.Stale(game, found));
        found = readers.Detect(game)!;
        Assert.Equal("Vulkan (boot.vcfg)", found.Engine.GraphicsApi);

        // The most recent login user and the launch options for app 730 come from the game's id.
        // The -dx11 option then wins over the Vulkan choice in boot.vcfg.
        home.Write(".local/share/Steam/config/loginusers.vdf", "\"users\" { \"76561197960265851\" { \"MostRecent\" \"1\" } }");
        home.Write(".local/share/Steam/userdata/123/config/localconfig.vdf",
            "\"UserLocalConfigStore\" { \"Software\" { \"Valve\" { \"Steam\" { \"apps\" { \"730\" { \"LaunchOptions\" \"-dx11 -novid\" } } } } } }");
        Assert.True(readers.Stale(game, found));
        Assert.Equal("D3D11 (launch option)", readers.Detect(game)!.Engine.GraphicsApi);
    }

    [Fact]
    public void LuminousReadsTheSbEntriesOfItsArchives() => Reads(Luminous, LuminousReader.Family, Vs11, Ps11);

    [Fact]
    public void ForzaTechReadsTheShadersOfItsMediaZips() => Reads(ForzaTech, ForzaTechReader.Family, Vs12, Ps12);

    [Fact]
    public void SwarmReadsTheSdcCachesOfItsPak() => Reads(Swarm, SwarmReader.Family, Vs12, Ps12);

    [Fact]
    public void FrostbiteReadsTheBlocksOfItsCasArchives() => Reads(Frostbite, FrostbiteReader.Family, Vs12, Ps12);

    [Fact]
    public void DecimaIsDetectedButWithoutOodleItsArchivesDontIndex()
    {
        using var home = new TempHome();
        var game = HorizonZeroDawn(Path.Combine(home.Root, "game"));
        var readers = new EngineReaders(home.Data);
        var found = readers.Detect(game);
        // Detection names both the family and the fork, and leaves Unsupported null.
        Assert.Equal((DecimaReader.Family, DecimaReader.HorizonZeroDawn), (found?.Engine.Family, found?.Engine.Fork));
        Assert.Null(found!.Engine.Unsupported);
        // Indexing is where the missing codec shows up, as an InvalidDataException with this exact
        // message.
        var e = Assert.Throws<InvalidDataException>(() => readers.Index(game, found.Engine, null!, null!, CancellationToken.None));
        Assert.Equal("the Oodle codec can't be loaded", e.Message);
    }

    [Fact]
    public void DeathStrandingsEncryptedArchivesAreUnsupportedWhileTheirSaltsCantBeChecked()
    {
        using var home = new TempHome();
        var game = DeathStranding(Path.Combine(home.Root, "game"));
        var readers = new EngineReaders(home.Data);
        var found = readers.Detect(game);
        Assert.Equal((DecimaReader.Family, DecimaReader.DeathStranding), (found?.Engine.Family, found?.Engine.Fork));
        Assert.True(found!.Engine.Encrypted);
        // This fork is reported as encrypted, and it carries an Unsupported reason and an empty
        // stamp.
        Assert.NotNull(found.Engine.Unsupported);
        Assert.Equal("", found.Stamp);
    }

    [Fact]
    public void StarEngineIsDetectedAndHasNoShadersToRead()
    {
        using var home = new TempHome();
        var game = StarEngine(Path.Combine(home.Root, "game"));
        var readers = new EngineReaders(home.Data);
        var found = readers.Detect(game);
        Assert.Equal(StarEngineReader.Family, found?.Engine.Family);
        // The install is detected, yet indexing it gives an empty set of shaders.
        Assert.Empty(readers.Index(game, found!.Engine, null!, null!, CancellationToken.None).Shaders);
    }

    [Fact]
    public void EachReaderClaimsOnlyItsOwnEnginesInstall()
    {
        using var home = new TempHome();
        var installs = new (Func<string, Game> Make, IEngineReader Reader)[]
        {
            (Frostbite, new FrostbiteReader(home.Data)), (HorizonZeroDawn, new DecimaReader(home.Data)),
            (Source2, new Source2Reader()), (Luminous, new LuminousReader()), (ForzaTech, new ForzaTechReader()),
            (Swarm, new SwarmReader()), (StarEngine, new StarEngineReader()),
        };
        // Each install gets its own folder, numbered in the same order as the reader list.
        var games = installs.Select((x, i) => x.Make(Path.Combine(home.Root, "game" + i))).ToList();
        for (int r = 0; r < installs.Length; r++)
            for (int g = 0; g < games.Count; g++)
                Assert.Equal(r == g, installs[r].Reader.Detect(games[g]) != null);
        // A folder with only a bare executable is claimed by none of the readers.
        Assert.Null(new EngineReaders(home.Data).Detect(Game(home.Home, "game.exe")));
    }
}
