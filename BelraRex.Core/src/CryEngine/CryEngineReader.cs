using System.IO.Compression;
using BelraRex.Core.Planning;
using BelraRex.Core.Swarm;

namespace BelraRex.Core.CryEngine;

/// <summary>
/// What the CryEngine back end reads from a game's install: its .pak archives (zip files) and the
/// vertex formats the engine builds in.
/// </summary>
public sealed class CryEngineReader
{
    /// <summary>The .pak at <paramref name="pakPath"/> as a zip archive; null when it doesn't open as one.
    /// The install folder is where the pak was looked up.</summary>
    public static ZipArchive? OpenPak(string? installDir, string pakPath) => SwarmReader.Open(pakPath, out _);

    /// <summary>
    /// The serialized vertex formats known for every build, by vertex format id. None is known
    /// beyond the builds whose tables are recorded (<see cref="CryAmdSamplers.FormatTables"/>), so
    /// other builds take their formats from their own state cache.
    /// </summary>
    public static IReadOnlyDictionary<ulong, PsoDb.LayoutElem[]> BuiltInFormats { get; } = new Dictionary<ulong, PsoDb.LayoutElem[]>();
}
