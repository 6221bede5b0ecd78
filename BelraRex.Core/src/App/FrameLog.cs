using System.Runtime.CompilerServices;

namespace BelraRex.Core.App;

/// <summary>
/// What a frame log says about its session beside the frame times: the swap chain (size and
/// format), whether the session ended, whether the overlay was on, whether the game ran DirectX 11,
/// and whether frame generation was on.
/// </summary>
public sealed record FrameContext(string? SwapChain, bool Ended, bool Overlay, bool D3D11, bool FrameGen);

/// <summary>
/// The context each frame report was read with. Whoever reads the recorder's frame log into a
/// <see cref="FrameReport"/> keeps its context here, so <see cref="Snapshots.Of"/> can put it in the
/// session's snapshot; a report read without one has none.
/// </summary>
public static class FrameLog
{
    private static readonly ConditionalWeakTable<FrameReport, FrameContext> Contexts = new();

    public static void Keep(FrameReport report, FrameContext context) => Contexts.AddOrUpdate(report, context);

    /// <summary>Null when the report was read without a context.</summary>
    public static FrameContext? ContextOf(FrameReport report) => Contexts.TryGetValue(report, out var c) ? c : null;
}
