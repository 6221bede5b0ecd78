/*
 * Contract for engine readers: detect a game's engine, index its shaders, then stream chosen
 * shader bytes to a callback.
 */
using System.Threading;

namespace BelraRex.Core;

public interface IEngineReader
{
    EngineInfo Detect(Game game);
    ShaderIndex Index(Game game, EngineInfo engine, IProgress<string> log, CancellationToken ct);

    string DetectStamp(Game game, EngineInfo engine) => "";
    string IndexStamp(Game game) => "";
    string IndexStamp(Game game, EngineInfo engine) => IndexStamp(game);
    int ReaderVersion(EngineInfo engine) => 1;

    /// <summary>
    /// Default drops the numeric progress reporter and calls the four-argument Index, so readers
    /// must implement only that overload.
    /// </summary>
    ShaderIndex Index(Game game, EngineInfo engine, IProgress<string> log, IProgress<(int, int)> progress, CancellationToken ct)
        => Index(game, engine, log, ct);
    void ReadShaders(Game game, EngineInfo engine,
        IReadOnlySet<string> sha1s, Action<string, byte[]> sink, CancellationToken ct);
}
