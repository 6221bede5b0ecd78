using BelraRex.Core.App;

namespace BelraRex.Core.Planning;

/// <summary>
/// The rules that decide what a game's shader cache and plans are stamped with. Only the identity
/// rules are here yet, and the current set holds none.
/// </summary>
public sealed class RulesFile(IReadOnlyList<IdentityRule> identities)
{
    /// <summary>The rules in force.</summary>
    public static RulesFile Current { get; } = new([]);

    /// <summary>The rules that fill in the identity a game's runtime registers.</summary>
    public IReadOnlyList<IdentityRule> Identities { get; } = identities;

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
}
