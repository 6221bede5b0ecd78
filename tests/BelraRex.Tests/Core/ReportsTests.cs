using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Vendors;
using BelraRex.Tests.Readers;
using BelraRex.Tests.Server;
using Kernel = BelraRex.Core.App.BelraRex;

namespace BelraRex.Tests.Core;

/// <summary>The core's reports to the stand-in server and what it takes from there: a rating and its
/// receipt, a problem report and the ones sent, diagnostics, the compat feed's word and the news.</summary>
public sealed class ReportsTests
{
    internal const string Id = "steam:100";

    /// <summary>A made-up NVIDIA card, so the core rates and compares as on such a PC.</summary>
    internal static IGpuVendorBackend Nvidia { get; } = new VendorBackend(
        new DxgiAdapter(new GpuInfo(GpuVendor.Nvidia, "NVIDIA GeForce RTX 4070", "565.90"), 0x2786, 0),
        NvidiaLinux.Caps, () => 0, null);

    /// <summary>One Steam game of build 42 whose engine BelraRex reads, and the core over the made-up home;
    /// <paramref name="watch"/> sees the core before its scan.</summary>
    internal static async Task<Kernel> Open(TempHome home, ContentTrust? trust = null, Action<Kernel>? watch = null)
    {
        var root = Path.Combine(home.Home, ".local", "share", "Steam");
        home.Write(".local/share/Steam/steamapps/libraryfolders.vdf",
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{root}\"\n\t}}\n}}\n");
        home.Write(".local/share/Steam/steamapps/appmanifest_100.acf",
            "\"AppState\"\n{\n\t\"appid\"\t\t\"100\"\n\t\"name\"\t\t\"Made Up\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"G100\"\n\t\"buildid\"\t\t\"42\"\n}\n");
        home.Write(".local/share/Steam/steamapps/common/G100/G100.exe", "MZ");
        Installs.Source2(Path.Combine(root, "steamapps/common/G100"));
        var k = new Kernel(new AppStore(home.Data), Nvidia) { Trust = trust ?? new ContentTrust() };
        watch?.Invoke(k);
        await k.ScanAsync(CancellationToken.None);
        return k;
    }

    /// <summary>A recorded session of the game, as the recorder leaves it.</summary>
    internal static SessionSnapshot Session(DateTimeOffset at, double play = 300, int shaderStutters = 0, long hits = 90, long compiles = 10) =>
        new(1, at.ToUnixTimeMilliseconds(), play * 1000, 20_000, (long)(play * 60), 45, play, 60,
            [.. Enumerable.Range(0, shaderStutters).Select(i => new Hitch(TimeSpan.FromSeconds(30 + i), 120, HitchCause.Shader))],
            [], new CreateStats(hits, compiles, 100, 0, 0, 0), "nvidia", "565.90", "42", null, "2560x1440 R10G10B10A2",
            CleanExit: true);

    [Fact]
    public async Task ARatingReachesTheServerOnceTheGameWasPlayedSinceItCompiled()
    {
        using var home = new TempHome();
        using var api = new StandIn(home);
        var store = new AppStore(home.Data);
        store.SaveGame(Id, new GameRecord { WarmedAt = DateTimeOffset.Now.AddHours(-2), WarmedDriverVersion = "565.90" });
        var k = await Open(home);

        Assert.Equal("Play the game once since it compiled to rate how it ran.",
            await k.SendReportAsync(Id, CompatChoice.Better, false, true, false));
        Assert.Empty(api.Server.Received);

        Snapshots.Write(store, Id, Session(DateTimeOffset.Now.AddHours(-1)));
        k.RefreshGame(Id);
        Assert.Null(await k.SendReportAsync(Id, CompatChoice.Better, false, true, false));

        var (path, body) = Assert.Single(api.Server.Received);
        Assert.Equal("v1/compat", path);
        Assert.Contains("\"store_build_key\":\"steam:100@42\"", body);
        Assert.Contains("\"choice\":\"better\"", body);
        Assert.Contains("\"gpu_vendor\":\"nvidia\"", body);
        Assert.Contains("\"status\":\"finished\"", body);
        // The receipt is kept for the build: a restart still knows it.
        Assert.Equal(CompatChoice.Better, (await Open(home)).ReportSent(Id)?.Choice);
        Assert.True(k.Settings.CompatReportSent);
    }

