namespace BelraRex.Core.StarEngine;

/// <summary>
/// Star Citizen's StarEngine renderer (Vulkan). This reader detects only; it
/// indexes no shaders.
/// </summary>
public sealed class StarEngineReader : IEngineReader
{
    public const string Family = "StarEngine";
    public const string Exe = "StarCitizen.exe";

    /// <summary>The channel folder an install sits in, when its exe path is one:
    /// &lt;channel&gt;\Bin64\StarCitizen.exe, with Data.p4k in &lt;channel&gt;.</summary>
    public static string? Channel(string exe)
    {
        // The exe name must match, case-insensitively, or this isn't the game.
        if (!Path.GetFileName(exe).Equals(Exe, StringComparison.OrdinalIgnoreCase)) return null;
        if (Path.GetDirectoryName(exe) is not { } bin
            || !Path.GetFileName(bin).Equals("Bin64", StringComparison.OrdinalIgnoreCase)
            || Path.GetDirectoryName(bin) is not { } channel) return null;
        // Data.p4k beside Bin64 confirms the install; the channel folder's name is returned.
        return File.Exists(Path.Combine(channel, "Data.p4k")) ? Path.GetFileName(channel) : null;
    }

    public EngineInfo? Detect(Game game)
    {
        // Detection only needs a matching exe path; nothing in the install is read.
        return Channel(game.ExePath) is not null
            ? new EngineInfo(Family, "", null, "Vulkan", false, null, false, false, false, false, true, null, null, null, true)
            : null;
    }

    public ShaderIndex Index(Game game, EngineInfo engine, IProgress<string>? log, CancellationToken ct)
    {
        // The index is always empty under a fixed key, so nothing is ever built for this game.
        return new ShaderIndex(ShaderIndex.EmptyContentHash,
            [], new Dictionary<string, ShaderInfo>(), [], null);
    }
    public void ReadShaders(Game game, EngineInfo engine, IReadOnlySet<string> sha1s,
        Action<string, byte[]> sink, CancellationToken ct) { }
}
