namespace BelraRex.Core.Games;

/// <summary>
/// The Wine or Proton prefix a Linux launcher runs a Windows game in, and how it runs it.
/// </summary>
/// <param name="Launcher">The launcher's name, as shown.</param>
/// <param name="Prefix">The prefix, with no trailing separator.</param>
/// <param name="Runner">The Proton's folder when <paramref name="Proton"/>, else the wine binary.</param>
/// <param name="Proton">Whether it is a Proton rather than a plain Wine.</param>
/// <param name="Cache">The launcher's cache folder, where it has its own (a Flatpak's).</param>
/// <param name="Env">The variables the launcher sets for the game, in order, a later one winning.</param>
/// <param name="Umu">Whether the Proton is started through umu.</param>
/// <param name="Args">The game's own arguments.</param>
public sealed record LauncherPrefix(string Launcher, string Prefix, string Runner, bool Proton, string? Cache,
    IReadOnlyList<(string, string)>? Env, bool Umu, string? Args)
{
    /// <summary>
    /// The variables a launcher exports when it starts a game in <paramref name="prefix"/>: WINEPREFIX
    /// for a Wine; STEAM_COMPAT_DATA_PATH (and STEAM_COMPAT_INSTALL_PATH for a known install) for a
    /// Proton; through umu also WINEPREFIX, and the install path as umu sets it: the game's own
    /// variable, else the install, else the program's folder. Then the game's own variables.
    /// </summary>
    public static IEnumerable<(string, string)> Exports(string prefix, bool proton, bool umu, string? exe, string? install,
        IEnumerable<(string, string)> env)
    {
        var own = env.ToList();
        List<(string, string)> vars = [];
        if (!proton) vars.Add(("WINEPREFIX", prefix));
        else
        {
            vars.Add(("STEAM_COMPAT_DATA_PATH", prefix));
            if (umu) vars.Add(("WINEPREFIX", prefix));
            if (install is not null) vars.Add(("STEAM_COMPAT_INSTALL_PATH", install));
            else if (umu && exe is not null && !own.Any(e => e.Item1 == "STEAM_COMPAT_INSTALL_PATH"))
                vars.Add(("STEAM_COMPAT_INSTALL_PATH", HeroicSource.PathlibParent(exe)));
        }
        return [.. vars, .. own];
    }
}
