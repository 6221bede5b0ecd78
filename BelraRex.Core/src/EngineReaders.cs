using BelraRex.Core.BlackSpace;
using BelraRex.Core.Decima;
using BelraRex.Core.ForzaTech;
using BelraRex.Core.Frostbite;
using BelraRex.Core.Luminous;
using BelraRex.Core.Nixxes;
using BelraRex.Core.SantaMonica;
using BelraRex.Core.Source2;
using BelraRex.Core.StarEngine;
using BelraRex.Core.Swarm;

namespace BelraRex.Core;

/// <summary>What detection found in a game: the engine, the stamp and the version of the reader that found it.
/// A game is detected again when its reader's stamp or version no longer match these.</summary>
public sealed record DetectedEngine(EngineInfo Engine, string Stamp, int ReaderVersion);

/// <summary>
/// The engine readers, made once with the data folder where those that learn keys or fallbacks keep them.
/// A game's engine is the first one a reader claims; each reader's detection looks for its own engine's
/// files, so the order barely matters. Indexing and reading go to the reader of the engine's family.
/// </summary>
public sealed class EngineReaders
{
    private readonly List<(string Family, IEngineReader Reader)> readers;

    public EngineReaders(string dataDir) => readers =
    [
        (DecimaReader.Family, new DecimaReader(dataDir)),
        (FrostbiteReader.Family, new FrostbiteReader(dataDir)),
        (BlackSpaceReader.Family, new BlackSpaceReader(dataDir)),
        (LuminousReader.Family, new LuminousReader()),
        (ForzaTechReader.Family, new ForzaTechReader()),
        (Source2Reader.Family, new Source2Reader()),
        (SwarmReader.Family, new SwarmReader()),
        (StarEngineReader.Family, new StarEngineReader()),
        (SantaMonicaReader.Family, new SantaMonicaReader()),
        (NixxesReader.Family, new NixxesReader()),
    ];

    /// <summary>The engine of the first reader that claims the game; null when none does.</summary>
    public DetectedEngine? Detect(Game game)
    {
        foreach (var (_, reader) in readers)
            if (reader.Detect(game) is { } engine)
                return new DetectedEngine(engine, reader.DetectStamp(game, engine), reader.ReaderVersion(engine));
        return null;
    }

    /// <summary>Whether what detection found earlier must be found again: its reader is gone, its stamp
    /// changed (keys, launch options, fallbacks) or the reader is of another version.</summary>
    public bool Stale(Game game, DetectedEngine found) =>
        For(found.Engine) is not { } reader
        || reader.DetectStamp(game, found.Engine) != found.Stamp
        || reader.ReaderVersion(found.Engine) != found.ReaderVersion;

    /// <summary>The reader of the engine's family; null for a family no reader here reads.</summary>
    public IEngineReader? For(EngineInfo engine) =>
        readers.FirstOrDefault(r => r.Family == engine.Family).Reader;

    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string> log, IProgress<(int, int)> progress, CancellationToken ct) =>
        Reader(engine).Index(game, engine, log, progress, ct);

    public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s, Action<string, byte[]> sink, CancellationToken ct) =>
        Reader(engine).ReadShaders(game, engine, sha1s, sink, ct);

    private IEngineReader Reader(EngineInfo engine) =>
        For(engine) ?? throw new InvalidDataException($"no reader for the {engine.Family} engine: scan the game again");
}
