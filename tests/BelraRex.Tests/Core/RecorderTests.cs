/*
 * These tests install and remove the recorder through the core for made-up Steam games. The
 * recorder is a library beside the exe named after the game's graphics API, or a Vulkan layer
 * manifest in a redirected implicit-layer folder. They also cover what happens with a mod's
 * library of the same name, offline sessions cleaned up by the token of the game's store folder,
 * and autostart entries removed by RemoveTraces. Folder listings and saved records are compared
 * before and after to show nothing is left.
 */
using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Vulkan;
using BelraRex.Tests.Readers;
using Kernel = BelraRex.Core.App.BelraRex;

namespace BelraRex.Tests.Core;

/// <summary>The recorder placed beside a made-up game's exe under its API's library name and taken away
/// again, alone, beside a mod's library, and for one offline session cleaned up by its token.</summary>
public sealed class RecorderTests
{
    [Fact]
    public async Task ARecorderIsInstalledAndRemovedWithoutTracesUnderItsApisLibraryName()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100", "200");
        var folder = MadeUpSteam.Folder(home, "100");
        var folder11 = MadeUpSteam.Folder(home, "200");
        // Game 200's boot.vcfg picks -dx11, so its recorder is d3d11.dll. Game 100 has no such
        // config and gets d3d12.dll.
        Installs.Source2(folder11);
        home.Write($"{MadeUpSteam.Library}/common/G200/game/csgo/cfg/boot.vcfg", "\"DefaultRenderSystemOption\" \"-dx11\"");
        // Top-level entries of game 100's folder plus every entry under game 200's folder, for the
        // before and after comparison.
        string[] Entries() => [.. Directory.GetFileSystemEntries(folder), .. Directory.GetFileSystemEntries(folder11, "*", SearchOption.AllDirectories)];
        var before = Entries();
        var k = await MadeUpSteam.Scanned(home);

        k.InstallRecorder("steam:100");
        k.InstallRecorder("steam:200");
        Assert.True(File.Exists(Path.Combine(folder, "d3d12.dll")));
        // Exactly one new entry appears anywhere under game 200's folder.
        Assert.Equal(["d3d11.dll"], Entries().Except(before).Where(p => p.StartsWith(folder11)).Select(Path.GetFileName));
        Assert.All(k.Games, s => Assert.True(s.RecorderInstalled));

