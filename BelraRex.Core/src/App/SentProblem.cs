namespace BelraRex.Core.App;

/// <summary>A problem report that was sent: for which game, when, and the receipt the server gave.</summary>
public sealed record SentProblem(string GameId, DateTimeOffset At, string Receipt);
