using System.Collections.Generic;

namespace BelraRex.Core;

/// <summary>One run's numbers, in plain terms.</summary>
public sealed record RunStats(
    double PlaySeconds,
    int ShaderStutters,           // cold-compile stutters
    double FrozenSeconds,         // seconds the game was fully frozen
    double WorstStutterMs,        // worst single freeze
    double? ReadyShare,           // fraction of play time with pipelines already compiled
    long PlayCompiles,            // mid-run cold compiles
    double Low1PctFps,
    double AvgFps,
    int OtherHitches,             // non-compile hitches
    int Hitches = 0,
    double HitchSeconds = 0d,
    double WorstHitchMs = 0d);

/// <summary>What the After run shows against the Before run.</summary>
public sealed record Comparison(
    RunStats Before,
    RunStats After,
    bool PerTenMinutes,           // true when the two runs played different lengths
    bool AlreadySmooth,           // Before had little headroom
    IReadOnlyList<string> Notes,  // plain-English lines for the result
    bool Dx11 = false);

/// <summary>The pair of saved runs (Record Before / Record After) and their comparison.</summary>
public sealed record BeforeAfterResult(SessionSnapshot Before, SessionSnapshot After, Comparison Compare);