        var removed = k.RemoveRecorders();
        // One removal is reported per game with its folder. Its last member is given as null for
        // the comparison.
        Assert.Equivalent(new[] { new RecorderRemoval("steam:100", folder, null!), new RecorderRemoval("steam:200", folder11, null!) }, removed.Games);
        Assert.Equal(before, Entries());
        Assert.All(k.Games, s => Assert.False(s.RecorderInstalled));
        Assert.Empty(new AppStore(home.Data).LoadGame("steam:100")!.RecorderFiles);
    }

    [Fact]
    public async Task AVulkanGameRecordsThroughALayerRegisteredAndUnregistered()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        Installs.Source2(MadeUpSteam.Folder(home, "100"));
        home.Write($"{MadeUpSteam.Library}/common/G100/game/csgo/cfg/boot.vcfg", "\"DefaultRenderSystemOption\" \"-vulkan\"");
        var k = await MadeUpSteam.Scanned(home);
        var implicitDir = VulkanLayer.ImplicitDir;
        // ImplicitDir is static, so it is pointed into the temp root for this test and set back at
        // the end.
        VulkanLayer.ImplicitDir = Path.Combine(home.Root, "implicit_layer.d");
        var link = Path.Combine(VulkanLayer.ImplicitDir, VulkanLayer.ManifestName("100"));

        k.InstallRecorder("steam:100");
        Assert.True(k.Games.Single().RecorderInstalled);
        // The manifest in the implicit folder is a link, and VulkanLayer.Registered must accept
        // its target.
        Assert.True(VulkanLayer.Registered(new FileInfo(link).LinkTarget!));

        var removed = k.RemoveRecorders();
        Assert.Equal(["steam:100"], removed.VulkanLayers);
        // VulkanLeft is null once every layer has been unregistered.
        Assert.Null(removed.VulkanLeft);
        Assert.False(File.Exists(link));
        Assert.False(k.Games.Single().RecorderInstalled);
        VulkanLayer.ImplicitDir = implicitDir;
    }

    [Fact]
    public async Task AModsLibraryStopsTheRecorderUnlessItMayGoAlongsideAndIsPutBack()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        var mod = Path.Combine(MadeUpSteam.Folder(home, "100"), "d3d12.dll");
        // A d3d12.dll that is not the recorder is already in the game folder.
        File.WriteAllText(mod, "a mod");
        var k = await MadeUpSteam.Scanned(home);

        k.InstallRecorder("steam:100");
        Assert.Equal("a mod", File.ReadAllText(mod));
        // Installing leaves the mod's file untouched and reports a RecorderFailure instead.
        Assert.NotNull(k.Games.Single().RecorderFailure);

        // Forcing the recorder on is not enough while the mod is there. Only allowing it alongside
        // the mod puts the recorder in place, and turning it off brings the mod's content back.
        k.SetRecorderOverride("steam:100", RecorderOverride.On);
        Assert.False(k.Games.Single().RecorderInstalled);
        k.SetRecordAlongsideMod("steam:100", true);
        Assert.True(k.Games.Single().RecorderInstalled);
        Assert.NotEqual("a mod", File.ReadAllText(mod));

        k.SetRecorderOverride("steam:100", RecorderOverride.Off);
        Assert.False(k.Games.Single().RecorderInstalled);
        Assert.Equal("a mod", File.ReadAllText(mod));
    }

    [Fact]
    public async Task AnOfflineSessionIsStartedOnConfirmAndCleanedUpByItsToken()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100", "200");
        var placed = Path.Combine(MadeUpSteam.Folder(home, "100"), "d3d12.dll");
        var k = await MadeUpSteam.Scanned(home);
        var store = new AppStore(home.Data);

        // Without confirmation no file is placed.
        await k.StartOfflineSession("steam:100", confirmed: false);
        Assert.False(File.Exists(placed));
        await k.StartOfflineSession("steam:100", confirmed: true);
        Assert.True(File.Exists(placed));
        // The session records the files it created, so cleanup removes only those.
        Assert.Equal([placed], store.LoadGame("steam:100")!.OfflineSession!.Created);

        // The token is the file name of the game's store folder.
        var token = Path.GetFileName(store.GameDir("steam:100"));
        // "../x" matches no game's token and gives 2. The real token gives 0, removes the placed
        // file and clears the session.
        Assert.Equal(2, Kernel.RunOfflineCleanup(store, "../x", null, "/opt/belrarex"));
        Assert.Equal(0, Kernel.RunOfflineCleanup(store, token, null, "/opt/belrarex"));
        Assert.False(File.Exists(placed));
        Assert.Null(store.LoadGame("steam:100")!.OfflineSession);

        // A mod's library of that name stops a session; the recorder already in place is ours, and stays.
        var other = Path.Combine(MadeUpSteam.Folder(home, "200"), "d3d12.dll");
        File.WriteAllText(other, "a mod");
        // A mod's library of the same name stops the session with a RecorderFailure.
        await k.StartOfflineSession("steam:200", confirmed: true);
        Assert.NotNull(k.Games.Single(s => s.Game.Id == "steam:200").RecorderFailure);
        File.Delete(other);
        // A recorder installed normally beforehand is not created by the session, so the cleanup
        // below leaves it in place.
        k.InstallRecorder("steam:200");
        await k.StartOfflineSession("steam:200", confirmed: true);
        Assert.Null(k.Games.Single(s => s.Game.Id == "steam:200").RecorderFailure);
        Assert.Equal(0, Kernel.RunOfflineCleanup(store, Path.GetFileName(store.GameDir("steam:200")), null, "/opt/belrarex"));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void RemovingTracesTakesOnlyTheLogOnEntriesOfThisProgram()
    {
        using var home = new TempHome();
        // There are three autostart entries: this program's offline cleanup, its tray start, and
        // another program's.
        var ours = home.Write(".config/autostart/belrarex-offline-steam_100.desktop", "[Desktop Entry]\nExec=\"/opt/b\" --offline-cleanup steam_100\n");
        var starts = home.Write(".config/autostart/belrarex.desktop", "[Desktop Entry]\nExec=\"/opt/b\" --tray\n");
        var other = home.Write(".config/autostart/other.desktop", "[Desktop Entry]\nExec=/usr/bin/other\n");
        var said = new List<string>();

        // With no program path only the offline-cleanup entry goes. Given "/opt/b", the entry
        // running that program goes too and the other program's stays, with each removal reported
        // once, two in all.
        Kernel.RemoveTraces(null, said.Add);
        Assert.Equal((false, true), (File.Exists(ours), File.Exists(starts)));
        Kernel.RemoveTraces("/opt/b", said.Add);
        Assert.Equal((false, true), (File.Exists(starts), File.Exists(other)));
        Assert.Equal(2, said.Count);
    }
}
