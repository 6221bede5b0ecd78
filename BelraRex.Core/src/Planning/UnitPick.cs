/*
 * Record holding a list of layout elements, a topology value and a shape string.
 */
using System.Collections.Generic;

namespace BelraRex.Core.Planning;

/// <summary>
/// Equality compares Layout by list reference, not by its elements.
/// </summary>
public sealed record UnitPick(
	List<PsoDb.LayoutElem> Layout,
	uint Topology,
	string Shape);
