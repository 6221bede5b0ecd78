using System.Collections.Generic;
using System.Text.Json;

namespace BelraRex.Core.Warming;

/// <summary>
///     One progress record per item from the warming child ('--warm --json').
///     The JSON emitter is the source of truth; this is its reader.
/// </summary>
/// <param name="FailedItem">Index of the item that failed; -1 for non-item events.</param>
/// <param name="Isolate">For "bucket-done": the ids that failed and were retried alone.</param>
/// <param name="Stage">For "bucket-done": which pass this was.</param>
/// <param name="Threads">For "worker-done": the threads it finished with.</param>
/// <param name="Unbuilt">How many outputs did not exist - what the run had to do.</param>
public sealed record WarmEvent(
    string Event,
    long Done,
    long Total,
    long Failed,
    double Rate,
    double Seconds,
    bool Stopped,
    string? Message,
    long From = 0,
    int RtThreads = 0,
    long FailedItem = -1,
    string Reason = null!,
    IReadOnlyList<string> Crashed = null!,
    IReadOnlyList<long> Isolate = null!,
    string Stage = null!,
    int Workers = 0,
    int Threads = 0,
    long DriverSkipped = 0,
    IReadOnlyList<long> Skip = null!,
    long Invalid = 0,
    long Unsupported = 0,
    bool NoFlush = false,
    long Work = 0,
    long PassedOver = -1,
    long Cached = 0,
    long Known = 0,
    IReadOnlyList<string> Culprits = null!,
    long PrivateMB = 0,
    long FreeMB = 0,
    long Unbuilt = 0,
    long Written = 0)
{
    /// <summary>
    /// Web defaults match property names case-insensitively and read camelCase, so "failedItem" or
    /// "FailedItem" both bind; parameters absent from the line keep their record defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    ///     Parse one line of the child's stdout. Returns null for anything that
    ///     isn't an event we recognize.
    /// </summary>
    public static WarmEvent? Parse(string line)
    {
        // Anything not opening with a brace is ordinary output from the child, so it is rejected
        // before paying for a parse.
        if (!line.StartsWith('{'))
        {
            return null;
        }

        // Malformed or truncated JSON, or a field of the wrong type, throws JsonException; only
        // that exception is turned into null, so other failures still surface.
        try
        {
            var parsed = JsonSerializer.Deserialize<WarmEvent>(line, Json);
            // A JSON "null" literal deserializes to a null record, and a line without "event"
            // leaves Event null; both count as unrecognized rather than as an event.
            return parsed is null || parsed.Event is null
                ? null
                : parsed with
                  {
                      // Null unless there is something to report, so a caller checks one thing.
                      Crashed = parsed.Crashed is { Count: > 0 } ? parsed.Crashed : null!,
                      Isolate = parsed.Isolate is { Count: > 0 } ? parsed.Isolate : null!,
                      Skip = parsed.Skip is { Count: > 0 } ? parsed.Skip : null!,
                      Culprits = parsed.Culprits is { Count: > 0 } ? parsed.Culprits : null!
                  };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
