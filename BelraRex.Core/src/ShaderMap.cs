/*
 * One shader map: hash, library, platform and listed shaders, plus optional pipeline data and
 * per-state layout, topology and record counts.
 */
using BelraRex.Core.Planning;

namespace BelraRex.Core;

public sealed record ShaderMap(
    string Hash, string Library, string Platform,
    IReadOnlyList<string> Shaders,
    bool IsPipeline = false,
    string RootSignature = null,
    IReadOnlyList<PsoDb.LayoutElem> Layout = null,
    string Copy = null,
    IReadOnlyList<MapState> States = null);

/// <summary>
/// A map can hold several states, each with its own layout.
/// </summary>
public sealed record MapState(
    IReadOnlyList<PsoDb.LayoutElem> Layout,
    uint Topology,
    IReadOnlyList<uint> Rt,
    uint Dsv,
    int Records,
    bool Guess = false);
