namespace BelraRex.Core;

/// <summary>State of a before/after session comparison.</summary>
public sealed record BeforeAfterInfo(
    BeforeAfterStage Stage,
    int Minutes,
    string Problem,
    double PlayedSeconds,
    bool ClearPending = false);
