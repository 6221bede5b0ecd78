using System.Linq;

namespace BelraRex.Core.App;

/// This install's registration facts, as carried in an OutcomeReport.
public sealed record IdentityReport(
    // The ≤8 guard in `Of` bounds every consumer's aggregation.
    string Read,
    AppIdentity[]? Registered,
    string? Source,
    string? Rule,
    AppIdentity? Stamped,
    AppIdentity? Game,
    AsdReport? Asd)
{
    /// Null when the registrations are missing, more than eight, or any identity is invalid.
    public static IdentityReport? Of(IdentityStamp s, AppIdentity? game, AsdReport? asd) =>
        s.Read.Registered is { } r && r.Length <= 8 && r.All(x => x.Valid)
        && (s.Stamped?.Valid ?? true) && (game?.Valid ?? true)
            ? new(s.Read.Kind, r, s.Source, s.Rule, s.Stamped, game, asd)
            : null;
}
