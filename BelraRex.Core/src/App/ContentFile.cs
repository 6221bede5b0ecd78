using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraRex.Core.App;

/// <summary>
/// Reads curated or project-provided JSON: anything that can tell this tool what
/// can never be deleted, with input arriving from fetches this tool does not
/// control.
/// </summary>
/// <remarks>
/// An unknown property is refused rather than ignored, so a typo cannot go
/// quietly unused. Dangerous never loosens to safe, so a file that cannot be read
/// becomes no file.
///
/// Values still need checks the shape alone cannot carry; see Text.
/// </remarks>
public static class ContentFile
{
    /// <summary>The most bytes one file may have.</summary>
    public const int MaxBytes = 65536;

    /// <summary>How curated content is read: case-insensitive, unknown properties
    /// refused (see the class remarks), nullable annotations and required
    /// constructor parameters respected.</summary>
    private static readonly JsonSerializerOptions Strict = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>Reads one file's text, or null when it is over the cap or does
    /// not fit its type.</summary>
    public static T Read<T>(string json, int maxBytes = MaxBytes) where T : class
    {
        // Counts UTF-8 bytes rather than characters, so non-ASCII text counts at its stored size,
        // and oversized input is never parsed.
        if (Encoding.UTF8.GetByteCount(json) > maxBytes) return null;
        // A body of just null deserializes to null too, which reads the same as a refusal.
        try { return JsonSerializer.Deserialize<T>(json, Strict); }
        catch (JsonException) { return null; }
    }

    /// <summary>Reads one array element the way Read reads a whole file. An
    /// element that will not fit its type drops alone: the rest of the array is
    /// still good data.</summary>
    public static T Read<T>(JsonElement element) where T : class
    {
        try { return element.Deserialize<T>(Strict); }
        catch (JsonException) { return null; }
    }

    /// <summary>A name, a note, the instruction shown for a step:
    /// non-empties, with no line feeds or other control characters smuggled
    /// inside them.</summary>
    public static bool Text(string s, int max) =>
        !string.IsNullOrWhiteSpace(s) && s.Length <= max && !s.Any(char.IsControl);

    /// <summary>The snapshot embedded in the assembly, for the moment before any
    /// file exists.</summary>
    public static string Embedded(string resource)
    {
        using var stream = typeof(ContentFile).Assembly.GetManifestResourceStream(resource);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>What the last run kept, or null when it cannot be read.</summary>
    public static T Cached<T>(string file, Func<string, T> parse) where T : class
    {
        // Only a missing, locked or unreadable file gives null. Anything parse throws is not
        // caught here.
        try { return parse(File.ReadAllText(file)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Reads a fetched path and, when it passed every check, keeps its
    /// bytes, so the next run starts from news instead of the snapshot.</summary>
    public static async Task<T> FetchAsync<T>(string path, string cacheFile,
        Func<string, T> parse, RouteFailover routes = null, TimeSpan? budget = null)
        where T : class
    {
        var json = await (routes ?? RouteFailover.Default)
            .GetContentAsync(path, budget ?? TimeSpan.FromSeconds(3), MaxBytes, null);
        // Only text that parses is kept, so a bad fetch never replaces a good cache.
        if (json is null || parse(json) is not { } read) return null;
        Keep(cacheFile, json);
        return read;
    }

    /// <summary>Keeps verified bytes. Atomic, because the next run may read this
    /// file while this run writes it.</summary>
    public static void Keep(string cacheFile, string json)
    {
        try
        {
            // The temporary file sits beside the target, so the move is a rename on the same
            // volume.
            var tmp = cacheFile + ".tmp";
            File.WriteAllText(tmp, json);
            // A reader sees either the old cache or the new one, never half of a write. On failure
            // the old cache stays.
            File.Move(tmp, cacheFile, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
