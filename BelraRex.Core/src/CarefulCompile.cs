namespace BelraRex.Core;

/// <summary>
/// Whether careful shader compilation is on, with what the launch compiled, the
/// estimated time it takes and what was recorded.
/// </summary>
public sealed record CarefulCompile(bool On, double? LaunchCompiled, TimeSpan? Estimate, long? Recorded);
