using System;

namespace BelraRex.Core;

/// <summary>
/// One frame-timing session: when it launched, how long it ran, its 1 % low and its stutter count.
/// </summary>
public sealed record FrameSession(
    long LaunchUnixMs,
    TimeSpan Duration,
    double Low1PctFps,
    int Stutters,
    bool D3D11 = false);          // the title only ran Direct3D 11

/// <summary>One dropped frame: when it hit (from launch), how long it cost, and its cause.</summary>
public sealed record Hitch(TimeSpan At, double Ms, HitchCause Cause);
