namespace BelraRex.Core;

/// <summary>A game that had a recorder — its folder, and when it could not be removed, what is left behind.</summary>
/// <param name="GameId">The game.</param>
/// <param name="Folder">The recorder folder.</param>
/// <param name="Left">The reason the recorder was left in place, or null when it was removed.</param>
public sealed record RecorderRemoval(string GameId, string Folder, string Left);

/// <summary>
/// What removing the recorders removed — and what could not be removed, with the reason, in plain English.
/// </summary>
/// <param name="Games">Every game looked at, with what happened.</param>
/// <param name="VulkanLayers">The manifests removed, named by the game that wrote them.</param>
/// <param name="VulkanLeft">Why some could not be removed, or null when all of them did.</param>
public sealed record RecorderRemovals(
    IReadOnlyList<RecorderRemoval> Games, IReadOnlyList<string> VulkanLayers, string VulkanLeft = null);