    [Fact]
    public async Task AProblemReportIsBuiltMaskedSentAndItsReceiptKept()
    {
        using var home = new TempHome();
        using var api = new StandIn(home);
        File.WriteAllText(Path.Combine(home.Data, "app.log"),
            "2026-12-13 10:00:00 scan: Made Up read, asked by someone@example.com\n2026-12-13 10:00:01 scan: Other Game read\n");
        var k = await Open(home);

        var report = k.ProblemReport(Id, "Steam", [("Source 2", "Engine")], withLog: true);

        Assert.Contains("Game: Made Up (Steam)", report);
        Assert.Contains("GPU: NVIDIA GeForce RTX 4070 (nvidia), driver 565.90", report);
        Assert.Contains("Engine: Source 2", report);
        Assert.Contains("scan: Made Up read, asked by <email>", report);
        Assert.DoesNotContain("Other Game", report);

        var (sent, receipt) = await k.SendProblemAsync(Id, "It stutters.", report);

        Assert.Equal("Sent.", sent);
        Assert.Contains("It stutters.", Assert.Single(api.Server.Received).Body);
        var kept = Assert.Single((await Open(home)).ProblemsSent());
        Assert.Equal((Id, receipt), (kept.GameId, kept.Receipt));
    }

    [Fact]
    public async Task ARefusedProblemReportIsNotKept()
    {
        using var home = new TempHome();
        using var api = new StandIn(home);
        var k = await Open(home);

        var (sent, receipt) = await k.SendProblemAsync(Id, "Long.", new string('x', 100_000));

        Assert.Equal("The report is too long. Leave the log lines out and try again.", sent);
        Assert.Null(receipt);
        Assert.Empty(k.ProblemsSent());
    }

    [Fact]
    public async Task DiagnosticsGoOnlyOnceTheUserAgreed()
    {
        using var home = new TempHome();
        using var api = new StandIn(home);
        var k = await Open(home);
        var s = k.Games.Single();
        string[] log = ["warm: rejected 'G' hr=0x887a0005 key " + new string('a', 40)];

        Assert.False(await k.SendDiagnosticsAsync(s, log, null, []));
        Assert.Empty(api.Server.Received);
        k.Settings = Diagnostics.Answered(k.Settings, true);
        Assert.True(await k.SendDiagnosticsAsync(s, log, null, []));
        Assert.Contains("\"engine\":\"Source 2\"", Assert.Single(api.Server.Received).Body);
        // A clean compile has nothing to tell.
        Assert.False(await k.SendDiagnosticsAsync(s, [], null, []));
    }

    private const string Compat = """
        {"generated":"2026-10-01","min_devices":5,
         "families":[{"vendor":"nvidia","family":"rtx-40","match":["RTX 40"]}],
         "games":[{"ids":["steam:100"],"classes":[
           {"vendor":"nvidia","family":"rtx-40","devices":12,"shares":{"gone":0.1,"better":0.1,"no_help":0.1,"worse":0.3,"no_start":0,"not_compiled":0,"no_stutter_before":0.1}}]}]}
        """;

    [Fact]
    public async Task TheCompatFeedGivesTheGameTheWordOfSimilarPcs()
    {
        using var home = new TempHome();
        using var key = new Signed();
        using var api = new StandIn(home);
        api.Serve(CompatFeed.FileName, key.Envelope(CompatFeed.Name, Compat));
        // The scan fetches the feed in the background: the game is told as soon as it answers.
        var told = new TaskCompletionSource<GameState>(TaskCreationOptions.RunContinuationsAsynchronously);
        var k = await Open(home, new ContentTrust(key.Keys), k => k.GameChanged += s => { if (s.Similar is not null) told.TrySetResult(s); });

        Assert.Equal(SimilarSystems.Warning, (await told.Task.WaitAsync(TimeSpan.FromSeconds(10))).Similar);
        Assert.Equal(SimilarSystems.Warning, k.Games.Single().Similar);
        // The feed is kept: the next start has the word before any fetch, and from no other key.
        api.Dispose();
        Assert.Equal(SimilarSystems.Warning, (await Open(home, new ContentTrust(key.Keys))).Games.Single().Similar);
        Assert.Null((await Open(home)).Games.Single().Similar);
    }

    [Fact]
    public async Task TheNewsLeavesOutWhatWasDismissedAndTellsWhatIsUnread()
    {
        using var home = new TempHome();
        using var key = new Signed();
        using var api = new StandIn(home);
        api.Serve("news.json", key.Envelope(News.Name, """
            {"items":[
              {"id":"one","date":"2026-10-01","title":"One","body":"For everyone."},
              {"id":"two","date":"2026-10-02","title":"Two","body":"For everyone."},
              {"id":"game","date":"2026-10-03","title":"Made Up","body":"About a game here.","game":"steam:100"},
              {"id":"not-here","date":"2026-10-03","title":"Other","body":"About a game not here.","game":"steam:200"}]}
            """));
        var k = await Open(home, new ContentTrust(key.Keys));
        NewsState.Dismiss(k.Store, "one", ["one", "two", "game"]);
        NewsState.MarkRead(k.Store, ["two"], ["one", "two", "game"]);

        var (shown, unread) = await k.NewsAsync([]);

        Assert.Equal(["game", "two"], shown.Select(i => i.Id));
        Assert.Equal(["game"], unread);
    }
}
