namespace BelraRex.Core.Games;

/// <summary>
/// The store a game reads as, by its <see cref="Store"/> and, for the launchers that report
/// <see cref="Store.Other"/>, by its id's prefix; and the order the game list's source filter offers them.
/// </summary>
public static class StoreNames
{
    /// <summary>The store labels in the source filter's order; a game added by hand comes last.</summary>
    public static readonly string[] Sections =
        ["Steam", "Epic Games", "GOG", "Amazon Games", "EA app", "Xbox", "Heroic", "Lutris", "Faugus", "Riot", "Gryphline",
         "Steam (non-Steam game)", "Other", "Added by you"];

    /// <summary>The label of the store a game was found in.</summary>
    public static string Of(Game g) => g.Store switch
    {
        Store.Steam => "Steam",
        Store.Epic => "Epic Games",
        Store.Xbox => "Xbox",
        Store.EA => "EA app",
        Store.Manual => "Added by you",
        _ => Prefixed(g.Id),
    };

    // Other is every launcher below: the prefix of the id says which.
    private static string Prefixed(string id) => id switch
    {
        _ when id.StartsWith(SteamShortcuts.IdPrefix, StringComparison.Ordinal) => "Steam (non-Steam game)",
        _ when id.StartsWith("epic:", StringComparison.Ordinal) => "Epic Games",
        _ when id.StartsWith("gog:", StringComparison.Ordinal) => "GOG",
        _ when id.StartsWith("amazon:", StringComparison.Ordinal) => "Amazon Games",
        _ when id.StartsWith("heroic:", StringComparison.Ordinal) => "Heroic",
        _ when id.StartsWith(LutrisSource.IdPrefix, StringComparison.Ordinal) => "Lutris",
        _ when id.StartsWith(FaugusSource.IdPrefix, StringComparison.Ordinal) => "Faugus",
        _ when id.StartsWith("riot:", StringComparison.Ordinal) => "Riot",
        _ when id.StartsWith("gryphline:", StringComparison.Ordinal) => "Gryphline",
        _ => "Other",
    };
}
