using System.Text;
using System.Text.Json;
using BelraRex.Core.Games;

namespace BelraRex.Core.Vulkan;

/// <summary>
/// <c>fossilize_engine_filters.json</c>: the Fossilize application-info filters that
/// decide which bucket a recorded pipeline lands in, so a pipeline missing from
/// hashes.cache may be absent by design rather than unexplained.
///
/// Schema:
/// <code>
/// {
///   "version": 2,                       // > 2 ⇒ not understood, disabled
///   "asset": "FossilizeApplicationInfoFilter",
///   "defaultBucketVariantDependencies": [...],
///   "defaultBucketVariantFeatureDependencies": [...],
///   "applicationFilters": { "&lt;name&gt;": { "bucketVariantDependencies": [...],
///                       "bucketVariantFeatureDependencies": [...],
///                       "applicationVersionBucketDeltas": [uint...],
///                       "engineVersionBucketDeltas": [uint...] } },
///   "engineFilters": { &lt;same shape, matched by engine name&gt; }
/// }
/// </code>
///
/// The bucket hash is fed, in this order:
/// <list type="bullet">
///   <item><c>u32(0)</c>, then the application rule's dependencies;</item>
///   <item><c>u32(0)</c>, then the engine rule's dependencies, each application delta
///     with version >= delta as <c>u32(delta ^ 0xABBA)</c> and each engine delta with
///     engine version >= delta as <c>u32(delta ^ 0xCAFE)</c>;</item>
///   <item>the default dependencies only when neither an application nor an engine
///     rule applies.</item>
/// </list>
/// <see cref="Hash" /> evaluates one vendor and feature hypothesis and
/// <see cref="Matches" /> answers against the cache's bucket key.
/// </summary>
public sealed class FossilizeFilter
{
    public const string FileName = "fossilize_engine_filters.json";
    private const int MaxFile = 1 << 20;

