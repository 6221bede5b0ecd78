using System.Text.Json;

namespace BelraRex.Core.Vulkan;

/// <summary>metadata of an application extracted from the application section of a foz archive index.</summary>
public sealed record FozApp(ulong Hash, string? Name, string? Engine, uint Version, uint EngineVersion)
{
    /// <summary>extracts the application from a foz archive index payload.</summary>
    /// <param name="hash">the hash stored with the application.</param>
    /// <param name="payload">the payload, read up to its first zero byte.</param>
    public static FozApp? Parse(ulong hash, byte[] payload)
    {
        try
        {
            // without a zero byte the whole payload is parsed; a zero at index 0 leaves an empty
            // slice, which fails to parse and returns null.
            var end = Array.IndexOf(payload, (byte)0);
            using var json = JsonDocument.Parse(payload.AsMemory(0, end >= 0 ? end : payload.Length));
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            if (!json.RootElement.TryGetProperty("applicationInfo", out var info) || info.ValueKind != JsonValueKind.Object)
                return null;

            return new(hash, String(info, "applicationName"), String(info, "engineName"), UInt32(info, "applicationVersion"), UInt32(info, "engineVersion"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// a missing or non-string property gives null instead of throwing.
    /// </summary>
    internal static string? String(JsonElement o, string name) => o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// missing, non-numeric, negative, fractional or above uint.MaxValue values all give 0, so 0
    /// also means absent.
    /// </summary>
    internal static uint UInt32(JsonElement o, string name) => o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetUInt32(out var v) ? v : 0;
}
