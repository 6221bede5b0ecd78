using System.Text;
using System.Text.Json;

namespace BelraRex.Core.App;

/// <summary>
/// The check on content the app takes from its maker's server (the news, the compat feed):
/// served as a signed envelope, accepted only when the signature is one of the maker's keys and
/// the envelope was signed for this slot and these channels. The envelope is kept as it came, so
/// the copy read back on a later run is checked again.
/// </summary>
/// <remarks>
/// The envelope is a <c>v4.public</c> token, as the alpha pass is (<see cref="AlphaGate"/>): its
/// payload is JSON <c>{"slot":"news","channels":["alpha"],"content":{…}}</c>. "channels" is
/// optional; without it the content is for every channel. "content" is the slot's own document,
/// read by the slot's parser.
/// </remarks>
/// <param name="keys">Key id → Ed25519 public key (base64url); null for the maker's keys.</param>
public sealed class ContentTrust(IReadOnlyDictionary<string, string>? keys = null)
{
    /// <summary>The most bytes an envelope may have: base64 adds a third to the content, and the
    /// signature and footer a little more.</summary>
    public const int MaxBytes = 2 * ContentFile.MaxBytes;

    private readonly IReadOnlyDictionary<string, string> keys = keys ?? AlphaGate.TokenKeys;

    /// <summary>Where a slot's envelope is served, under the route mount.</summary>
    public static string PathOf(string slot) => $"v1/content/{slot}.json";

    /// <summary>A slot's content from an envelope's text, or null when the envelope does not verify,
    /// was signed for another slot or for none of <paramref name="channels"/> (null takes any), or
    /// its content does not parse.</summary>
    public T? Accept<T>(string slot, string text, Func<string, T?> parse, IReadOnlyCollection<string>? channels)
        where T : class
    {
        var payload = AlphaGate.Payload(text?.Trim(), keys);
        if (payload is null || ContentFile.Read<Envelope>(Encoding.UTF8.GetString(payload), MaxBytes) is not { } e)
            return null;
        if (e.Slot != slot) return null;
        if (channels is not null && e.Channels is not null && !e.Channels.Any(channels.Contains)) return null;
        return parse(e.Content.GetRawText());
    }

    /// <summary>The envelope the last run kept, checked again; null when there is none or it fails.</summary>
    public T? Cached<T>(string slot, Func<string, T?> parse, string file, IReadOnlyCollection<string>? channels)
        where T : class =>
        ContentFile.Cached(file, text => Accept(slot, text, parse, channels));

    /// <summary>Fetches a slot's envelope (with the account's <paramref name="token"/> when there is
    /// one) and keeps it when it was accepted; null when the fetch or the check failed.</summary>
    public async Task<T?> FetchAsync<T>(string slot, Func<string, T?> parse, string cacheFile,
        IReadOnlyCollection<string>? channels, string? token, RouteFailover? routes, TimeSpan? budget)
        where T : class
    {
        var text = await (routes ?? RouteFailover.Default)
            .GetContentAsync(PathOf(slot), budget ?? TimeSpan.FromSeconds(3), MaxBytes, token);
        // Only an accepted envelope replaces the kept one.
        if (text is null || Accept(slot, text, parse, channels) is not { } read) return null;
        ContentFile.Keep(cacheFile, text);
        return read;
    }

    private sealed record Envelope(string Slot, JsonElement Content, string[]? Channels = null);
}
