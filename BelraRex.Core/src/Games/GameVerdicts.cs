namespace BelraRex.Core.Games;

/// <summary>The rules the curated per-game lists share: what a game id looks like, and which
/// engines and builds an entry is meant for.</summary>
public static class GameVerdicts
{
    /// <summary>
    /// A game id as the sources write it: a lower-case source name, a colon, then 1 to 128 ASCII
    /// letters, digits, <c>.</c>, <c>_</c>, <c>-</c> or <c>:</c> (a collection member's id adds a
    /// part after a colon).
    /// </summary>
    public static bool IsId(string id)
    {
        var colon = id.IndexOf(':');
        return colon > 0 && colon <= 32 && id.Length - colon - 1 is >= 1 and <= 128
            && id[..colon].All(c => char.IsAsciiLetterLower(c) || c == '-')
            && id[(colon + 1)..].All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' or ':');
    }

    /// <summary>An entry's engines or builds: none (any), or 1 to 16 short names with no control
    /// characters and no spaces at their ends.</summary>
    public static bool Scope(string[]? names) =>
        names is null || names is { Length: >= 1 and <= 16 }
        && names.All(n => n is { Length: >= 1 and <= 64 } && n.Trim() == n && !n.Any(char.IsControl));

    /// <summary>
    /// Whether an entry meant for <paramref name="engines"/> (families, ignoring case) and
    /// <paramref name="builds"/> (game versions) covers this game; null means any. The engine is only
    /// asked for when the entry names engines.
    /// </summary>
    public static bool InScope(string[]? engines, string[]? builds, Game game, Func<EngineInfo?> engine) =>
        (builds is null || game.Version is { } v && builds.Contains(v, StringComparer.Ordinal))
        && (engines is null || engine() is { } e && engines.Contains(e.Family, StringComparer.OrdinalIgnoreCase));
}

/// <summary>The rules of the lists about games that stutter for their own reasons.</summary>
public static class StutterList
{
    /// <summary>The same game ids as <see cref="GameVerdicts.IsId"/>.</summary>
    public static bool IsId(string id) => GameVerdicts.IsId(id);

    /// <summary>Whether a source is an absolute https address.</summary>
    public static bool IsHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && !url.Any(char.IsControl);
}
