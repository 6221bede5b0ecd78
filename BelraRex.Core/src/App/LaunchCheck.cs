namespace BelraRex.Core.App;

/// <summary>
/// Whether the dll the app put out found the shader cache already filled, when a game launched.
/// </summary>
/// <param name="At">When the launch was seen.</param>
/// <param name="Hits">How many tracks the game asked for that the cache found.</param>
/// <param name="Compiles">How many it asked for that were not there.</param>
/// <param name="Warmed">How many tracks the game asked for that the spawn's own warm had already put in. A subset of the hits, and none of it counted toward a prediction.</param>
/// <param name="WarmedCold">Of those, how many the warm had to compile rather than drain: every one of them keeps a worker busy through the first frame it is drawn in, and the whole of the game's run of them tripped Beat's stall detector.</param>
/// <param name="TupleKnown">How many of the first-frame compiles were on a state we had compiled before: the same tuple composed with a vertex shader whose bytes the cache does not have yet, which happens the first time a game meets a version of one of its shaders.</param>
public sealed record LaunchCheck(
    DateTimeOffset At,
    long Hits,
    long Compiles,
    long? Warmed = null,
    long? WarmedCold = null,
    long? TupleKnown = null)
{
    /// <summary>The fraction of the tracks the game asked for that had to be compiled.</summary>
    public double Compiled { get { long all = Hits + Compiles; return all <= 0 ? 0 : Compiles / (double)all; } }

    /// <summary>The compiles broken into ones on a known state and ones on a new one, or absent for a check written before the record kept them apart.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? ShaderSets => TupleKnown is not long known ? null : $"{known} with a shader set already known, {Compiles - known} new";
}
