using System.Text;
using System.Text.Json.Serialization;

namespace BelraRex.Core.App;

/// <summary>The sampled primary keys of a fold, with an age stamp.</summary>
public sealed record FoldKeys(string Folder, string Db, long MaxKeyId, long Count, string[] Sample, DateTimeOffset At);

/// <summary>One fold re-checked later: what was added, kept and sampled.</summary>
public sealed record HitCheck(long AtFold, long Added, int Kept, int Sampled, long Seconds, long Recorded, long? BuiltOk, long? BuiltN);

/// <summary>
/// What a window is registered as, and under which versions.
/// </summary>
public sealed record AppIdentity(string Name, string Engine, long Version, long EngineVersion)
{
    /// <summary>
    /// Passes Valid: no name, no engine and both versions zero.
    /// </summary>
    public static readonly AppIdentity None = new(null, null, 0, 0);

    /// <summary>
    /// No byte order mark, and throwOnInvalidBytes set, so an unpaired surrogate raises
    /// EncoderFallbackException instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(false, true);

    /// <summary>Versions must not be negative; without a name, there is no engine and both versions are zero.</summary>
    [JsonIgnore] public bool Valid => Version >= 0 && EngineVersion >= 0 && (Name == null ? Engine == null && Version == 0 && EngineVersion == 0 : (Engine == null || Text(Engine)) && Text(Name));

    /// <summary>A name is text only if it is at most 256 characters, has no control characters and encodes as strict UTF-8.</summary>
    private static bool Text(string s)
    {
        // The length and control-character checks run before encoding; any control character, tabs
        // and newlines included, rejects the name.
        if (s.Length > 256 || s.Any(char.IsControl)) return false;
        // Strict rather than Encoding.UTF8: the latter substitutes an isolated surrogate with U+FFFD. GetByteCount throws on it.
        try { Strict.GetByteCount(s); return true; }
        catch (EncoderFallbackException) { return false; }
    }

    /// <summary>
    /// String literals for <see cref="Sql.Misses"/>.
    /// Only reachable with <see cref="Valid"/>; the versions are numbers by their own declaration.
    /// </summary>
    internal string Set => $"app_name = {Q(Name)}, engine_name = {Q(Engine)}, app_version = {Version}, engine_version = {EngineVersion}";
    /// <summary>
    /// Uses "is" rather than "=" because a comparison with null through "=" is never true, so a
    /// missing name or engine would never match.
    /// </summary>
    internal string Is => $"app_name is {Q(Name)} and engine_name is {Q(Engine)} and app_version is {Version} and engine_version is {EngineVersion}";
    // Quotes are doubled inside the literal; null becomes the SQL keyword.
    private static string Q(string s) => s == null ? "null" : "'" + s.Replace("'", "''") + "'";
}

/// <summary>
/// Whether an accelerator's cache envelope is present, its size, its GPU family and whether its compiler matches.
/// </summary>
public sealed record AsdReport(bool Present, long SizeMb, string GpuFamily, bool? CompilerMatch)
{
    /// <summary>
    /// Integer division rounds down to whole mebibytes, for example 3,145,727 bytes gives 2, and
    /// the result is capped at 10,000,000. A null delivery reports absent with an unknown compiler
    /// match.
    /// </summary>
    public static AsdReport Of(D3DSCache.Delivery d, string compiler) =>
        d == null ? new AsdReport(false, 0, null, null) :
        new AsdReport(true, Math.Min(d.Bytes / 1048576, 10_000_000L),
            // Only a real family name is carried on.
            d.Families?.Where(f => f is { Length: > 0 and <= 64 } && f.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')).FirstOrDefault(),
            D3DSCache.Fits(d, compiler));
}

/// <summary>What the OS says this window is registered as. <see cref="Kind"/> distinguishes "none" from "unreadable".</summary>
public sealed record RegistryRead(string Kind, AppIdentity[] Registered)
{
    /// <summary>
    /// The allowed values of Kind; Is compares Kind against them by ordinal string equality.
    /// </summary>
    public const string None = "none", One = "registered", Differ = "differ", Unreadable = "unreadable";
    /// <summary>Kind and set, not records: order and duplicates of the registered identities do not matter.</summary>
    public bool Is(string kind, IEnumerable<AppIdentity> registered) => Kind == kind && Registered.ToHashSet().SetEquals(registered ?? []);
}
