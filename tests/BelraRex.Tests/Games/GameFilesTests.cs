using BelraRex.Core.App;
using BelraRex.Core.Games;

namespace BelraRex.Tests.Games;

/// <summary>How game files written the Windows way are found and named here.</summary>
public sealed class GameFilesTests
{
    [Fact]
    public void FindMatchesEachPartIgnoringCaseAndKeepsWhatIsMissing()
    {
        using var home = new TempHome();
        var toc = home.Write("Game/data/Layout.toc", "");
        Assert.Equal(toc, GameFiles.Find(Path.Combine(home.Home, "Game"), @"Data\layout.TOC"));
        Assert.Equal(Path.Combine(home.Home, "Game", "data", "none", "x.bin"), GameFiles.Find(Path.Combine(home.Home, "Game"), "DATA/none/x.bin"));
    }

    [Fact]
    public void RelWritesBackslashesAndTheFoundFolderInItsCanonicalSpelling()
    {
        Assert.Equal(@"cache_pc\psarc\a.psarc", GameFiles.Rel("/g", "/g/cache_pc/psarc/a.psarc"));
        Assert.Equal(@"cache_pc\psarc\a.psarc", GameFiles.Rel("/g", "/g/Cache_PC/PSARC/a.psarc", "/g/Cache_PC/PSARC", @"cache_pc\psarc"));
        Assert.Equal(@"d\material", GameFiles.Rel("/g", "/g/D/Material", "/g/D/Material", @"d\material"));
    }

    [Fact]
    public void InsideIsStrict()
    {
        Assert.True(GameFiles.Inside("/g/a", "/g/a/b.exe"));
        Assert.False(GameFiles.Inside("/g/a", "/g/a/"));
        Assert.False(GameFiles.Inside("/g/a", "/g/ab/c.exe"));
    }

    [Fact]
    public void TwoNamesOfOneFileHaveOneIdentityAndOnlyRegularFilesOpen()
    {
        using var home = new TempHome();
        var file = home.Write("a.bin", "x");
        var link = Path.Combine(home.Home, "b.bin");
        File.CreateSymbolicLink(link, file);

        Assert.Equal(file, GameFiles.FinalPath(link));
        Assert.Equal(GameFiles.Identity(file)!.Value.Id, GameFiles.Identity(link)!.Value.Id);
        Assert.Matches("^[0-9A-F]+/[0-9A-F]{16}$", KeyFiles.Identity(link));
        Assert.Null(GameFiles.FinalPath(Path.Combine(home.Home, "none")));
        using (var f = GameFiles.OpenRegular(link)) Assert.NotNull(f);
        Assert.Null(GameFiles.OpenRegular(home.Home));
        Assert.Null(GameFiles.OpenRegular("/dev/null"));
    }
}
