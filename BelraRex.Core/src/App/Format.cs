using System.Globalization;

namespace BelraRex.Core.App;

/// <summary>Numbers, sizes and names as the window and the CLI show them.</summary>
public static class Format
{
    /// <summary>
    /// Some cultures group digits with a no-break or narrow no-break space, which some fonts draw
    /// badly; a plain space takes its place for the rest of the run.
    /// </summary>
    public static void PlainGroupSeparator()
    {
        var c = (CultureInfo)CultureInfo.CurrentCulture.Clone();
        if (c.NumberFormat.NumberGroupSeparator is not ("\u00A0" or "\u202F")) return;
        c.NumberFormat.NumberGroupSeparator = " ";
        CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = c;
    }

    /// <summary>A size in binary units, as "512 bytes", "3.4 MB", "120 GB".</summary>
    public static string Bytes(long bytes)
    {
        if (Math.Abs(bytes) < 1024) return bytes == 1 ? "1 byte" : $"{bytes:N0} bytes";
        string[] units = ["KB", "MB", "GB", "TB", "PB"];
        double v = bytes;
        var u = -1;
        while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return (Math.Abs(v) < 100 ? v.ToString("0.#") : v.ToString("N0")) + " " + units[u];
    }

    /// <summary>An unknown size reads as a dash.</summary>
    public static string Bytes(long? bytes) => bytes is { } b ? Bytes(b) : "—";

    /// <summary>The bytes on disk, and the part in use when the files report less than all.</summary>
    public static string OnDisk(long bytes, long? inUse) =>
        inUse is { } used && used != bytes ? $"{Bytes(bytes)} on disk · {Bytes(used)} in use" : Bytes(bytes);

    /// <summary>Whether a queue line is the one running: it left the waiting line and has not ended. Paused still runs.</summary>
    public static bool Running(QueueItem q) =>
        q.Stage is not (QueueStage.Waiting or QueueStage.Done or QueueStage.Failed or QueueStage.Stopped);

    /// <summary>
    /// The cache page's total: the driver's cache against its limit, then the other caches that
    /// count (AMD's DXC cache, Windows' D3D shader cache) and how much of it the groups below sort.
    /// </summary>
    public static string CacheSplit(CacheUsage usage, CacheLimit? limit, long? dxc, long windowsCache, long groupsBytes)
    {
        List<string> parts = [limit?.Bytes is { } cap
            ? $"{Bytes(usage.BytesOnDisk)} of {Bytes(cap)} in the driver's shader cache"
            : $"{Bytes(usage.BytesOnDisk)} in the driver's shader cache"];
        if (dxc is > 0) parts.Add($"{Bytes(dxc)} in the DXC cache");
        if (windowsCache > 0) parts.Add($"{Bytes(windowsCache)} in Windows' shader cache");
        if (groupsBytes > 0) parts.Add($"{Bytes(groupsBytes)} sorted below");
        return string.Join(" · ", parts);
    }

    /// <summary>What the total's first figure is.</summary>
    public static string CacheUpperNote(CacheUsage usage) =>
        $"The files of the driver's shader cache take {Bytes(usage.BytesOnDisk)} on disk.";

    /// <summary>
    /// A warning when what is measured (the fullest game's cache when <paramref name="fullest"/>,
    /// else the whole cache) has reached nine tenths of the driver's limit; null otherwise.
    /// </summary>
    public static string? CacheWarning(GpuVendor vendor, CacheLimit? limit, long measured, bool fullest)
    {
        if (limit?.Bytes is not { } cap || measured < cap / 10 * 9) return null;
        var driver = vendor switch { GpuVendor.Nvidia => "NVIDIA's", GpuVendor.Amd => "AMD's", GpuVendor.Intel => "Intel's", _ => "the" } + " driver";
        return (fullest ? $"The fullest game's cache is {Bytes(measured)}" : $"The cache holds {Bytes(measured)}")
            + $", near the {Bytes(cap)} limit: {driver} drops the least recently used shaders beyond it, and those games stutter again.";
    }

    /// <summary>A reason as a sentence: capital first letter and a closing full stop.</summary>
    public static string Sentence(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return s;
        s = char.ToUpper(s[0], CultureInfo.CurrentCulture) + s[1..];
        return s[^1] is '.' or '!' or '?' ? s : s + ".";
    }

    /// <summary>An engine as "Unreal 5.3" or with <paramref name="shortFamily"/>, "UE 5.3"; a fork follows in brackets.</summary>
    public static string Engine(EngineInfo e, string? shortFamily) =>
        string.Join(" ", new[] { shortFamily ?? e.Family, e.Version }.Where(s => !string.IsNullOrWhiteSpace(s)))
        + (string.IsNullOrWhiteSpace(e.Fork) ? "" : $" ({e.Fork})");

    /// <summary>A middleware tag as a line: its name and the pipelines it runs, when it runs any.</summary>
    public static string Middleware(MiddlewareTag t, bool nvidia) =>
        t.Label + (t.Pipelines > 0 ? $": {t.Pipelines:N0} pipeline{(t.Pipelines == 1 ? "" : "s")}" : "");
}
