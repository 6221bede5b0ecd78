using System.Text.Json.Serialization;
using BelraRex.Core.Vendors;

namespace BelraRex.Core.Planning
{
    // AMD GPU Services config rule: JSON profiles and/or overrides.
    public sealed record AgsRule(Dictionary<string, string>? Profiles = null,
        string[]? Proven = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        Dictionary<string, AgsOverride>? Registrations = null);
}
