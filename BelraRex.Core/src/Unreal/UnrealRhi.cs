using System.Globalization;
using BelraRex.Core.Games;

namespace BelraRex.Core.Unreal;

/// <summary>What a game is started with that picks its renderer (RHI).</summary>
public static class UnrealRhi
{
    /// <summary>
    /// The launch options Steam starts the game with, as the most recent account set them in
    /// <c>userdata/&lt;account&gt;/config/localconfig.vdf</c>; empty for a game not of Steam, without
    /// Steam or without options.
    /// </summary>
    public static string LaunchOptions(Game game)
    {
        if (SteamSource.AppId(game.Id) is not { } app) return "";
        var root = SteamSource.Root();
        if (SteamSource.RecentAccount(root) is not { } account) return "";
        var config = Path.Combine(root, "userdata", account.ToString(CultureInfo.InvariantCulture), "config", "localconfig.vdf");
        return SteamSource.Vdf.Parse(SteamSource.Small(config))
            ?.Get("UserLocalConfigStore")?.Get("Software")?.Get("Valve")?.Get("Steam")?.Get("apps")
            ?.Get(app.ToString(CultureInfo.InvariantCulture))?.Str("LaunchOptions") ?? "";
    }
}
