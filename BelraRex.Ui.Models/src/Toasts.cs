using System.Linq;
using BelraRex.Core;
using BelraRex.Core.App;

namespace BelraRex.Ui.Models;

/// <summary>A notification as the app means it: the platform turns it into its own kind.</summary>
public sealed record Toast(string Title, string Text, IEnumerable<KeyValuePair<string, string>> Args,
    IReadOnlyList<ToastButton> Buttons, TimeSpan? Lifetime = null);

/// <summary>A button of a notification, with the arguments a click hands back.</summary>
public sealed record ToastButton(string Label, IEnumerable<KeyValuePair<string, string>> Args);

/// <summary>The notifications the app shows; a click hands their <c>action</c> argument back to it.</summary>
public static class Toasts
{
    private static KeyValuePair<string, string>[] Action(string action, string? game = null) =>
        game is null ? [new("action", action)] : [new("action", action), new("game", game)];

    private static string Names(IReadOnlyList<GameState> games) => games.Count switch
    {
        0 => "No game",
        1 => games[0].Game.Name,
        2 => $"{games[0].Game.Name} and {games[1].Game.Name}",
        _ => $"{games[0].Game.Name} and {games.Count - 1} other games",
    };

    /// <summary>The driver changed: these games' compiled shaders are gone.</summary>
    public static Toast Driver(IBelraRex core, IReadOnlyList<GameState> stale) => new(
        "The graphics driver was updated",
        $"{Names(stale)} {(stale.Count == 1 ? "needs" : "need")} compiling again for driver {core.Vendor.Gpu.DriverVersion}.",
        Action("open"), [new ToastButton("Compile now", Action("compile-stale"))]);

    /// <summary>Games recorded new shaders since they were compiled.</summary>
    public static Toast NewShaders(IReadOnlyList<GameState> games, bool compiling) => new(
        "New shaders recorded",
        games.Count == 1 && games[0].RecordedSinceWarm > 0
            ? $"{games[0].Game.Name} recorded {games[0].RecordedSinceWarm:N0} new shaders since it was compiled."
            : $"{Names(games)} recorded new shaders since {(games.Count == 1 ? "it was" : "they were")} compiled.",
        Action("open"), compiling ? [] : [new ToastButton("Compile them", Action("compile-new"))]);

    /// <summary>Said once, the first time the window goes to the tray.</summary>
    public static Toast TrayNotice { get; } = new("BelraRex is still running",
        "It compiles from the notification area. Quit it from there.", Action("open"), []);

    /// <summary>A passing hint.</summary>
    public static Toast Hint(string title, string text) => new(title, text, [], [], TimeSpan.FromMinutes(1));

    /// <summary>One news item.</summary>
    public static Toast News(NewsItem item) => new(item.Title ?? "News from BelraRex", item.Body ?? "",
        Action("news", null), item.Link is { } link ? [new ToastButton("Read more", [new("action", "link"), new("link", link)])] : []);

    /// <summary>More news than one notification shows.</summary>
    public static Toast NewsMore(int count) => new("News from BelraRex", $"{count} new items", Action("news"), []);

    /// <summary>A compile of one game ended, with the line saying how.</summary>
    public static Toast Ended(string gameId, string text) => new("BelraRex", text, Action("open", gameId), []);
}
