namespace BelraRex.Core;

/// <summary>One line in the warm queue — what is being built, how far along, any problem.</summary>
/// <param name="GameId">The game being built.</param>
/// <param name="Stage">Where in the queue this game is.</param>
/// <param name="Progress">The compile's count, when the game is compiling.</param>
/// <param name="Error">Why the build failed, when it did.</param>
/// <param name="Note">Holding back and why.</param>
/// <param name="PlanCheck">This line came from a plan check.</param>
/// <param name="StartedAt">When this queue line started running.</param>
public sealed record QueueItem(string GameId, QueueStage Stage, WarmProgress Progress,
    string Error, string Note = null, bool PlanCheck = false, DateTimeOffset? StartedAt = null);
