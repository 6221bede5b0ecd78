using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using BelraRex.Core.Games;

namespace BelraRex.Core.App;

// Known improves, help counts and drawbacks.
// Chips capture only the first drivers. Folks install on last year's
// drivers, that's where reports snag. compat.json whispers how much did
// the same chip gain on a newer driver on other computers. Just a
// whisper: the bar is about the whole chip class, not your exact
// computer, and the owner sees the share next to a number of computers
// being behind that. Without a sufficient count there's no such whisper,
// we don't take the class for the computer and don't invent numbers.
public sealed class CompatFeed
{
    public const string Name = "compat";
    public const string FileName = "compat.json";
    public const string ContentPath = "v1/content/compat.json";
    /// <summary>
    /// 1 MiB cap applied both to download size and to parsing.
    /// </summary>
    public const int MaxBytes = 1 << 20;
    /// <summary>
    /// Shares at or above this worse-share give a warning; compared with Rounding slack.
    /// </summary>
    public const double Warn = 0.2;
    /// <summary>
    /// Sums at or above this share count as a majority for the helped or no-help verdicts.
    /// </summary>
    public const double Mostly = 0.6;

    // Double addition drifts: four 0.25 can end up in 0.9999999999999999.
    // Bars and percentages are exact to below a thousandth,
    // coincidences don't count
    private const double Rounding = 1e-9;

    /// <summary>
    /// Vendor comparisons are ordinal and case-sensitive, so callers must pass these lowercase
    /// strings.
    /// </summary>
    private static readonly string[] Vendors = ["nvidia", "amd"];

    // Split by drivers to all, older to worse. Isn't required to sum back
    // to one, there may be people who are away, a draw too.
    public sealed record Shares(double Gone, double Better,
        [property: JsonPropertyName("no_help")] double NoHelp,
        double Worse,
        [property: JsonPropertyName("no_start")] double NoStart,
        [property: JsonPropertyName("not_compiled")] double NotCompiled,
        [property: JsonPropertyName("no_stutter_before")] double NoStutterBefore)
    { internal double[] All => [Gone, Better, NoHelp, Worse, NoStart, NotCompiled, NoStutterBefore]; }

    private sealed record Class(
        string Vendor, string? Family, int Devices, Shares Shares);

    private sealed record Entry(string[] Ids, Class[] Classes);

    private sealed record Family(
        string Vendor, [property: JsonPropertyName("family")] string Name, string[] Match);

    private sealed record Doc(
        string Generated, [property: JsonPropertyName("min_devices")] int MinDevices,
        Family[] Families, Entry[] Games);

    private readonly Doc doc;
    private readonly Dictionary<string, Entry> byId = new(StringComparer.OrdinalIgnoreCase);

    private CompatFeed(Doc d)
    {
        doc = d;
        // TryAdd keeps the first game that claims an id; a later duplicate id is ignored, not an
        // error.
        foreach (var e in d.Games) foreach (var id in e.Ids) byId.TryAdd(id, e);
    }

    public static CompatFeed? TryParse(string json)
    {
        var d = ContentFile.Read<Doc>(json, MaxBytes);
        return d is not null && Valid(d) ? new(d) : null;
    }

    /// <summary>
    /// Any out-of-range field rejects the whole file, so For never sees a share outside 0..1 or a
    /// vendor other than the two listed.
    /// </summary>
    private static bool Valid(Doc d) =>
        DateOnly.TryParseExact(d.Generated, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _)
        && d.MinDevices is >= 1 and <= 1_000_000
        && d.Families.Length <= 500
        && d.Families.All(f => Vendors.Contains(f.Vendor) && IsFamily(f.Name)
            && f.Match is { Length: >= 1 and <= 64 } && f.Match.All(m => ContentFile.Text(m, 64)))
        && d.Games.Length <= 20000
        && d.Games.All(g => g.Ids is { Length: >= 1 and <= 8 } && g.Ids.All(GameVerdicts.IsId)
            && g.Classes is { Length: >= 1 and <= 64 }
            && g.Classes.All(c => Vendors.Contains(c.Vendor) && (c.Family is null || IsFamily(c.Family))
                && c.Devices >= 0 && c.Shares.All.All(v => v is >= 0 and <= 1)));

    private static bool IsFamily(string s) => s.Length is >= 1 and <= 40
                                               && s.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');

    // Chip model → a chip class we have in the file
    public string? FamilyOf(string vendor, string? gpuModel) =>
        gpuModel is null ? null
            : doc.Families.FirstOrDefault(f => f.Vendor == vendor
                && f.Match.Any(m => gpuModel.Contains(m, StringComparison.OrdinalIgnoreCase)))?.Name;

    public SimilarSystems? For(Game game, string? vendor, string? gpuModel)
    {
        // Without a vendor or a listed game id there is nothing to compare against, so no verdict
        // rather than a guess.
        if (vendor is null || !byId.TryGetValue(game.Id, out var entry)) return null;
        var family = FamilyOf(vendor, gpuModel);
        // Most exact first, generalized only as a fallback
        var cls = (family is not null ? entry.Classes.FirstOrDefault(c => c.Vendor == vendor && c.Family == family && c.Devices >= doc.MinDevices) : null)
            ?? entry.Classes.FirstOrDefault(c => c.Vendor == vendor && c.Family is null && c.Devices >= doc.MinDevices);
        return cls is not null ? Verdict(cls.Shares) : null;
    }

    // Worst comes before everything: the word we give is more owed than
    // whether it helps. So "no sense" is only judged after "it's helping",
    // and no-measurements are judged together
    public static SimilarSystems? Verdict(Shares s) =>
        s.Worse >= Warn - Rounding ? SimilarSystems.Warning
        : s.Gone + s.Better >= Mostly - Rounding ? SimilarSystems.Helped
        : s.NoHelp + s.NotCompiled + s.NoStutterBefore >= Mostly - Rounding ? SimilarSystems.NoHelp
        : null;

    public static CompatFeed? Cached(ContentTrust trust, string cacheFile)
    {
        try { return trust.Accept<CompatFeed>(Name, File.ReadAllText(cacheFile), TryParse, null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static async Task<CompatFeed?> FetchAsync(ContentTrust trust,
        string cacheFile, RouteFailover routes, TimeSpan? budget = null)
    {
        var (text, status) = await routes.GetContentStatusAsync(
            ContentPath, budget ?? TimeSpan.FromSeconds(3), MaxBytes);
        // A 404 means the list was withdrawn, so the local copy is deleted too and no verdict is
        // given; only other failures fall back to the cache.
        if (status == System.Net.HttpStatusCode.NotFound)
        {
            try { File.Delete(cacheFile); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return null;
        }
        if (text is not null)
        {
            var feed = trust.Accept<CompatFeed>(Name, text, TryParse, null);
            if (feed is not null)
            {
                // The copy is written only after the text passed the trust check and parsed, so a
                // bad download never replaces a good cache.
                ContentFile.Keep(cacheFile, text);
                return feed;
            }
        }
        // A timeout, transport failure or rejected download falls back to the last accepted copy,
        // which is checked again on read.
        return Cached(trust, cacheFile);
    }
}
