namespace BelraRex.Core.App;

/// <summary>
/// The filters and sort orders of the game library.
/// </summary>
public static class Library
{
    /// <summary>
    /// Culture-sensitive and case-insensitive, so the name order follows the user's locale.
    /// </summary>
    private static readonly StringComparer Names = StringComparer.CurrentCultureIgnoreCase;

    /// <summary>
    /// Whether a game is shown under the given filter.
    /// </summary>
    public static bool Shows(GameState s, LibraryShow show) => show switch
    {
        LibraryShow.NotSupported => s.Status == GameStatus.Unsupported && !BelraRex.IsUnchecked(s),
        LibraryShow.ReadyToCompile => s.Status is GameStatus.Ready or GameStatus.Stale,
        LibraryShow.CompiledByBelraRex => s.WarmedAt != null,
        // A cache on disk counts as compiled even without a record of the warm-up.
        LibraryShow.Compiled => s.WarmedAt != null || s.CacheOnDisk > 0,
        _ => true,
    };

    /// <summary>
    /// The games in the given sort order.
    /// </summary>
    public static IEnumerable<GameState> Sorted(IEnumerable<GameState> games, LibrarySort sort) => sort switch
    {
        LibrarySort.NameAscending => games.OrderBy(g => g.Game.Name, Names),
        LibrarySort.NameDescending => games.OrderByDescending(g => g.Game.Name, Names),
        LibrarySort.PipelinesDescending => By(games, BelraRex.PlanPipelines, true),
        LibrarySort.PipelinesAscending => By(games, BelraRex.PlanPipelines, false),
        LibrarySort.CacheDescending => By(games, CacheBytes, true),
        LibrarySort.CacheAscending => By(games, CacheBytes, false),
        // Stale caches first, then warmed, ready and games that need a recording, each group by name.
        _ => games.OrderBy(g => g.Status switch
        {
            GameStatus.Stale => 0, GameStatus.Warmed => 1, GameStatus.Ready => 2,
            GameStatus.NeedsRecording => 3, _ => 4,
        }).ThenBy(g => g.Game.Name, Names),
    };

    /// <summary>
    /// The cache size that is sorted on and shown: the size on disk, or the estimate when
    /// the disk has not been measured.
    /// </summary>
    public static long? CacheBytes(GameState s) => s.DiskBytes ?? s.EstimatedCacheBytes;

    /// <summary>
    /// Both LibrarySort size orders go through here; for example sizes 5, null, 9 in descending
    /// order give 9, 5, null, and in ascending order 5, 9, null.
    /// </summary>
    private static IEnumerable<GameState> By(IEnumerable<GameState> games, Func<GameState, long?> size, bool descending)
    {
        // Unmeasured games go last in both directions.
        var ordered = games.OrderBy(g => size(g) == null);
        // Ties break by name.
        return (descending ? ordered.ThenByDescending(size) : ordered.ThenBy(size))
            .ThenBy(g => g.Game.Name, Names);
    }
}
