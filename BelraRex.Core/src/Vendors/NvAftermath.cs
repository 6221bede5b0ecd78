using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Enumeration;
using System.Text.RegularExpressions;

namespace BelraRex.Core.Vendors;

// NVIDIA Aftermath, the crash-dump collector a game loads from its own copy of the SDK's DLL:
// where that DLL sits in an install, and what a recorder log says about the launch that loaded it.
public static class NvAftermath
{
    public const string DllName = "GFSDK_Aftermath_Lib.x64.dll";
    // A game install is small; the ceiling only keeps a runaway enumeration from stalling us.
    internal const int MaxEntries = 200000;

    static readonly ConcurrentDictionary<string, (string key, string path)> Dlls = new(StringComparer.OrdinalIgnoreCase);

    static readonly EnumerationOptions Search = new()
    {
        RecurseSubdirectories = true, MaxRecursionDepth = 8, IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None
    };

    // A failed lookup is remembered like a found one, keyed on the install and on the
    // executable's size and write time.
    public static string? DllFor(Game g)
    {
        try
        {
            var exe = new FileInfo(g.ExePath);
            // The key ties the lookup to the install and to this build of the executable. For
            // example, "D:\G|52428800:<ticks>" changes when the exe is replaced or rewritten. A
            // missing exe gets "-".
            var key = g.InstallDir + "|" + (exe.Exists ? $"{exe.Length}:{exe.LastWriteTimeUtc.Ticks}" : "-");
            // A cached miss stays valid while the key matches. A cached hit is rechecked on disk,
            // so a deleted DLL forces a new search.
            if (Dlls.TryGetValue(g.ExePath, out var saved) && saved.key == key && (saved.path == null || File.Exists(saved.path))) return saved.path;

            // The copy beside the executable is tried first so the tree walk is usually skipped.
            var beside = Path.Combine(Path.GetDirectoryName(g.ExePath)!, DllName);
            var found = File.Exists(beside) ? beside : Find(g.InstallDir);
            // Misses are stored too, so an install without the DLL is not walked again until its
            // key changes.
            Dlls[g.ExePath] = (key, found);
            return found;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    // Reparse points are not descended into. The first match ends the search; once the entry
    // ceiling is passed the search ends with nothing.
    internal static string? Find(string dir)
    {
        if (!Directory.Exists(dir)) return null;
        var entries = 0;
        var e = new FileSystemEnumerable<string>(dir,
            (ref FileSystemEntry f) => entries <= MaxEntries ? f.ToFullPath() : null, Search)
        {
            ShouldIncludePredicate = (ref FileSystemEntry f) => ++entries > MaxEntries || !f.IsDirectory
                && (f.Attributes & FileAttributes.ReparsePoint) == 0
                && f.FileName.Equals(DllName, StringComparison.OrdinalIgnoreCase),
            ShouldRecursePredicate = (ref FileSystemEntry f) => (f.Attributes & FileAttributes.ReparsePoint) == 0
        };
        // Once the entry ceiling is passed, the include predicate admits the next entry and the
        // transform turns it into null. The first item yielded is then null and the search returns
        // nothing.
        foreach (var f in e) return f;
        return null;
    }

    // The launch options for a game: the log's announcement, else the rule's, else inferred ones,
    // with the version the DLL reports; and whether the options were inferred.
    public static (AftermathInit? init, bool inferred) Resolve(Game g, EngineInfo? e, string recorderLog, string? dll)
        => Resolve(g, e, Facts(recorderLog), dll);

    // `shared`: the game shares a link with a neighbor that records.
    public static (AftermathInit? init, bool inferred) Resolve(Game g, EngineInfo? e, LogFacts facts, string? dll, bool shared = false)
    {
        if (dll is null) return (null, false);
        // Running without Aftermath outranks both an announcement and a rule.
        var a = facts.Without ? null : facts.Init ?? Rule(g.Id);
        // An announcement or a rule outranks an inference.
        var inferred = a is null && (Inferred(e, facts) || ConfigGuess(e, facts) || Shared(e, facts, shared));
        // Inferred options use the DLL's version, falling back to 535. They also use the log's
        // feature flags, or 0b1010 when the log has none.
        if (inferred) a = new(ApiVersion(dll) ?? 535, facts.Features ?? 0b1010, 0b011, 0b001);
        // The DLL's own version replaces an announced or rule version whenever it can be read.
        // Options that do not change the key yield nothing.
        return a is { ChangesKey: true }
            ? (a with { Version = ApiVersion(dll) ?? a.Version }, inferred)
            : (null, false);
    }

    // The resolved launch options alone.
    public static AftermathInit? Of(Game g, EngineInfo? e, string recorderLog, string? dll) => Resolve(g, e, recorderLog, dll).init;

    // A game sharing a link with a recording neighbor is assumed to record, unless its own log
    // already answered or its engine turns Aftermath off.
    public static bool Shared(EngineInfo? e, LogFacts f, bool shared)
        => shared && e?.AftermathOff != true && !f.Known;

    // An unannounced Unreal title with Aftermath shader debugging configured is taken to inherit it.
    public static bool ConfigGuess(EngineInfo? e, LogFacts f)
        => e?.Family == "Unreal" && e.AftermathShaderDebug && !e.AftermathOff && !f.Without && f.Init is null;

    // An unannounced Unreal title whose log reports feature flags with bit 3 set.
    public static bool Inferred(EngineInfo? e, LogFacts f)
        => e?.Family == "Unreal" && !f.Without && f.Init is null
            && f.Features is { } b && (b & 0b1000) != 0;

    // Whether launching the game is worth instrumenting.
    public static bool MayStart(Game g, EngineInfo? e, string recorderLog) => MayStart(g, e, Facts(recorderLog));

    // `shared`: a neighbor records (see `Shared`).
    public static bool MayStart(Game g, EngineInfo? e, LogFacts facts, bool shared = false)
    {
        // This follows the same precedence as Resolve: without, then announced, then rule, then
        // inference.
        return facts switch
        {
            { Without: true } => false,
            { Init: { } hit } => hit.ChangesKey,
            _ => Rule(g.Id) is { } rule ? rule.ChangesKey : Inferred(e, facts) || ConfigGuess(e, facts) || Shared(e, facts, shared)
        };
    }

    // The record written for a shared link: the Aftermath target followed by the announced
    // options, kept only where the planner recognises it.
    public static Planning.PsoDb.Rec? Shared(LogFacts f)
    {
        // A record is built when the log says the game ran without Aftermath, or when its
        // announced options change the key. Otherwise there is nothing to share.
        if (!f.Without && f.Init is not { ChangesKey: true }) return null;
        var body = new byte[36];
        Convert.FromHexString(Planning.HashOnly.AftermathTarget).CopyTo(body, 0);
        // When the game ran without Aftermath, the option words stay zero. Otherwise version,
        // features, apis and dump flags go at offsets 20, 24, 28 and 32 as little-endian uints.
        if (!f.Without && f.Init is { } i)
            foreach (var (v, k) in new[] { i.Version, i.Features, i.Apis, i.DumpFlags }.Select((v, k) => (v, k)))
                BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(20 + 4 * k), v);
        var rec = new Planning.PsoDb.Rec('N', body);
        // The record is dropped unless the planner recognises the target in it.
        return Planning.HashOnly.AftermathOn(rec) is not null ? rec : null;
    }

    // Options for retrying a launch whose log shows Aftermath loaded without announcing its options.
    public static AftermathInit? Retry(Game g, string recorderLog, string? dll)
        => Retry(g, null, Facts(recorderLog), dll);

    // `e` speaks for an engine: one that turns Aftermath off gets no options.
    public static AftermathInit? Retry(Game g, EngineInfo? e, LogFacts facts, string? dll)
        => dll is not null && Rule(g.Id) is null && e?.AftermathOff != true
            && facts is { Without: false, Init: null, Loaded: true }
            ? new(ApiVersion(dll) ?? 535, facts.Features ?? 0b1010, 0b011, 0b001)
            : null;

    // The first rule that names options for this game.
    public static AftermathInit? Rule(string gameId)
        => Planning.RulesFile.Current.Rules.Select(r => r.Aftermath?.GetValueOrDefault(gameId))
            .OfType<AftermathInit>().FirstOrDefault();

    // The API version taken from the DLL's file version; absent for another major version, a
    // minor part of 256 or more, or a missing file.
    public static uint? ApiVersion(string dll)
    {
        try
        {
            var v = FileVersionInfo.GetVersionInfo(dll);
            // Only 2.x files map, and the minor part stays under 256, so the result lies in
            // 512–767. For example, file version 2.7 gives 519.
            return v is { FileMajorPart: 2, FileMinorPart: < 256 }
                ? (uint)(512 + v.FileMinorPart)
                : null;
        }
        catch (FileNotFoundException) { return null; }
    }

    // The launch options a log announced.
    public static AftermathInit? FromLog(string path) => Facts(path).Init;

    // Memoised on the file's own timestamp and length.
    static readonly ConcurrentDictionary<string, (DateTime stamp, long size, LogFacts facts)> Logs = new(StringComparer.OrdinalIgnoreCase);
    // The two capability lines; only a result of 0x1 counts.
    static readonly Regex Dumps = new(@"aftermath: EnableGpuCrashDumps\(version 0x(\w+), apis 0x(\w+), flags 0x(\w+), [^)]*\) = 0x1$", RegexOptions.CultureInvariant);
    static readonly Regex Init = new(@"aftermath: DX12_Initialize\(version 0x(\w+), feature flags 0x(\w+)\) = 0x1\b", RegexOptions.CultureInvariant);

    // Everything a log says about the launch: the announced options, whether it ran without
    // Aftermath, the announced feature flags, and whether Aftermath was seen at all.
    public static LogFacts Facts(string path)
    {
        try
        {
            var fi = new FileInfo(path ?? "");
            // An absent or unnamed log yields default facts, where Known is false.
            if (path is null || !fi.Exists) return default;
            // A log that grew or was rewritten misses the cache and is read again.
            if (Logs.TryGetValue(path, out var hit) && hit.stamp == fi.LastWriteTimeUtc && hit.size == fi.Length) return hit.facts;
            Match? dumps = null, init = null; uint? apis = null, featureEvidence = null;
            int devices = 0, granted = 0; bool hooked = false, loadNoted = false;
            // The share flags let the recorder keep writing to, or replace, the log while it is
            // read.
            using var r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            // Only evidence after the last "loaded into" line counts. Earlier loads are wiped by
            // the reset below.
            while (r.ReadLine() is { } line)
                if (line.Contains("] loaded into ", StringComparison.Ordinal))
                {
                    // A new load resets the per-load evidence.
                    (apis, featureEvidence) = (null, null);
                    dumps = init = null;
                    devices = granted = 0;
                    hooked = loadNoted = false;
                }
                else if (line.Contains("] device: ", StringComparison.Ordinal) && line.EndsWith("; NVIDIA Aftermath loaded", StringComparison.Ordinal))
                { devices++; granted++; }
                else if (line.Contains("] device: ", StringComparison.Ordinal) && line.EndsWith("; NVIDIA Aftermath not loaded", StringComparison.Ordinal)) devices++;
                else if (line.Contains("dedupe: off, NVIDIA Aftermath loaded", StringComparison.Ordinal)) loadNoted = true;
                else if (line.Contains("aftermath: ", StringComparison.Ordinal))
                {
                    if (line.Contains("aftermath: at its load, ", StringComparison.Ordinal)) loadNoted = true;
                    if (line.EndsWith(", DX12_Initialize hooked", StringComparison.Ordinal)) hooked = true;
                    if (Dumps.Match(line) is { Success: true } dm) { dumps = dm; apis = Hex(dm, 2); }
                    else if (Init.Match(line) is { Success: true } im) { init = im; featureEvidence = Hex(im, 2); }
                }
            // Any of these shows a load: a device granted it, a load note, or either successful
            // capability line.
            var loaded = granted > 0 || loadNoted || featureEvidence is not null || apis is not null;
            // Options count as announced only when both capability lines succeeded.
            var announced = dumps is not null && init is not null
                ? new AftermathInit(Hex(init, 1), Hex(init, 2), Hex(dumps, 2), Hex(dumps, 3))
                : null;
            // The log shows a launch ran without Aftermath when any of these hold: the announced
            // feature flags lack bit 3, apis is 0, devices were seen but no load was, or
            // DX12_Initialize was hooked but no successful initialize appeared.
            var without = featureEvidence is { } features && (features & 0b1000) == 0
                || apis == 0
                || devices > 0 && !loaded
                || hooked && featureEvidence is null;
            var facts = new LogFacts(announced, without, featureEvidence, loaded);
            Logs[path] = (fi.LastWriteTimeUtc, fi.Length, facts);
            return facts;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or OverflowException or ArgumentException)
            { return default; }
    }

    /// <summary>
    /// The capture group is \w, so non-hex text or values above 32 bits throw. Facts catches those
    /// exceptions and returns default facts.
    /// </summary>
    internal static uint Hex(Match m, int g) => uint.Parse(m.Groups[g].Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

    public readonly record struct LogFacts(AftermathInit? Init, bool Without, uint? Features, bool Loaded = false)
    {
        // Whether the log said anything about Aftermath at all.
        public bool Known => Init is not null || Without || Features.HasValue || Loaded;
    }
}
