/*
 * Declares immutable records for a planning rule and an optional slot-and-space pair, which JSON
 * serialization omits when it is null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraRex.Core.Planning;

/// <summary>
/// Only Note is required; Config defaults to true, and every other member defaults to zero or null.
/// </summary>
public sealed record RtRule(
	string Note,
	uint Flags = 0u,
	uint Depth = 0u,
	uint Payload = 0u,
	uint Attributes = 0u,
	DescData? Global = null,
	SamplerSet? GlobalSamplers = null,
	DescData? Local = null,
	string[]? Select = null,
	bool Config = true,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] NvSlot? Nv = null
);

public sealed record NvSlot(uint Slot, uint Space);
