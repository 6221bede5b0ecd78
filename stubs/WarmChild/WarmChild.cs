// Stands in for belrarex_warm, the GPU's native warm process, which replays a plan's pipelines on
// the GPU's driver (neither can be had here). Run as the program runs it, `belrarex_warm --warm
// --json [--vulkan] [--from N]` in a work folder, it reads the plan files there (belrarex.foz with
// --vulkan, else the record databases of WarmPasses), reports each item from N on as a WarmEvent
// JSON line and ends with a done event, writing what the program reads back afterwards:
// belrarex_creates.csv (held while it runs), belrarex_failed.keys and stage/belrarex.log. It
// compiles nothing and nothing fails.
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelraRex.Core.Vulkan;
using BelraRex.Core.Warming;

namespace BelraRex.Stubs;

public static class WarmChild
{
    /// <summary>The time one item takes, so a run can be watched, paused and stopped.</summary>
    private static readonly TimeSpan PerItem = TimeSpan.FromMilliseconds(5);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static int Main(string[] args)
    {
        if (!args.Contains("--warm") || !args.Contains("--json"))
        {
            Console.Error.WriteLine("usage: belrarex_warm --warm --json [--vulkan] [--from N]");
            return 2;
        }
        var vulkan = args.Contains("--vulkan");
        var at = Array.IndexOf(args, "--from");
        var from = at >= 0 && at + 1 < args.Length ? long.Parse(args[at + 1], CultureInfo.InvariantCulture) : 0;

        List<string> items;
        if (vulkan)
            items = File.Exists(VulkanPlan.WorkFile)
                ? Foz.List(VulkanPlan.WorkFile).Where(e => Foz.IsPipeline(e.Tag)).Select(e => VulkanPlan.Key(e.Name)).ToList()
                : [];
        else
        {
            var (d3d12, d3d11) = WarmPasses.ItemSets(".");
            items = [.. d3d12, .. d3d11];
        }

        Directory.CreateDirectory("stage");
        using var log = new StreamWriter(Path.Combine("stage", "belrarex.log"), append: true) { AutoFlush = true };
        log.WriteLine($"warm {(vulkan ? "vulkan" : "d3d12")}: {items.Count} items, from {from}");
        using var creates = new StreamWriter(new FileStream("belrarex_creates.csv", FileMode.Create, FileAccess.Write, FileShare.None));
        var clock = Stopwatch.StartNew();
        long total = items.Count, done = Math.Min(from, total);
        foreach (var key in items.Skip((int)done))
        {
            Thread.Sleep(PerItem);
            creates.WriteLine(key);
            done++;
            Say(new WarmEvent("progress", done, total, 0, Rate(done - from, clock), clock.Elapsed.TotalSeconds, false, null, From: from));
        }
        creates.Flush();
        File.WriteAllBytes("belrarex_failed.keys", []);
        log.WriteLine($"done {done} of {total}");
        Say(new WarmEvent("done", done, total, 0, Rate(done - from, clock), clock.Elapsed.TotalSeconds, false, null,
            From: from, Work: total - from, Written: done - from));
        return 0;
    }

    private static double Rate(long n, Stopwatch clock) => clock.Elapsed.TotalSeconds > 0 ? n / clock.Elapsed.TotalSeconds : 0;

    private static void Say(WarmEvent e) => Console.Out.WriteLine(JsonSerializer.Serialize(e, Json));
}
