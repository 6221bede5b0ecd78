/*
 * Immutable records describing planning rules for JSON: identity rules with their match
 * conditions, plan rules bundling optional vendor and pipeline settings, and a view-instancing
 * rule that turns its view list into subobject bytes.
 */
using System.Text.Json.Serialization;
using BelraRex.Core.App;
using BelraRex.Core.Vendors;

namespace BelraRex.Core.Planning
{
    public sealed record IdentityRule(string Id, string[] Requires, IdentityWhen When,
                            AppIdentity Writes, string? Note = null);
    public sealed record IdentityWhen(string Read, string? Exe = null, string? Package = null,
                            AppIdentity[]? Registered = null);

    /// <summary>
    /// Properties marked WhenWritingDefault are left out of the serialized JSON while they are
    /// null, so rules without those settings stay compact.
    /// </summary>
    public sealed record PlanRule(string Id, string[] Requires, RuleMatch Match,
        RootSigRule? RootSignature = null, string[][]? StageSets = null, RtRule? Rt = null,
        bool Verified = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] AgsRule? Ags = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Dictionary<string, AftermathInit>? Aftermath = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] ViRule? ViewInstancing = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Dictionary<string, string>? PassNames = null);

    // D3D12 view-instancing PSO subobject.
    public sealed record ViRule(string Note, uint[][] Views, uint Flags = 0, string[]? Libraries = null)
    {
        /// <summary>
        /// Each inner array supplies one pair from its first two entries. Later entries are
        /// ignored, and an inner array with fewer than two entries throws.
        /// </summary>
        public byte[] Bytes() => PsoDb.ViewInstancingBytes([.. Views.Select(v => (v[0], v[1]))], Flags);
    }
}
