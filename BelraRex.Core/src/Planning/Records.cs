/*
 * Declares immutable override and match records; RuleMatch requires only Family.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraRex.Core.Planning;

public sealed record AgsOverride(
    string? Engine = null,
    string? AppVersion = null,
    string? EngineVersion = null);

public sealed record RuleMatch(
    string Family,
    string? From = null,
    string? To = null,
    string? Fork = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] string[]? Games = null);
