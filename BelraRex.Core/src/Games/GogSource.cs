using System.Text.Json;

namespace BelraRex.Core.Games;

/// <summary>GOG games, as far as other launchers (Heroic's gogdl) need them: a game's own
/// <c>goggame-&lt;id&gt;.info</c>.</summary>
public static class GogSource
{
    /// <summary>
    /// The title, primary program and version a <c>goggame-*.info</c> names. The program is the
    /// primary file task's path found under <paramref name="installPath"/>, else the first file
    /// task's; null when it names none. Throws JsonException for text that isn't JSON, and
    /// InvalidOperationException for values of the wrong kind.
    /// </summary>
    public static (string Title, string? Exe, string? Version) ParseInfo(string json, string installPath, string fallbackTitle)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var title = root.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } name ? name : fallbackTitle;
        string? version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        string? exe = null;
        if (root.TryGetProperty("playTasks", out var tasks) && tasks.ValueKind == JsonValueKind.Array)
        {
            var files = tasks.EnumerateArray()
                .Where(t => t.ValueKind == JsonValueKind.Object && t.TryGetProperty("type", out var type) && type.GetString() == "FileTask"
                    && t.TryGetProperty("path", out var p) && p.GetString() is { Length: > 0 })
                .ToList();
            var primary = files.FirstOrDefault(t => t.TryGetProperty("isPrimary", out var p) && p.ValueKind == JsonValueKind.True);
            if ((primary.ValueKind == JsonValueKind.Object ? primary : files.FirstOrDefault()) is { ValueKind: JsonValueKind.Object } task)
                exe = GameFiles.Find(installPath, task.GetProperty("path").GetString()!);
        }
        return (title, exe, version);
    }
}
