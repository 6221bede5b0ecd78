using BelraRex.Core.App;

namespace BelraRex.Tests.Server;

public sealed class AccountTests
{
    [Fact]
    public async Task TheAlphaGateStaysShutWhenSignInIsRefused()
    {
        using var home = new TempHome();
        using var api = new StandIn(home);

        // OpenAsync reports Unavailable. The gate file is never written, so Passed stays false.
        Assert.Equal(Account.Unavailable, await AlphaGate.OpenAsync(new Account(), home.Data, true));
        Assert.False(File.Exists(Path.Combine(home.Data, AlphaGate.FileName)));
        Assert.False(AlphaGate.Passed(home.Data));
    }
}
