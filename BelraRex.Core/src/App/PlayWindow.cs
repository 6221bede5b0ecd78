namespace BelraRex.Core.App;

/// <summary>
/// One session of the game.
/// </summary>
/// <param name="From">When the session began.</param>
/// <param name="To">When the session ended.</param>
public sealed record PlayWindow(DateTimeOffset From, DateTimeOffset To);
