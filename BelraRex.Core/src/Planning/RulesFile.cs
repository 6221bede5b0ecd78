using System.Text.Json.Serialization;
using BelraRex.Core.App;

namespace BelraRex.Core.Planning;

/// <summary>
/// The rules that decide how a game's plans are built and what its shader cache is stamped with:
/// plan rules matched by engine, and identity rules. The set in force is the one embedded with
/// the program (Planning/rules.json), read as strictly as other curated content.
/// </summary>
public sealed class RulesFile
{
    /// <summary>The name the embedded rules file goes by.</summary>
    public const string Resource = "BelraRex.Core.Planning.rules.json";

    [JsonConstructor]
    public RulesFile(IReadOnlyList<PlanRule> rules, IReadOnlyList<IdentityRule> identities)
    {
        Rules = rules;
        Identities = identities;
    }

    public RulesFile(IReadOnlyList<IdentityRule> identities) : this([], identities) { }

    /// <summary>The rules in force.</summary>
    public static RulesFile Current { get; } = ContentFile.Read<RulesFile>(ContentFile.Embedded(Resource))
        ?? throw new InvalidDataException($"{Resource} doesn't read as a rules file");

    /// <summary>The plan rules, in the order they are tried.</summary>
    public IReadOnlyList<PlanRule> Rules { get; }

    /// <summary>The rules that fill in the identity a game's runtime registers.</summary>
    public IReadOnlyList<IdentityRule> Identities { get; }

    /// <summary>
    /// The first identity rule whose condition holds for this program: what the registry read must
    /// have found, and, where the rule names them, the program's file name (ignoring case), its
    /// package and the identities registered. Null when none holds.
    /// </summary>
    public IdentityRule? IdentityFor(string exeFinalPath, string? package, RegistryRead read) =>
        Identities.FirstOrDefault(r => r.When.Read == read.Kind
            && (r.When.Exe is null || r.When.Exe.Equals(Path.GetFileName(exeFinalPath), StringComparison.OrdinalIgnoreCase))
            && (r.When.Package is null || r.When.Package.Equals(package, StringComparison.OrdinalIgnoreCase))
            && (r.When.Registered is null || r.When.Registered.SequenceEqual(read.Registered)));

    /// <summary>The first rule for this engine that names render passes; null when none does.</summary>
    public PlanRule? PassNamesFor(EngineInfo engine) => Rules.FirstOrDefault(r => r.PassNames is not null && Matches(r.Match, engine));

    /// <summary>
    /// Whether a rule's match holds for an engine: the same family (ignoring case), a version from
    /// From to To (both inclusive, compared as dotted numbers, either end open when absent), the
    /// same fork when it names one, and the game among its games when it lists them.
    /// </summary>
    public static bool Matches(RuleMatch m, EngineInfo e)
        => m.Family.Equals(e.Family, StringComparison.OrdinalIgnoreCase)
            && (m.From is null || Compare(e.Version, m.From) >= 0)
            && (m.To is null || Compare(e.Version, m.To) <= 0)
            && (m.Fork is null || m.Fork.Equals(e.Fork, StringComparison.OrdinalIgnoreCase))
            && (m.Games is null || e.Game is not null && m.Games.Contains(e.Game, StringComparer.OrdinalIgnoreCase));

    /// <summary>Dotted versions compared part by part as numbers, a missing part reading as 0.</summary>
    static int Compare(string a, string b)
    {
        var x = a.Split('.');
        var y = b.Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long p = i < x.Length && long.TryParse(x[i], out var u) ? u : 0, q = i < y.Length && long.TryParse(y[i], out var v) ? v : 0;
            if (p != q) return p.CompareTo(q);
        }
        return 0;
    }
}
