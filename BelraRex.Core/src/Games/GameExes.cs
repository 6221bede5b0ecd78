namespace BelraRex.Core.Games;

using BelraRex.Core.App;
using System.Globalization;
using System.Text;
using System.Text.Json;

/// <summary>
/// The shipped per-game executable verdict: the AppID/NexusModsID → <c>bin/win_x64/&lt;Game&gt;.exe</c>
/// map behind the game view's Launch button.  It is DATA, not code — the workshop contributes by
/// adding an entry, never by writing C#: served read-only over the v1 contract, refreshed under
/// the integrity-as-gatekeeper rule, with the embedded copy filling in whatever the served one lacks.
/// </summary>
public sealed class GameExes
{
    public const string Name = "game-exes", FileName = Name + ".json";

    private GameExes(List<Entry> entries)
    {
        foreach (var e in entries)
            foreach (var id in e.Ids)
                (byId.TryGetValue(id, out var l) ? l : byId[id] = [])!.Add(e);
        this.entries = entries;
        Count = entries.Count;
    }

    private readonly Dictionary<string, List<Entry>> byId = new(StringComparer.OrdinalIgnoreCase);

    private readonly List<Entry> entries;
    public int Count { get; }

    private static GameExes? embedded;
    private static GameExes? current;

    private static readonly string[] Members = ["name", "ids", "exe", "source", "date", "engines", "builds"];

    /// <summary>
    /// A SERVED copy: parse it and lay it over the shipped map.
    /// The payload is PUBLIC and arrives over the wire, so it is parsed member by member, never bound whole.
    /// </summary>
    public static GameExes? Served(string json)
    {
        var parsed = TryParse(json);
        // A null parse gives null rather than the shipped map alone, which leaves the caller to
        // keep whatever Current already holds.
        return parsed is null ? null : parsed.Over(Embedded);
    }

    /// <summary>This map laid OVER <paramref name="under"/>: every entry here is kept, and an entry from
    /// <paramref name="under"/> keeps only the ids this map does not already know — dropped when none are left.</summary>
    internal GameExes Over(GameExes under)
    {
        var entries = new List<Entry>(this.entries);
        // Entries from the map underneath are trimmed to the ids this map lacks, so for any id the
        // entries here always come first and override the ones underneath; an entry with nothing
        // left is dropped so it never sits in the map without an id.
        entries.AddRange(under.entries
            .Select(e => e with { Ids = [.. e.Ids.Where(id => !byId.ContainsKey(id))] })
            .Where(e => e.Ids.Length > 0));
        return new GameExes(entries);
    }

    /// <summary>The served copy, one entry at a time — a bad entry is dropped, the rest kept; null if unusable.</summary>
    public static GameExes? TryParse(string json)
    {
        // The served payload is PUBLIC.  Anything past 65 536 B is refused outright.
        // Oversized is unusable: intact-or-ignored.
        if (Encoding.UTF8.GetByteCount(json) > ContentFile.MaxBytes)
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("games", out var games)
                || games.ValueKind != JsonValueKind.Array || games.GetArrayLength() > 500)   // one per Steam/Nexus app; no real catalog nears it
                return null;
            // A valid list with nothing usable is still a valid (empty) map.
            return new GameExes([.. games.EnumerateArray().Select(Read).OfType<Entry>()]);
        }
        catch (JsonException) { return null; }
    }

    private static Entry? Read(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object
            || !e.EnumerateObject().All(p => Members.Contains(p.Name, StringComparer.OrdinalIgnoreCase)))
            return null;                                                                 // unknown member: unusable, no partials
        return ContentFile.Read<Entry>(e) is { } v && Valid(v) ? v : null;
    }

    private static bool Valid(Entry e)
    {
        // An empty Source is allowed; a non-empty one must pass the 500-character text check.
        if (!ContentFile.Text(e.Name, 100) || e.Ids is null or { Length: not (>= 1 and <= 8) }
            || !e.Ids.All(GameVerdicts.IsId) || !RelativeExe(e.Exe)
            || (e.Source != "" && !ContentFile.Text(e.Source, 500))
            || !GameVerdicts.Scope(e.Engines) || !GameVerdicts.Scope(e.Builds))
            return false;
        // The date must be an exact, real calendar date, so a value like 2024-02-30 rejects the
        // entry.
        return DateOnly.TryParseExact(e.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    /// <summary>A relative .exe, forward- OR back-slashed: no root, no drive, no <c>..</c>/<c>.</c> segment, no
    /// trailing dot or space, nothing past 260 — the same spellings <see cref="Exe"/> resolves to.</summary>
    private static bool RelativeExe(string exe)
        => ContentFile.Text(exe, 260) && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && exe.Split('/', '\\').All(p => p.Length > 0 && p.Trim() == p && !p.EndsWith('.') && !p.Contains(':'));

    /// <summary>The shipped executable map, read once from the embedded resource.</summary>
    public static GameExes Embedded => embedded ??= TryParse(ContentFile.Embedded($"BelraRex.Core.Games.{FileName}"))!;

    /// <summary>The executable map the app serves — served over <see cref="Embedded"/>.</summary>
    public static GameExes Current
    {
        // Current falls back to the shipped map until a served copy is assigned.
        get => current ??= Embedded;
        set => current = value;
    }

    /// <summary>The game's executable relative to its install root, in the OS's spelling — forward and back
    /// slashes alike.  Null when nothing in scope matches.</summary>
    public string? Exe(Game game, Func<EngineInfo?> engine)
        => byId.GetValueOrDefault(game.Id)?.FirstOrDefault(e => GameVerdicts.InScope(e.Engines, e.Builds, game, engine))
            ?.Exe.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

    private sealed record Entry(string Name, string[] Ids, string Exe, string Source, string Date,
        string[]? Engines = null, string[]? Builds = null);
}
