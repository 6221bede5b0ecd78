namespace BelraRex.Core.App;

/// <summary>
/// The Vulkan stopped creating pipelines, on one driver, for this build of a game.
/// </summary>
/// <param name="Driver">The driver the entry was compiled against.</param>
/// <param name="Index">The build of the game the entry was made against.</param>
/// <param name="Exe">The game's executable.</param>
/// <param name="Layer">The layer the run had on.</param>
/// <param name="Ags">The AGS exports the game called, sorted.</param>
/// <param name="Bytes">The bytes each of the game's shader tracks was rendered from, by track, where we read a set out of the game.</param>
/// <param name="At">When the entry was written, where we know. A log entry carries none, and the launch it came out of is what dates those.</param>
/// <param name="Folded">Stale enough to go still, where a driver swap looked for: it is from an image this game does not run.</param>
public sealed record StoppedCreated(
    string Driver,
    string Index,
    string Exe,
    string Layer,
    string Ags,
    IReadOnlyDictionary<string, long>? Bytes = null,
    DateTimeOffset? At = null,
    bool Folded = false);
