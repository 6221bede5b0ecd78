using System.Text.Json;

namespace BelraRex.Core.App;

/// <summary>
/// One entry in the application's news.
/// <para>
/// Id, date, title and body are given for every entry; the other fields are optional.
/// </para>
/// </summary>
public sealed record NewsItem(
    string? Id,
    string? Date,
    string? Title,
    string? Body,
    string? Link = null,
    string? Game = null,
    string? Expires = null,
    string[]? Channels = null,
    string[]? Ent = null,
    string? MinVersion = null,
    string? MaxVersion = null,
    string[]? Gpu = null,
    string[]? Os = null);

/// <summary>What a build needs to know about itself to read the news it receives.</summary>
public sealed record NewsTarget(
    AppVersion Version,
    IReadOnlyCollection<string> Ent,
    GpuVendor Gpu,
    Func<string, bool> HasGame);
