using System.Diagnostics;

namespace BelraRex.Core.Games;

/// <summary>
/// Starts a game the way its store does: Steam's and the launchers' own links, Faugus's command, a game
/// added by hand straight from its program. Riot's and Gryphline's games start only from their own launcher.
/// </summary>
public static class StoreLaunch
{
    /// <summary>Whether BelraRex can start this game itself; off Windows and Linux there is no store launching.</summary>
    public static bool Supported(Game g)
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("Starting games through their store");
        return g.Store == Store.Manual || Link(g) is not null || FaugusSource.Is(g.Id);
    }

    /// <summary>A game whose launcher has no way to be asked to start it: it is started there.</summary>
    public static bool OwnLauncherOnly(GameState s) =>
        s.Game.Id.StartsWith("riot:", StringComparison.Ordinal) || s.Game.Id.StartsWith("gryphline:", StringComparison.Ordinal);

    /// <summary>
    /// How to start the game, or null when its store gives no way. <paramref name="faugus"/> are Faugus's
    /// folders (its own when null); the rest are kept for the launchers that read theirs.
    /// </summary>
    public static ProcessStartInfo? Command(Game g, string? steamRoot, string? home,
        IReadOnlyList<(string Data, string Config, string? Cache)>? faugus, IReadOnlyList<(string Data, string Config, string? Cache)>? lutris)
    {
        if (g.Store == Store.Manual)
            return new ProcessStartInfo(g.ExePath) { WorkingDirectory = Path.GetDirectoryName(g.ExePath) ?? g.InstallDir, UseShellExecute = false };
        if (FaugusSource.Is(g.Id)) return FaugusSource.Launch(g, faugus);
        // A link opens in whatever the desktop gives it to: the launcher that registered it.
        return Link(g) is { } link ? new ProcessStartInfo(link) { UseShellExecute = true } : null;
    }

    // The link the store's launcher answers to.
    private static string? Link(Game g)
    {
        var id = g.Id;
        if (g.Store == Store.Steam && id.StartsWith(SteamSource.IdPrefix, StringComparison.Ordinal))
            return "steam://rungameid/" + id[SteamSource.IdPrefix.Length..];
        // A shortcut's game id to Steam is its appid in the high half with the shortcut flag.
        if (id.StartsWith(SteamShortcuts.IdPrefix, StringComparison.Ordinal) && uint.TryParse(id[SteamShortcuts.IdPrefix.Length..], out var app))
            return "steam://rungameid/" + (((ulong)app << 32) | 0x02000000);
        if (LutrisSource.Is(id)) return "lutris:rungameid/" + id[LutrisSource.IdPrefix.Length..];
        if (HeroicSource.RunnerOf(id) is { } runner)
            return $"heroic://launch?appName={Uri.EscapeDataString(id[(id.IndexOf(':') + 1)..])}&runner={HeroicSource.RunnerName(runner)}";
        return null;
    }
}
