/*
 * Immutable record of one play session's startup, duration, frame-rate and hitch figures, plus
 * driver, build and swap-chain details; trailing flags and Tag default to false or null, so
 * callers may leave them out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraRex.Core;

/// <summary>One recorded play session with its timing, frame-rate and hitch figures.</summary>
public sealed record SessionSnapshot(
    int V,
    long LaunchUnixMs,
    double DurationMs,
    double StartupMs,
    long Frames,
    double Low1PctFps,
    double PlaySeconds,
    double AvgFps,
    IReadOnlyList<Hitch> Hitches,
    IReadOnlyList<float> Peaks,
    CreateStats Creates,
    string DriverId,
    string DriverVersion,
    string Build,
    DateTimeOffset? WarmedAt,
    string SwapChain,
    bool CleanExit = false,
    bool Overlay = false,
    bool Pinned = false,
    string? Tag = null,
    bool D3D11 = false,
    bool? FrameGen = false,
    bool FullScreen = false)
{
    /// <summary>
    /// Type-level constant, distinct from each instance's V, which is set by whoever creates the
    /// record.
    /// </summary>
    public const int Version = 1;
}
