/*
 * Holds the result of scanning one profile as an immutable record, with two flags set by
 * initializers instead of the constructor.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelraRex.Core.App;

/// <summary>Result of scanning one profile.</summary>
public sealed record Evaluation(
    string Key, EngineInfo? Engine, AntiCheat AntiCheat, PlanCheck? Check,
    bool StreamlineFirst = false, IReadOnlyList<string>? StreamlineFiles = null, string? StreamlineStamp = null,
    string? ApiDetected = null, string? Found = null, string? FoundAt = null)
{
    public bool Vac { get; init; }
    /// <summary>
    /// JSON leaves this out, so a deserialized evaluation reads false here.
    /// </summary>
    [JsonIgnore] public bool Unfinished { get; init; }
}
