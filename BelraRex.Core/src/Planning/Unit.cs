/*
 * Read-only value type grouping a stage, a shader string and a key, with value-based equality.
 */
namespace BelraRex.Core.Planning;

public readonly record struct Unit(
	Stage Stage,
	string Shader,
	string Key);
