namespace BelraRex.Core;

/// <summary>A game's last played session: when it started, how long it ran and how many
/// pipelines it compiled while playing.</summary>
public sealed record SessionStats(DateTimeOffset At, TimeSpan Duration, long Compiled);
