using BelraRex.Core;
using BelraRex.Core.Games;

namespace BelraRex.Tests.Games;

/// <summary>The curated lists built into the program.</summary>
public sealed class ListsTests
{
    [Fact]
    public void TheEmbeddedListsLoad()
    {
        var tlou = new Game("steam:1888930", "The Last of Us Part I", Store.Steam, "/g", "/g/tlou-i.exe");
        Assert.Null(Collections.Member("steam:1888930"));
        Assert.NotNull(GameExes.Embedded);
        Assert.Null(MaximumMode.Embedded!.For(tlou, "amd"));
        Assert.True(BootPrecompiles.Embedded!.Has(tlou));
    }
}
