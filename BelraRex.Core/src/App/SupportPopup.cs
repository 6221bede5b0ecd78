namespace BelraRex.Core.App;

/// <summary>
/// When to ask for support on Patreon: after two weeks of use, once BelraRex has compiled a game,
/// never over a game, a compile or another dialog, at most three times a month apart, and never
/// again once answered.
/// </summary>
public static class SupportPopup
{
    /// <summary>How many times it asks at most; an answer counts as all of them.</summary>
    public const int MaxAsks = 3;

    /// <summary>How long after the first use the first ask comes.</summary>
    public static readonly TimeSpan FirstAfter = TimeSpan.FromDays(14);

    /// <summary>How long an unanswered ask waits before the next.</summary>
    public static readonly TimeSpan AgainAfter = TimeSpan.FromDays(30);

    /// <summary>How often a running game is checked again before asking.</summary>
    public static TimeSpan ListCheckEvery { get; } = TimeSpan.FromMinutes(1);

    /// <summary>Whether the calendar allows an ask now: the cheap test before anything is read.</summary>
    public static bool TimeToAsk(Settings s, DateTimeOffset now)
        => s.SupportFirstUse is { } first && now - first >= FirstAfter && s.SupportAsks < MaxAsks
            && (s.SupportAskedAt is not { } asked || now - asked >= AgainAfter);

    /// <summary>Whether BelraRex has done something for this user: a game it compiled.</summary>
    public static bool Earned(IReadOnlyList<GameState> games, Func<string, GameRecord?> load)
        => games.Any(g => g.WarmedAt is not null || load(g.Game.Id)?.WarmedAt is not null);

    /// <summary>Whether to ask now: the calendar, a signed-out user (a patron has answered already), nothing running, and earned.</summary>
    public static bool Due(Settings s, DateTimeOffset now, bool signedIn, bool gameRunning, bool busy, bool earned)
        => TimeToAsk(s, now) && !signedIn && !gameRunning && !busy && earned;

    /// <summary>The settings after an ask was shown.</summary>
    public static Settings Asked(Settings s, DateTimeOffset now) => s with { SupportAsks = s.SupportAsks + 1, SupportAskedAt = now };

    /// <summary>The settings after an answer, either way: no more asks.</summary>
    public static Settings Answered(Settings s) => s with { SupportAsks = MaxAsks };
}
