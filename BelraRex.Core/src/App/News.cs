using System.Text.Json;

namespace BelraRex.Core.App;

/// <summary>The news feed: items that decide what the News page shows on each machine.</summary>
public sealed partial class News
{
    /// <summary>v1 slot name.</summary>
    public const string Name = "news";

    /// <summary>Content path appended to the route mount.</summary>
    public const string ContentPath = "v1/content/news.json";

    /// <summary>Hard cap per file.</summary>
    private const int MaxItems = 50;

    /// <summary>Validated, filtering-ready items. Screen ORDER comes from <see cref="For"/>.</summary>
    public IReadOnlyList<NewsItem> Items { get; }

    /// <summary>An empty feed.</summary>
    public static readonly News Empty = new(Array.Empty<NewsItem>());

    /// <summary>
    /// Items are kept in file order here; display order is applied only by For.
    /// </summary>
    private News(IReadOnlyList<NewsItem> items) => Items = items;

    /// <summary>JSON to a feed, or null. Ships no unsafe link: a bad one drops that item.</summary>
    public static News? TryParse(string json)
    {
        Doc? doc = ContentFile.Read<Doc>(json, ContentFile.MaxBytes);
        // A null doc, missing items or more than MaxItems entries rejects the whole file, as does
        // an about text that fails the check; a bad single item only drops that item.
        if (doc?.Items is not { Length: <= MaxItems } || doc.About is not null && !ContentFile.Text(doc.About, 1000)
           )
        {
            return null;
        }
        var items = new List<NewsItem>();
        foreach (var element in doc.Items)
        {
            NewsItem? item = ContentFile.Read<NewsItem>(element);
            // Duplicate ids keep the first occurrence in file order, so later copies never replace
            // an earlier item.
            if (item is not null && Valid(item) && items.All(x => x.Id != item.Id))
            {
                items.Add(item); // first wins
            }
        }
        return new News(items);
    }

    /// <summary>
    /// Every present optional field must pass its own check; one failing field drops the whole item
    /// rather than clearing that field.
    /// </summary>
    private static bool Valid(NewsItem i) =>
        i.Id?.Length is > 0 and <= 64
        && i.Id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-' || c == '.') // slug: ids become seen-state keys
        && Day(i.Date) is not null                                                     // a real day or the item is dropped
        && !(i.Expires is not null && Day(i.Expires) is null)
        && ContentFile.Text(i.Title, 100) && ContentFile.Text(i.Body, 500)
        && (i.Link is null || IsAllowedLink(i.Link))                                   // rejected, never coerced
        && (i.Game is null || ContentFile.Text(i.Game, 200))
        && (i.MinVersion is null || AppVersion.Parse(i.MinVersion) is not null)
        && (i.MaxVersion is null || AppVersion.Parse(i.MaxVersion) is not null)
        && List(i.Channels) && List(i.Ent) && List(i.Gpu) && List(i.Os);

    /// <summary>
    /// A present list must be non-empty; an empty array fails the item while null means the field
    /// is absent.
    /// </summary>
    private static bool List(string[]? values) => values is null || values.Length > 0 && values.All(v => ContentFile.Text(v, 32));

    /// <summary>A feed date: strictly yyyy-MM-dd. Null when anything else.</summary>
    public static DateOnly? Day(string? s) => DateOnly.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day) ? day : null;

    /// <summary>The news link allow-list: the welcome rule plus Discord hosts and the GalviTo GitHub home, over plain https on the default port without user info.</summary>
    public static bool IsAllowedLink(string url)
    {
        if (WelcomeContent.IsAllowedLink(url))
        {
            return true;
        }
        // Past the welcome rule, a link must be absolute https on the default port with no user
        // info, then match a listed host; for github.com the path must be /GalviTo itself or
        // start with /GalviTo/.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0
               && (Host("discord.gg") || Host("discord.com") || uri.Host.EndsWith(".discord.com", StringComparison.OrdinalIgnoreCase)
                   || Host("github.com") && (uri.AbsolutePath.Equals("/GalviTo", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath.StartsWith("/GalviTo/", StringComparison.OrdinalIgnoreCase)));
        // Host comparison ignores case, matching how hosts are compared elsewhere in this method.
        bool Host(string h) => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The items this machine should page, newest first. Pure.</summary>
    public IReadOnlyList<NewsItem> For(NewsTarget t, DateOnly today) => Items.Where(i => Shown(i, t, today)).OrderByDescending(i => Day(i.Date)).ThenBy(i => i.Id, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Whether an item is for this machine today: dated today or before and not yet expired, for
    /// this build's news channel, one of its entitlements, its GPU vendor, its system and its
    /// version range, and about a game it has when it names one. An absent field leaves its rule
    /// out.
    /// </summary>
    private static bool Shown(NewsItem i, NewsTarget t, DateOnly today) =>
        Day(i.Date) <= today && !(Day(i.Expires) < today)
        && (i.Channels is null || i.Channels.Intersect(Channels(t.Version.Channel)).Any())
        && (i.Ent is null || i.Ent.Intersect(t.Ent).Any())
        && (i.Gpu is null || i.Gpu.Contains(t.Gpu.ToString(), StringComparer.OrdinalIgnoreCase))
        && (i.Os is null || i.Os.Any(OperatingSystem.IsOSPlatform))
        && (i.MinVersion is null || AppVersion.Parse(i.MinVersion) <= t.Version)
        && (i.MaxVersion is null || AppVersion.Parse(i.MaxVersion) >= t.Version)
        && (i.Game is null || t.HasGame(i.Game));

    /// <summary>Last good news from disk, through <paramref name="trust"/>.</summary>
    public static News Cached(string file, ContentTrust trust, IReadOnlyCollection<string> channels) => trust.Cached<News>(Name, TryParse, file, channels);

    /// <summary>Maps an update channel to its news channels; unknown names fall to stable.</summary>
    public static string[] Channels(string updateChannel) =>
        updateChannel switch
        {
            "alpha" or "internal" => ["alpha"],
            "beta" => ["beta"],
            _ => Array.Empty<string>(), // stable
        };

    /// <summary>Fetches the news through <paramref name="trust"/>, with an optional time <paramref name="budget"/>.</summary>
    public static Task<News?> FetchAsync(string cacheFile, ContentTrust trust, RouteFailover? routes = null, string? token = null, IReadOnlyCollection<string>? channels = null, TimeSpan? budget = null) => trust.FetchAsync(Name, TryParse, cacheFile, channels, token, routes, budget);

    /// <summary>Wire shape: items and an optional about text. Each element is projected through <see cref="ContentFile.Read{T}(JsonElement)"/> separately so one bad item never sinks its good siblings.</summary>
    private sealed record Doc(JsonElement[] Items, string? About = null);
}
