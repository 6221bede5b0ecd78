namespace BelraRex.Core.App;

/// <summary>Which games gained a state worth announcing since the last look.</summary>
public sealed class BeforeAfterWatch
{
    /// <summary>
    /// Per game id: the stage last seen and whether that stage's minimum play was already reported.
    /// </summary>
    private readonly Dictionary<string, (BeforeAfterStage? Stage, bool Finished)> seen = new();

    public BeforeAfterWatch(IEnumerable<GameState> games)
    {
        // Games present at construction start out unreported, so one already past its minimum is
        // announced on the first look.
        foreach (var g in games)
            seen[g.Game.Id] = (g.BeforeAfter?.Stage, false);
    }

    /// <summary>
    /// Whether a run's play time just reached its minimum, and whether the comparison just became
    /// ready. The crossing is remembered for the stage it happened in, so it is reported once per run.
    /// </summary>
    public (bool MinimumReached, bool ResultReady) Changed(GameState g)
    {
        var stage = g.BeforeAfter?.Stage;
        var known = seen.TryGetValue(g.Game.Id, out var v);
        // A change of stage clears the reported flag, so each playing stage can announce its
        // minimum once.
        var done = known && v.Stage == stage && v.Finished;
        var finished = false;
        if (g.BeforeAfter is { } info && info.Stage is BeforeAfterStage.BeforePlaying or BeforeAfterStage.AfterPlaying
            && !done && info.PlayedSeconds >= info.Minutes * 60)
            done = finished = true;
        seen[g.Game.Id] = (stage, done);
        // Readiness is reported only on a move into Done from another known stage, never for a
        // game first seen already Done.
        return (finished, known && v.Stage is { } was && was != BeforeAfterStage.Done && stage == BeforeAfterStage.Done);
    }
}
