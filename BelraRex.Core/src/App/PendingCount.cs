namespace BelraRex.Core.App;

/// <summary>Present count for one card slot. <paramref name="Recorded"/> is what has been recorded;
/// <paramref name="Planned"/> is what is expected to arrive.</summary>
public sealed record PendingCount(string Key, long Recorded, long? Planned, bool Unknown, long Upscaler = 0);
