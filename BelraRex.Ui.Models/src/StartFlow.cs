using System;
using System.Threading.Tasks;

using BelraRex.Core;
using BelraRex.Core.App;

namespace BelraRex.Ui.Models;

public sealed record WelcomeAnswer(
    bool Share,
    bool Diagnostics,
    bool ActiveCheck,
    bool SignIn,
    // The record-everything choice; `null` keeps the current setting.
    bool? RecordAll = null);

/// What the first-launch window and the questions after it record, so it is testable without showing one.
public static class StartFlow
{
    /// Asks the first-launch questions and records the answers; returns whether to start at sign-in.
    public static async Task<bool> WelcomeAsync(IBelraRex core, Func<Task<WelcomeAnswer?>> ask)
    {
        var answer = await ask();
        if (answer == null) return false;   // closed with the "x": the questions are asked on the next start

        // Diagnostics is applied first, then the active check, then the fixed fields on top of
        // both.
        core.Settings = ActiveCheck.Answered(Diagnostics.Answered(core.Settings, answer.Diagnostics), answer.ActiveCheck) with
        {
            WelcomeSeen = true,
            ShareRecordings = answer.Share,
            // None holds the current setting.
            RecordAllGames = answer.RecordAll ?? core.Settings.RecordAllGames,
        };
        // Only a completed answer can ask for sign-in; closing never does.
        return answer.SignIn;
    }

    /// The leftover questions -- each is put only when its setting still asks for it, and recorded only
    /// when it was answered. The active check is asked before diagnostics.
    public static async Task QuestionsAsync(IBelraRex core,
        Func<Task<bool?>> activeCheck, Func<Task<bool?>> diagnostics)
    {
        // Asks is read again after the first answer, so a setting the active check changed decides
        // whether diagnostics is asked.
        if (ActiveCheck.Asks(core.Settings) && await activeCheck() is { } a)
        {
            core.Settings = ActiveCheck.Answered(core.Settings, a);
        }
        if (Diagnostics.Asks(core.Settings) && await diagnostics() is { } d)
        {
            core.Settings = Diagnostics.Answered(core.Settings, d);
        }
    }

    /// The traversal-fix question: put only when the setting asks for it, and recorded only when it was
    /// answered.
    public static async Task TraversalAsync(IBelraRex core, System.Func<Task<TraversalMode?>> ask)
    {
        // A null answer leaves the setting alone, so the question stays open.
        if (TraversalFix.Asks(core.Settings) && await ask() is { } mode)
            core.Settings = TraversalFix.Answered(core.Settings, mode);
    }
}
