namespace BelraRex.Core.App;

/// <summary>
/// The first-run welcome's words, fetched from the maker's server so they can change without a
/// release, with <see cref="Default"/> built in for when they can't be had.
/// </summary>
/// <param name="Title">The dialog's title.</param>
/// <param name="Paragraphs">The body, a paragraph each.</param>
/// <param name="Link">One link under the body, or none.</param>
/// <param name="Share">The tick that shares recordings.</param>
/// <param name="SignIn">The primary button, which signs in.</param>
/// <param name="Dismiss">The close button.</param>
public sealed record WelcomeContent(
    string Title,
    string[] Paragraphs,
    WelcomeLink? Link,
    string Share,
    string SignIn,
    string Dismiss)
{
    /// <summary>Content path appended to the route mount.</summary>
    public const string ContentPath = "v1/content/welcome.json";

    /// <summary>The welcome built in.</summary>
    public static WelcomeContent Default { get; } = new(
        "Welcome to BelraRex",
        [
            "BelraRex finds your games and compiles their shaders before you play, so they don't stutter while they compile.",
            "Games it can read are compiled from their own files. For the others it records what a game compiles while you play, and compiles that ahead next time.",
        ],
        null,
        "Share my recordings, so the same games compile for others too",
        "Sign in with Patreon",
        "Not now");

    /// <summary>JSON to a welcome, or null when it does not fit: every text checked, a link only to
    /// an allowed address.</summary>
    public static WelcomeContent? TryParse(string json) =>
        ContentFile.Read<WelcomeContent>(json) is { } c
        && ContentFile.Text(c.Title, 100)
        && c.Paragraphs is { Length: >= 1 and <= 6 } && c.Paragraphs.All(p => ContentFile.Text(p, 600))
        && (c.Link is null || ContentFile.Text(c.Link.Text, 100) && IsAllowedLink(c.Link.Url))
        && ContentFile.Text(c.Share, 200) && ContentFile.Text(c.SignIn, 60) && ContentFile.Text(c.Dismiss, 60)
            ? c
            : null;

    /// <summary>The welcome from the server, or null when it can't be had or does not fit.</summary>
    public static async Task<WelcomeContent?> FetchAsync(RouteFailover? routes = null, TimeSpan? budget = null) =>
        await (routes ?? RouteFailover.Default).GetContentAsync(ContentPath, budget ?? TimeSpan.FromSeconds(3),
            ContentFile.MaxBytes, null) is { } json ? TryParse(json) : null;

    /// <summary>The welcome's links: plain https on the default port, without user info, to the
    /// project's own site or its Patreon page.</summary>
    public static bool IsAllowedLink(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
        && uri.UserInfo.Length == 0
        && new[] { "stutterfix.example", "www.patreon.com", "patreon.com" }
            .Any(h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase));
}
