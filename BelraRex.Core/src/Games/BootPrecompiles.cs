using System.Globalization;
using System.Text.Json;
using BelraRex.Core.App;

namespace BelraRex.Core.Games;

/// <summary>
/// Games that build their shaders at the <b>main menu</b>.
/// </summary>
public sealed class BootPrecompiles
{
    public const string ContentPath = "v1/content/precompiles-at-boot.json";

    /// <summary>Why these games behave differently, shown to the player.</summary>
    public const string Reason = "builds its shaders at the main menu. In-game stutter isn't from shader compilation";

    /// <summary>Refuse a document with more games than this.</summary>
    public const int MaxGames = 200;

    /// <summary>
    /// Parsed on first use and kept. A null result is not kept, so a file that fails is parsed
    /// again on each read.
    /// </summary>
    static BootPrecompiles? embedded;

    static BootPrecompiles? current;

    /// <summary>
    /// Ids are matched ignoring case, and the same id under two entries is stored once.
    /// </summary>
    readonly HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);

    BootPrecompiles(ListFile file)
    {
        foreach (var g in file.Games)
            ids.UnionWith(g.Ids);
    }

    public static BootPrecompiles? TryParse(string json)
    {
        #pragma warning disable IDE0046   // flattening this adds a branch every file needs

        // Null when the text fails to parse, when there are no games or more than MaxGames, when
        // About is over its limit, or when any one entry fails Valid. A single bad entry rejects
        // the whole file.
        if (ContentFile.Read<ListFile>(json, ContentFile.MaxBytes) is not { Games: { Length: >= 1 and <= MaxGames } games } f
            || (f.About is not null && !ContentFile.Text(f.About, 1000))
            || !games.All(Valid))
            return null;
        #pragma warning restore IDE0046

        return new(f);
    }

    /// <summary>
    /// Date must be exactly yyyy-MM-dd, so "2024-1-5" fails.
    /// </summary>
    static bool Valid(Entry e) =>
        e is not null
        && ContentFile.Text(e.Name, 100)
        && e.Ids is { Length: >= 1 and <= 8 }
        && e.Ids.All(StutterList.IsId)
        && e.Source is { Length: <= 500 }
        && StutterList.IsHttps(e.Source)
        && DateOnly.TryParseExact(e.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>Built in. Null if the file in the build does not parse.</summary>
    public static BootPrecompiles? Embedded => embedded ??=
        TryParse(ContentFile.Embedded("BelraRex.Core.Games.precompiles-at-boot.json"));

    /// <summary>The list shown and matched to a game. Falls back to the file in the build.</summary>
    public static BootPrecompiles? Current
    {
        // Falls back to Embedded only while no list has been set. Setting null brings the fallback
        // back on the next read.
        get => current ??= Embedded;
        set => current = value;
    }

    public static BootPrecompiles? Cached(string file) => ContentFile.Cached(file, TryParse);

    /// <summary>
    /// Fetch the list, keeping it in <paramref name="cacheFile"/>.
    /// </summary>
    public static Task<BootPrecompiles?> FetchAsync(
        string cacheFile, BelraRex.Core.App.RouteFailover? routes = null, TimeSpan? budget = null)
        => ContentFile.FetchAsync(ContentPath, cacheFile, TryParse, routes, budget);

    public bool Has(Game game) => ids.Contains(game.Id);

    sealed record ListFile(Entry[] Games, string? About = null);

    sealed record Entry(string Name, string[] Ids, string Source, string Date);
}
