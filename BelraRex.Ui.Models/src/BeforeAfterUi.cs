using BelraRex.Core;
using BelraRex.Core.App;
using BelraRex.Core.Games;

using static BelraRex.Core.App.BelraRex;

namespace BelraRex.Ui.Models;

/// <summary>The UI's calls around a game's before and after recordings, each run
/// off the UI thread.</summary>
public static class BeforeAfterUi
{
    /// <summary>Puts back what was kept for the game, then launches it: through the
    /// recorder when a recording step is waiting, else as usual.</summary>
    public static async Task<string?> PlayAsync(GameState g)
    {
        // Kept files go back before any launch, so the game never starts without them.
        await Task.Run(() => Host.Core.PutBackKept(g.Game.Id));
        var b = g.BeforeAfter;
        // Goes through the recorder when a clear step has finished; after the before-clear, only
        // when no clear is still pending.
        return b is { Stage: BeforeAfterStage.ClearBeforeDone, ClearPending: false } or { Stage: BeforeAfterStage.ClearAfterDone }
            ? await LaunchAsync(g.Game.Id)
            : Fmt.Play(g);
    }

    /// <summary>Readies the recorder for the game, then hands back its launch when
    /// BelraRex can start it itself.</summary>
    public static async Task<string?> LaunchAsync(string id)
    {
        try { await Task.Run(() => Host.Core.BeforeAfterRecorderReady(id)); }
        catch (Exception e) { return Describe(e); }
        var row = Game(id);
        return Launchable(row) ? Fmt.Play(row) : null;
    }

    public static async Task<string?> BeginAsync(string id, int minutes, bool overlay, bool over, bool max = false)
    {
        try
        {
            await Task.Run(() =>
            {
                // Ends the running comparison without compiling before starting a new one over it.
                if (over) Host.Core.EndBeforeAfter(id, false);
                Host.Core.StartBeforeAfter(id, minutes, overlay, max);
            });
        }
        catch (Exception e) { return Describe(e); }
        return await LaunchAsync(id);
    }

    public static async Task<string?> ContinueAsync(string id)
    {
        try { await Task.Run(() => Host.Core.ContinueBeforeAfter(id)); }
        catch (Exception e) { return Describe(e); }
        var b = Game(id).BeforeAfter;
        // After the after-clear, a pending clear does not hold the launch back, unlike after the
        // before-clear.
        return b is { Stage: BeforeAfterStage.ClearBeforeDone, ClearPending: false } or { Stage: BeforeAfterStage.ClearAfterDone }
            ? await LaunchAsync(id)
            : null;
    }

    public static async Task<string?> RecordAfterAgainAsync(string id)
    {
        try { await Task.Run(() => Host.Core.RecordAfterAgain(id)); return null; }
        catch (Exception e) { return Describe(e); }
    }

    public static async Task<string?> EndAsync(string id, bool compile)
    {
        try { await Task.Run(() => Host.Core.EndBeforeAfter(id, compile)); return null; }
        catch (Exception e) { return Describe(e); }
    }

    /// <summary>Whether BelraRex can start the game itself: no anti-cheat, checked,
    /// and from a supported store.</summary>
    public static bool Launchable(GameState g) =>
        g.AntiCheat == AntiCheat.None && !IsUnchecked(g) && StoreSupported(g.Game);

    private static bool StoreSupported(Game g)
    {
        // A platform without store launching counts as unsupported rather than an error.
        try { return StoreLaunch.Supported(g); }
        catch (PlatformNotSupportedException) { return false; }
    }

    /// <summary>Whether the recording was voided by a driver change or a game update
    /// since the before recording.</summary>
    public static bool Voided(BeforeAfterInfo? i) =>
        i?.Problem is "The driver changed since the before recording, start over"
            or "The game was updated since the before recording, start over";

    /// <summary>
    /// Falls back to the type name so an empty message still shows something.
    /// </summary>
    public static string Describe(this Exception e) =>
        string.IsNullOrWhiteSpace(e.Message) ? e.GetType().Name : e.Message;

    /// <summary>
    /// Throws if the id is no longer in the core's game list.
    /// </summary>
    private static GameState Game(string id) => Host.Core.Games.First(g => g.Game.Id == id);
}
