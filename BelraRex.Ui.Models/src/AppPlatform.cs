namespace BelraRex.Ui.Models;

/// <summary>
/// The strings that depend on the host OS, and what the app offers on it.
/// </summary>
public sealed record AppPlatform
{
    /// <summary>
    /// Windows is the only platform that offers game folders, automatic shader compilation and the
    /// system shader cache; the others leave them false.
    /// </summary>
    public static readonly AppPlatform Windows = new()
    {
        Name = "Windows",
        Stores = ["Steam", "Epic", "Xbox", "EA", "GOG", "Ubisoft Connect",
            "Battle.net", "PURPLE", "HoYoPlay", "GRYPHLINK", "WeGame", "Gaijin", "Riot Client"],
        UpdatingStores = "Steam or the Xbox app",
        SystemTheme = "Use Windows setting",
        Runtime = "Windows",
        AddGames = true,
        GameFolders = true,
        StartAtSignIn = true,
        Tray = true,
        DriverUpdateModes = true,
        AutoShaderCompilation = true,
        SystemShaderCache = true,
        RecordAntiCheatGames = true
    };

    /// <summary>
    /// Built per call so the no-games note asks the given check each time it is shown, not once at
    /// start.
    /// </summary>
    public static AppPlatform Linux(Func<bool> steam) => new()
    {
        Name = "Linux",
        Stores = ["Steam", "Heroic", "Lutris", "Faugus"],
        UpdatingStores = "Steam",
        SystemTheme = "Use system setting",
        Runtime = "Proton",
        Tray = true,
        StartAtSignIn = true,
        DriverUpdateModes = true,
        NoGamesNote = () => steam()
            ? "BelraRex lists the Windows games you installed with Steam, Heroic, Lutris or Faugus, and the ones you added to Steam with Proton."
            : "BelraRex lists the Windows games of Steam, Heroic, Lutris and Faugus.",
        IdleRebuildNote = "Rebuilds in the background and pauses while a game runs",
        SteamCacheNote = true,
        RecordAntiCheatGames = true,
        AddGames = true,
        CacheFolderNote = "Games read their cache from here, and new caches are written here. Steam picks this folder for its games, the driver's default folder holds the rest.",
        AddGamesNote = "The game's exe needs to be inside its Wine prefix."
    };

    /// <summary>
    /// Offers no hand-added games, tray, sign-in start or driver update modes, and its note says
    /// finding and compiling games is not available.
    /// </summary>
    public static readonly AppPlatform MacOS = new()
    {
        Name = "macOS",
        Stores = ["Steam"],
        UpdatingStores = "Steam",
        SystemTheme = "Use system setting",
        Runtime = "the game's runtime",
        NoGamesNote = () => "Finding and compiling games isn't available on macOS yet."
    };

    /// <summary>
    /// Used as shown to the user; the other strings here are also user-facing wording.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>The stores BelraRex finds games in.</summary>
    public required IReadOnlyList<string> Stores { get; init; }

    /// <summary>The stores that update games on their own.</summary>
    public required string UpdatingStores { get; init; }

    /// <summary>The label of the theme option that follows the system.</summary>
    public required string SystemTheme { get; init; }

    /// <summary>What runs a listed game.</summary>
    public required string Runtime { get; init; }

    /// <summary>Whether games can be added by hand.</summary>
    public bool AddGames { get; init; }

    /// <summary>Whether game folders are offered.</summary>
    public bool GameFolders { get; init; }

    /// <summary>The note shown about adding a game.</summary>
    public string AddGamesNote { get; init; } =
        "Finding a game also covers games you add on your own, as long as they're one of your store's games.";

    /// <summary>Whether the app can start at sign-in.</summary>
    public bool StartAtSignIn { get; init; }

    /// <summary>Whether the app has a notification area icon.</summary>
    public bool Tray { get; init; }

    /// <summary>Whether the driver update modes are offered.</summary>
    public bool DriverUpdateModes { get; init; }

    /// <summary>The subtitle next to Automatic shader compilation.</summary>
    public string IdleRebuildNote { get; init; } =
        "Rebuilds on its own while you're away from the PC";

    /// <summary>Whether automatic shader compilation is offered.</summary>
    public bool AutoShaderCompilation { get; init; }

    /// <summary>Whether the system shader cache is offered.</summary>
    public bool SystemShaderCache { get; init; }

    /// <summary>Whether games with anti-cheat can be recorded.</summary>
    public bool RecordAntiCheatGames { get; init; }

    /// <summary>What is shown when no games are found.</summary>
    public Func<string> NoGamesNote { get; init; } = () => "Add a game to the library to find it.";

    /// <summary>Whether the note about Steam's shader cache is shown.</summary>
    public bool SteamCacheNote { get; init; }

    /// <summary>The note under the cache folder list.</summary>
    public string CacheFolderNote { get; init; } =
        "Games read their cache from here, and new caches are written here. The driver has no setting to move it.";
}