    /// <summary>
    /// The filter document under <paramref name="steamRoot" />; null when it is absent,
    /// too large, unreadable or malformed.
    /// </summary>
    public static FossilizeFilter Read(string steamRoot)
    {
        try
        {
            using var f = GameFiles.OpenRegular(Path.Combine(steamRoot, FileName));
            // A null result or a file over 1 MiB yields null, the same as a malformed document, so
            // callers see one "no filter" state.
            if (f == null || f.Length > MaxFile)
            {
                return null;
            }
            using var reader = new StreamReader(f);
            return Parse(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static FossilizeFilter Parse(string json)
    {
        try
        {
            // Comments and trailing commas are tolerated, so hand-edited documents still parse.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
            });
            var root = doc.RootElement;
            // A document whose format id mismatches, or whose version the port cannot
            // interpret (a future filter format), is disabled rather than guessed at.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("asset", out var asset)
                || asset.ValueKind != JsonValueKind.String
                || asset.GetString() != "FossilizeApplicationInfoFilter"
                || !root.TryGetProperty("version", out var version)
                || !version.TryGetInt32(out var v) || v > 2)
            {
                return null;
            }
            var f = new FossilizeFilter();
            // A missing section counts as empty, but a malformed section rejects the whole
            // document rather than dropping only that section.
            if (!Read(root, "applicationFilters", f._apps)
                || !Read(root, "engineFilters", f._engines))
            {
                return null;
            }
            // A rule naming something the port cannot evaluate stays a rule — its
            // bucket *presence* is known, its hash is not (Known).
            var dw = Strings(root, "defaultBucketVariantDependencies");
            var df = Strings(root, "defaultBucketVariantFeatureDependencies");
            if (dw == null || df == null)
            {
                return null;
            }
            // Deltas only apply to named engine rules, so the defaults carry none.
            f._default = new Rule(dw, df, [], []);
            return f;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private static bool Read(JsonElement root, string name, Dictionary<string, Rule> into)
    {
        if (!root.TryGetProperty(name, out var filters))
        {
            return true;
        }
        if (filters.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        foreach (var p in filters.EnumerateObject())
        {
            if (p.Value.ValueKind != JsonValueKind.Object
                || Strings(p.Value, "bucketVariantDependencies") is not { } w
                || Strings(p.Value, "bucketVariantFeatureDependencies") is not { } f
                || Ints(p.Value, "applicationVersionBucketDeltas") is not { } ad
                || Ints(p.Value, "engineVersionBucketDeltas") is not { } ed)
            {
                // One bad entry, such as a zero or non-uint delta or a non-string dependency,
                // makes the whole document malformed.
                return false;
            }
            into[p.Name] = new Rule(w, f, ad, ed);
        }
        return true;
    }

    /// <param name="name">Absent ⇒ empty; present but not an array of strings ⇒ malformed.</param>
    internal static string[] Strings(JsonElement o, string name) => o.TryGetProperty(name, out var e)
        ? e.ValueKind == JsonValueKind.Array
          && !e.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String) ? [.. e.EnumerateArray().Select(x => x.GetString())] : null : [];

    /// <remarks>
    /// Absent ⇒ empty; an item that is not an unsigned 32-bit number, or is 0, makes
    /// the document malformed.
    /// </remarks>
    internal static uint[] Ints(JsonElement o, string name) => o.TryGetProperty(name, out var e)
        ? e.ValueKind == JsonValueKind.Array
          && !e.EnumerateArray().Any(x => !x.TryGetUInt32(out var v) || v == 0)
            ? [.. e.EnumerateArray().Select(x => x.GetUInt32())] : null : [];

    /// <summary>
    /// The GPU vendor ids tried when the device's own vendor does not reproduce the key.
    /// </summary>
    /// <remarks>
    /// Commitment first, enumeration second: the device's own vendor is checked before
    /// these — see <see cref="Matches" />.
    /// </remarks>
    private static readonly uint[] Vendors =
    [
        0x1002 /*AMD*/, 0x10DE /*NVIDIA*/, 0x8086 /*Intel*/, 0x13B5 /*ARM*/,
        0x5143 /*Qualcomm*/, 0x1010 /*ImgTec*/, 0x106B /*Apple*/, 0x14E4 /*Broadcom*/,
        0x1414 /*Microsoft*/, 0x10005 /*Mesa*/];

    /// <summary>
    /// The dependency names whose hash contribution is computed here.
    /// </summary>
    private static readonly HashSet<string> KnownVariants = new(StringComparer.Ordinal)
    {
        "VendorID", "MutableDescriptorType", "BindlessUBO", "BufferDeviceAddress",
        "ApplicationVersion", "EngineVersion", "ApplicationVersionMajor",
        "ApplicationVersionMinor", "ApplicationVersionPatch", "EngineVersionMajor",
        "EngineVersionMinor", "EngineVersionPatch", "ApplicationName", "EngineName",
        "FragmentShadingRate", "DynamicRendering", "DescriptorBuffer", "DescriptorHeap",
    };

    /// <summary>
    /// This placeholder is replaced on every successful Parse.
    /// </summary>
    private FossilizeFilter.Rule _default = new([], [], [], []);
    private readonly Dictionary<string, Rule> _apps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Rule> _engines = new(StringComparer.Ordinal);

    private sealed record Rule(string[] Variants, string[] FeatureVariants,
        uint[] AppDeltas, uint[] EngineDeltas)
    {
        /// <summary>
        /// A rule with no dependencies still decides the bucket but adds nothing beyond the
        /// separators.
        /// </summary>
        public bool Buckets => Variants.Length + FeatureVariants.Length > 0;

        public bool Known => Variants.Concat(FeatureVariants).All(KnownVariants.Contains);

        /// <summary>Depends on the vendor id.</summary>
        public bool NamesVendor => Variants.Concat(FeatureVariants).Contains("VendorID");
    }

    /// <summary>The application filter that names the application, if any.</summary>
    private Rule AppRule(FozApp app) => app.Name != null && _apps.TryGetValue(app.Name, out var r)
        ? r : null;

    /// <summary>
    /// Engine rules are looked up by engine name and application rules by application name, each
    /// independently, so both can apply at once.
    /// </summary>
    private Rule EngineRule(FozApp app) => app.Engine != null && _engines.TryGetValue(app.Engine, out var r)
        ? r : null;

    /// <summary>The application and engine rules that apply, else the defaults.</summary>
    private IEnumerable<Rule> Applying(FozApp app) => new[] { AppRule(app), EngineRule(app) }
        .OfType<Rule>().DefaultIfEmpty(_default);

    /// <summary>
    /// Whether the filters compute a bucket variant for the application at all —
    /// an estimate has nothing to measure until this holds.
    /// </summary>
    public bool Buckets(FozApp app) => Applying(app).Any(r => r.Buckets);

    /// <summary>
    /// The bucket hash the filters compute for one vendor and feature set, or null
    /// when an applying rule names a dependency this evaluation model cannot compute:
    /// the hypothesis sheds rather than guess.
    /// </summary>
    public ulong? Hash(FozApp app, uint vendorId, Features features)
    {
        // The check covers every applying rule, including the defaults when no rule names the
        // application. One unknown dependency name makes the whole hypothesis null, and null never
        // equals a bucket in Matches.
        if (!Applying(app).All(r => r.Known))
        {
            return null;
        }
        var appRule = AppRule(app);
        var engineRule = EngineRule(app);
        var h = new Hasher();
        // Both zero separators are always fed, even when no application or engine rule applies. A
        // defaults-only hash therefore begins with two zero words before the default dependencies.
        h.U32(0);
        if (appRule != null)
        {
            Variants(h, appRule, app, vendorId, features);
        }
        h.U32(0);
        if (engineRule != null)
        {
            Variants(h, engineRule, app, vendorId, features);
            // The application deltas come from the engine rule, not from the application rule.
            // Each one is fed only when the version has reached it: with deltas [5, 9] and version
            // 7, only u32(5 ^ 0xABBA) is mixed in.
            foreach (var d in engineRule.AppDeltas.Where(d => app.Version >= d))
            {
                h.U32(d ^ 0xABBAu);
            }
            foreach (var d in engineRule.EngineDeltas.Where(d => app.EngineVersion >= d))
            {
                h.U32(d ^ 0xCAFE);
            }
        }
        // The defaults never mix with a named rule; they apply only when neither name has a rule.
        if (appRule == null && engineRule == null)
        {
            Variants(h, _default, app, vendorId, features);
        }
        return h.Value;
    }

    /// <summary>
    /// Whether the device's vendor, under some feature set, reproduces the bucket key.
    /// </summary>
    /// <remarks>
    /// Commitment before enumeration: the device's own vendor is tried first and a
    /// match answers true; only then are the other vendors swept. Another vendor
    /// reproducing the key answers false.
    /// </remarks>
    public bool? Matches(ulong bucket, FozApp app, uint vendorId)
    {
        // The device's own vendor is swept first over all 1024 feature sets, so a match here ends
        // the search before any other vendor is hashed.
        if (Vendor(vendorId))
        {
            return true;
        }
        // No rule depends on the vendor id, or no other vendor reproduces the key
        // either — the answer is undetermined.
        if (!Applying(app).Any(r => r.NamesVendor)
            || !Vendors.Where(v => v != vendorId).Any(Vendor))
        {
            return null;
        }
        // Another vendor reproduces the key while the device's own does not, so the bucket belongs
        // to a different vendor.
        return false;

        bool Vendor(uint vendor) => Features.All().Any(
            f => Hash(app, vendor, f) == bucket);
    }

    /// <summary>
    /// Appends <paramref name="rule" />'s dependencies in the rule's own order: the
    /// plain variants first, then the feature variants. A feature flag contributes
    /// <c>u32(sType)</c> when the item is a feature dependency and on, then its 0/1
    /// value unless it is a feature dependency that is off.
    /// </summary>
    private static void Variants(Hasher h, Rule rule, FozApp app, uint vendorId, Features f)
    {
        foreach (var v in rule.Variants)
        {
            Variant(h, v, app, vendorId, f, feature: false);
        }
        foreach (var v in rule.FeatureVariants)
        {
            Variant(h, v, app, vendorId, f, feature: true);
        }
    }

    private static void Variant(Hasher h, string name, FozApp app, uint vendorId,
        Features f, bool feature)
    {
        // A plain dependency always feeds its 0/1 value. A feature dependency feeds sType then 1
        // when on, and nothing at all when off.
        void Flag(uint sType, bool on)
        {
            if (feature && on)
            {
                h.U32(sType);   // the structure sType
            }
            if (!feature || on)
            {
                h.U32(on ? 1u : 0);
            }
        }

        switch (name)
        {
            case "VendorID":
                h.U32(vendorId);
                break;
            case "MutableDescriptorType":
                Flag(1000351000, f.Mutable);
                break;
            case "BufferDeviceAddress":
                Flag(1000257000, f.BufferDeviceAddress);
                break;
            case "DynamicRendering":
                Flag(1000044003, f.DynamicRendering);
                break;
            case "DescriptorHeap":
                Flag(1000135009, f.DescriptorHeap);
                break;
            case "BindlessUBO":
                // Same shape as Flag, except that an enabled feature dependency also feeds the
                // word 10 between sType and the value.
                if (feature && f.BindlessUbo)
                {
                    h.U32(1000161001);   // VkPhysicalDeviceDescriptorIndexingFeatures
                    h.U32(10);
                }
                if (!feature || f.BindlessUbo)
                {
                    h.U32(f.BindlessUbo ? 1u : 0);
                }
                break;
            case "FragmentShadingRate":
                // The structure is counted as on when any of its three flags is set. All three
                // values are then fed, in a fixed order.
                if (feature && (f.FsrAttachment || f.FsrPipeline || f.FsrPrimitive))
                {
                    h.U32(1000226003);  // VkPhysicalDeviceFragmentShadingRateFeaturesKHR
                }
                if (!feature || f.FsrAttachment || f.FsrPipeline || f.FsrPrimitive)
                {
                    h.U32(f.FsrAttachment ? 1u : 0);
                    h.U32(f.FsrPipeline ? 1u : 0);
                    h.U32(f.FsrPrimitive ? 1u : 0);
                }
                break;
            case "DescriptorBuffer":
                if (feature && (f.DescriptorBuffer || f.DescriptorBufferPush))
                {
                    h.U32(1000316002);  // VkPhysicalDeviceDescriptorBufferFeaturesEXT
                }
                if (!feature || f.DescriptorBuffer || f.DescriptorBufferPush)
                {
                    h.U32(f.DescriptorBuffer ? 1u : 0);
                    h.U32(f.DescriptorBufferPush ? 1u : 0);
                }
                break;
            case "ApplicationVersion":
                h.U32(app.Version);
                break;
            case "ApplicationVersionMajor":
                // The version packs major in the top 10 bits, minor in the next 10 and patch in
                // the low 12. For example, 0x00402003 gives major 1, minor 2 and patch 3.
                h.U32(app.Version >> 22);
                break;
            case "ApplicationVersionMinor":
                h.U32((app.Version >> 12) & 0x3FFu);
                break;
            case "ApplicationVersionPatch":
                h.U32(app.Version & 0xFFFu);
                break;
            case "EngineVersion":
                h.U32(app.EngineVersion);
                break;
            case "EngineVersionMajor":
                h.U32(app.EngineVersion >> 22);
                break;
            case "EngineVersionMinor":
                h.U32((app.EngineVersion >> 12) & 0x3FFu);
                break;
            case "EngineVersionPatch":
                h.U32(app.EngineVersion & 0xFFFu);
                break;
            case "ApplicationName":
                // A null name hashes as the empty string: the 0xFF marker alone.
                h.String(app.Name ?? "");
                break;
            case "EngineName":
                h.String(app.Engine ?? "");
                break;
        }
        // Any other name was already rejected by Known (never reached here).
    }

    /// <summary>The 2<sup>10</sup> feature hypotheses the algorithm mixes.</summary>
    public readonly record struct Features(bool BindlessUbo, bool Mutable,
        bool BufferDeviceAddress, bool FsrAttachment, bool FsrPipeline,
        bool FsrPrimitive, bool DynamicRendering, bool DescriptorBuffer,
        bool DescriptorBufferPush, bool DescriptorHeap)
    {
        /// <summary>
        /// Bit i of the counter sets the i-th field, in declaration order. For example, b = 5 turns
        /// on BindlessUbo and BufferDeviceAddress.
        /// </summary>
        public static IEnumerable<Features> All() => Enumerable.Range(0, 1024).Select(b =>
            new Features((b & 1) != 0, (b & 2) != 0, (b & 4) != 0, (b & 8) != 0, (b & 16) != 0,
                (b & 32) != 0, (b & 64) != 0, (b & 128) != 0, (b & 256) != 0, (b & 512) != 0));
    }

    /// <summary>64-bit FNV-style hash over 32-bit words; a string is 0xFF, then its UTF-8 bytes.</summary>
    private sealed class Hasher
    {
        public ulong Value { get; private set; } = 14695981039346656037UL;

        /// <summary>
        /// Multiply first, then XOR the whole 32-bit word: one step per word, not per byte.
        /// Swapping the two operations or splitting words into bytes changes every hash and stops
        /// matching cache keys.
        /// </summary>
        public void U32(uint v) => Value = (Value * 1099511628211UL) ^ v;

        public void String(string s)
        {
            // The 0xFF marker comes before the bytes, and each byte is fed as its own word. An
            // empty name therefore still contributes exactly one word.
            U32(0xFF);
            foreach (var c in Encoding.UTF8.GetBytes(s))
            {
                U32(c);
            }
        }
    }
}
