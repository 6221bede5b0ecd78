namespace BelraRex.Core;

/// <summary>How one warm runs: the item to start at (0 from the top, more to resume) and whether it
/// replays Vulkan pipelines.</summary>
public sealed record WarmOptions(long StartAt = 0, bool Vulkan = false);

/// <summary>A warm's count as it goes: items done of the total, what failed or was passed over,
/// and the rate now (<paramref name="PerSecond"/>) and over the whole run.</summary>
/// <param name="Note">What the run is doing, when it says.</param>
public sealed record WarmProgress(
    long Done,
    long Total,
    long Failed = 0,
    long Skipped = 0,
    long DriverSkipped = 0,
    long Invalid = 0,
    long Unsupported = 0,
    double PerSecond = 0,
    double WholePerSecond = 0,
    string? Note = null);

/// <summary>How a warm ended, with its counts.</summary>
/// <param name="Log">The warm's log file.</param>
/// <param name="Error">Why it failed, when it did.</param>
public sealed record WarmResult(
    WarmOutcome Outcome,
    long Done,
    long Total,
    long Failed,
    TimeSpan Elapsed,
    long Skipped,
    string? Log,
    string? Error)
{
    public long DriverSkipped { get; init; }
    public long Invalid { get; init; }
    public long Unsupported { get; init; }
    public long Cached { get; init; }
    public long Known { get; init; }
    /// <summary>The item the driver died at.</summary>
    public long DiedAt { get; init; }
    public long CacheGrowthBytes { get; init; }
    /// <summary>Steam's pipelines of the game the first pass left.</summary>
    public long SteamLeft { get; init; }
    public IReadOnlyList<string>? CacheKeysAdded { get; init; }
    /// <summary>Set when the run went through the whole plan: its item count.</summary>
    public long? Full { get; init; }
    /// <summary>A stopped run that can carry on from <see cref="Done"/>.</summary>
    public bool Resumable { get; init; }
    public bool Unclean { get; init; }
    public bool Unnamed { get; init; }
    public bool DiedUnnamed { get; init; }
    public IReadOnlyList<string>? Crashed { get; init; }
    public IReadOnlyList<string>? Culprits { get; init; }
}
