using BelraRex.Core.App;

namespace BelraRex.Tests.Server;

public sealed class ProblemReportTests
{
    [Fact]
    public async Task AReportIsSentAndItsIdReturned()
    {
        using var home = new TempHome();
        using var api = new StandIn(home);

        var (id, error) = await ProblemReport.SendAsync("It stutters.", "BelraRex 1.0.0\nGame: Test (Steam)");

        Assert.Null(error);
        Assert.Matches("^[0-9a-f]{8}$", id);
        Assert.Contains("It stutters.", Assert.Single(api.Server.Received).Body);
    }

    [Fact]
    public async Task AServerRefusalGivesItsSentence()
    {
        using var home = new TempHome();
        using var api = new StandIn(home);

        // The stand-in takes no post over 64 KiB: 413.
        var (id, error) = await ProblemReport.SendAsync("Long.", new string('x', 100_000));

        Assert.Null(id);
        Assert.Equal("The report is too long. Leave the log lines out and try again.", error);
    }
}
