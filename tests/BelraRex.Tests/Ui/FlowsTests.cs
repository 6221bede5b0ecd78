/*
 * Tests two UI model helpers over the design core and plain game records. StartFlow.QuestionsAsync
 * takes one callback per question, and each returns true, false or null for no answer. The test
 * records the order in which the questions are asked and what each answer writes to the settings.
 * The Fmt tests show that the store name is read from the game id's prefix, whatever Store value
 * the game carries.
 */
using BelraRex.App.Design;
using BelraRex.Core;
using BelraRex.Ui.Models;

namespace BelraRex.Tests.Ui;

public sealed class FlowsTests
{
    [Fact]
    public async Task TheStartQuestionsRecordTheDailyCheckBeforeAskingDiagnostics()
    {
        // A fresh FakeBelraRex starts with every question not yet asked, so the flags checked
        // below can only come from this run.
        var core = new FakeBelraRex();
        var asked = new List<string>();
        // The first callback answers true, and the second returns null, which stands for a
        // question the user closed without answering.
        await StartFlow.QuestionsAsync(core,
            () => { asked.Add("active"); return Task.FromResult<bool?>(true); },
            () => { asked.Add("diagnostics"); return Task.FromResult<bool?>(null); });

        Assert.Equal(["active", "diagnostics"], asked);
        // A true answer turns the daily check on and also marks its question as asked.
        Assert.True(core.Settings is { ActiveCheck: true, ActiveCheckAsked: true });
        // An unanswered question stays open for the next start.
        Assert.False(core.Settings.DiagnosticsAsked);
    }

    [Fact]
    public void AGameReadsAsItsLaunchersStoreAndOneOnlyItsLauncherStartsIsRefused()
    {
        // The only set fields are the game, AntiCheat.None and GameStatus.Ready; every other field
        // is null or false, so the formatting can depend only on the game.
        static GameState Of(string id, Store store) => new(new Game(id, "Sample", store, "/games/sample", "/games/sample/sample.exe"),
            null, AntiCheat.None, GameStatus.Ready, null, null, null, null, null, null, null, null, false, null);

        // The store is Store.Other, but the gog: prefix of the id still yields the asserted store
        // name.
        Assert.Equal("GOG", Fmt.StoreName(Of("gog:1207658924", Store.Other).Game));
        Assert.Equal(Fmt.SteamShortcut, Fmt.StoreName(Of("steam-shortcut:3001", Store.Other).Game));
        // A Store.Manual game with a manual: id reads as AddedByYou.
        Assert.Equal(Fmt.AddedByYou, Fmt.StoreName(Of("manual:ab12", Store.Manual).Game));
        // For the riot: id the play text sends the user to the game's own launcher instead of
        // starting the game.
        Assert.Equal("Start Sample from its own launcher", Fmt.Play(Of("riot:valorant", Store.Other)));
    }
}
