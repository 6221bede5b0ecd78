using System.Text.Json;
using BelraRex.Core.Planning;

namespace BelraRex.Core.App;

/// <summary>The community pool's files kept in the data folder: small JSON files, each read whole.</summary>
public static class Community
{
    /// <summary>Null when the file is missing or unreadable.</summary>
    public static T? Read<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), AppStore.Json) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void Write<T>(string path, T value) => AppStore.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(value, AppStore.Json));

    /// <summary>The records a recording set NV extension states for: its own, which pooled states don't override.</summary>
    public static HashSet<string> OwnNv(IEnumerable<PsoDb.Rec> records) => [.. records.Select(NvTarget).OfType<string>()];

    /// <summary>The record an 'N' state is set for; null for any other record.</summary>
    public static string? NvTarget(PsoDb.Rec r) => r.Tag == 'N' && r.Payload.Length >= 20 ? PsoDb.Hex(r.Payload.AsSpan(0, 20)) : null;
}
