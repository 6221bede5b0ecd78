using BelraRex.Core;
using BelraRex.Core.Games;

namespace BelraRex.Tests.Games;

/// <summary>Games added by hand, and the rules any launcher's game root is held to.</summary>
public sealed class ManualSourceTests
{
    [Fact]
    public void AnUnrealGamesRootIsAboveItsProjectFolder()
    {
        using var home = new TempHome();
        var exe = home.Write("Games/U/Proj/Binaries/Win64/Proj-Win64-Shipping.exe", "MZ");
        Directory.CreateDirectory(Path.Combine(home.Home, "Games", "U", "Engine"));

        Assert.Equal(Path.Combine(home.Home, "Games", "U"), ManualSource.Resolve(exe).InstallDir);
        Assert.Equal(Path.GetDirectoryName(exe), ManualSource.Resolve(exe, false).InstallDir);
    }

    [Fact]
    public void RootProblemRefusesTheHomeAFolderWithoutTheProgramAndAnotherGamesRoot()
    {
        using var home = new TempHome();
        var exe = home.Write("Games/A/a.exe", "MZ");
        var dir = Path.GetDirectoryName(exe)!;
        Directory.CreateDirectory(Path.Combine(home.Home, "Games", "B"));

        Assert.Null(ManualSource.RootProblem(dir, exe));
        Assert.EndsWith("is your home folder", ManualSource.RootProblem(home.Home, exe));
        Assert.EndsWith("isn't inside " + Path.Combine(home.Home, "Games", "B"), ManualSource.RootProblem(Path.Combine(home.Home, "Games", "B"), exe));
        Assert.EndsWith("is already Other's folder", ManualSource.RootProblem(dir, exe, [new Game("x:1", "Other", Store.Other, dir, exe)]));
        Assert.Throws<ArgumentException>(() => new ManualSource(Path.Combine(home.Data, "m.json")).Add(exe, home.Home));
    }
}
