/*
 * Loads a JSON list of game entries, checks each one, and indexes them by game id so that For can
 * return a note for a game and GPU vendor. Embedded parses the built-in resource and keeps a
 * successful result. Current falls back to Embedded until it is set. TryParse returns null for an
 * oversize or malformed document, and silently drops any single entry that fails its checks.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace BelraRex.Core.Games;

public sealed class MaximumMode {
    public const string Name = "maximum-mode";
    public const string FileName = "maximum-mode.json";

    private static MaximumMode? embedded;
    private static MaximumMode? current;

    public int Count { get; }

    public static MaximumMode? Embedded =>
        embedded ??= TryParse(App.ContentFile.Embedded("BelraRex.Core.Games." + FileName));

    public static MaximumMode? Current {
        get => current ??= Embedded;
        set => current = value;
    }

    /// <summary>
    /// An entry with several ids is added to the list of each id; keys ignore case, so "ABC" and
    /// "abc" share one list.
    /// </summary>
    private readonly Dictionary<string, List<Entry>> byId = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);

    private MaximumMode(List<Entry> entries) {
        foreach (Entry e in entries) foreach (string id in e.Ids) {
            if (!byId.TryGetValue(id, out List<Entry>? l)) { l = byId[id] = new List<Entry>(); }
            l.Add(e);
        }

        Count = entries.Count;
    }

    public sealed record Suggestion(string? Note);

    private static readonly string[] Members = new[] { "name", "ids", "vendors", "source", "date", "note" };
    private static readonly string[] VendorNames = new[] { "amd", "nvidia" };

    private sealed record Entry(string Name, string[] Ids, string[] Vendors, string Source, string Date, string? Note = null);

    public static MaximumMode? TryParse(string json) {
        // Size is counted in UTF-8 bytes, not characters, and is checked before any parsing.
        if (Encoding.UTF8.GetByteCount(json) > App.ContentFile.MaxBytes) return null;
        try {
            using JsonDocument d = JsonDocument.Parse(json);
            JsonElement root = d.RootElement;
            // The root must be an object whose "games" array holds at most 500 items; anything
            // else gives null instead of throwing.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("games", out JsonElement ga) || ga.ValueKind != JsonValueKind.Array || ga.GetArrayLength() > 500) return null;
            return new MaximumMode(ga.EnumerateArray().Select(Read).OfType<Entry>().ToList());
        } catch (JsonException) { return null; }
    }

    private static Entry? Read(JsonElement e) {
        // Any property name outside Members, compared ignoring case, rejects the whole entry.
        if (e.ValueKind != JsonValueKind.Object || !e.EnumerateObject().All(p => Members.Contains(p.Name, StringComparer.OrdinalIgnoreCase))) return null;
        Entry? n = App.ContentFile.Read<Entry>(e);
        return n is not null && Valid(n) ? n : null;
    }

    /// <summary>
    /// Vendors must be one or two distinct values from VendorNames, compared exactly, so
    /// ["amd","amd"] or ["AMD"] fail. Source may be empty, and Date must be a real calendar date in
    /// yyyy-MM-dd form.
    /// </summary>
    private static bool Valid(Entry e) => App.ContentFile.Text(e.Name, 100) &&
        e.Ids is { Length: >= 1 and <= 8 } && e.Ids.All(GameVerdicts.IsId) &&
        e.Vendors is { Length: >= 1 and <= 2 } && e.Vendors.All(v => VendorNames.Contains(v, StringComparer.Ordinal)) && e.Vendors.Distinct().Count() == e.Vendors.Length &&
        (e.Note is null || App.ContentFile.Text(e.Note, 120)) &&
        (e.Source == "" || App.ContentFile.Text(e.Source, 500)) &&
        DateOnly.TryParseExact(e.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    public Suggestion? For(Game game, string? vendor) {
        // The first entry for the id, in file order, that lists the vendor wins. A null vendor or
        // an unknown id gives null, and a match can still carry a null Note.
        if (vendor is not null && byId.GetValueOrDefault(game.Id)?.FirstOrDefault(e => e.Vendors.Contains(vendor, StringComparer.Ordinal)) is { } e) {
            return new Suggestion(e.Note);
        }

        return null;
    }
}

public sealed record OfflineEacGame(string Id, string Name, string Exe, string AppId, string? EacProduct = null);
