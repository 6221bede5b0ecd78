namespace BelraRex.Core;

/// <summary>
/// Each record holds the warm time and driver version for one graphics API.
/// </summary>
public sealed record ApiCompile(string Api, DateTimeOffset WarmedAt, string DriverVersion, bool CurrentDriver);

/// <summary>
/// PutBackAt stays null unless a time is supplied. Unkept, HeldBy and Late default to zero, null
/// and false when only Bytes and Frees are given.
/// </summary>
public sealed record KeptCache(
    long Bytes,
    long Frees,
    DateTimeOffset? PutBackAt = null,
    int Unkept = 0,
    string? HeldBy = null,
    bool Late = false);

/// <summary>
/// Parameters after Peaks default to zero, null or false, so a report can be built with only the
/// timing fields. A null Creates leaves no compile counts, so no ReadyShare can be derived from
/// that report.
/// </summary>
public sealed record FrameReport(
    TimeSpan Duration,
    TimeSpan Startup,
    long Frames,
    double Low1PctFps,
    IReadOnlyList<Hitch> Hitches,
    IReadOnlyList<float> Peaks,
    long LaunchUnixMs = 0,
    double PlaySeconds = 0,
    double AvgFps = 0,
    CreateStats? Creates = null,
    long DisplayedFrames = 0,
    IReadOnlyList<double>? Displayed = null,
    bool D3D11 = false);

/// <summary>Driver shader compiles a capture observed: compiles at startup, compiles during play, play-time requests the already-compiled library answered, and state-object counts.</summary>
public sealed record CreateStats(long PlayHits, long PlayCompiles, long StartupCompiles, long Library, long StateObjectsReady, long StateObjectsCompiled)
{
    /// <summary>Play-time binds that resolved against the already-compiled library as a share of all play-time binds; null when there were none.</summary>
    public double? ReadyShare => PlayHits + PlayCompiles > 0 ? (double)PlayHits / (PlayHits + PlayCompiles) : null;
}
