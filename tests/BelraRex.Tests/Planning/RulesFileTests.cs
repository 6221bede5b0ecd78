using BelraRex.Core;
using BelraRex.Core.Planning;

namespace BelraRex.Tests.Planning;

public class RulesFileTests
{
    [Fact]
    public void TheEmbeddedRulesFileReads()
    {
        Assert.NotNull(RulesFile.Current.Rules);
        Assert.NotNull(RulesFile.Current.Identities);
    }

    [Fact]
    public void PassNamesComeFromTheFirstRuleWhoseMatchHoldsForTheEngine()
    {
        PlanRule Rule(string id, RuleMatch m) => new(id, [], m, PassNames: new() { ["1"] = id });
        var rules = new RulesFile([
            new PlanRule("no names", [], new RuleMatch("BlackSpace")),
            Rule("old", new RuleMatch("BlackSpace", To: "1.9")),
            Rule("fork", new RuleMatch("BlackSpace", "2", Fork: "b")),
            Rule("game", new RuleMatch("blackspace", "2.0", "2.10", Games: ["crimson"])),
            Rule("any", new RuleMatch("BlackSpace", "2")),
        ], []);
        string? For(string version, string fork = "", string? game = null)
            => rules.PassNamesFor(new EngineInfo("BlackSpace", version, fork, "D3D12", Game: game))?.Id;

        Assert.Equal("old", For("1.8.9"));
        Assert.Equal("fork", For("2.1", "b"));
        Assert.Equal("game", For("2.10", game: "crimson"));
        Assert.Equal("any", For("2.11", game: "crimson"));
        Assert.Equal("any", For("2.0"));
        Assert.Null(rules.PassNamesFor(new EngineInfo("Unreal", "2.0", "", "D3D12")));
    }
}
