namespace BelraRex.Core;

/// <summary>
/// Результат предварительной проверки плана: готовность и её причина.
/// </summary>
public sealed record PlanCheck(Readiness Readiness, string Reason);
