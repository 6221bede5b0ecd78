namespace BelraRex.Tests.Core;

/// <summary>A game's encryption key kept, reported as held without being handed back, and removed.</summary>
public sealed class KeysTests
{
    private const string Key = "0x00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";

    [Fact]
    public async Task AKeyIsSetReportedAsHeldAndRemoved()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        var k = await MadeUpSteam.Scanned(home);

        Assert.Equal((true, 0), (k.SetEncryptionKey("steam:100", Key) is var (ok, problems) ? (ok, problems.Count) : default));
        Assert.True(k.HasEncryptionKey("steam:100"));
        k.RemoveEncryptionKey("steam:100");
        Assert.False(k.HasEncryptionKey("steam:100"));
    }

    [Fact]
    public async Task AKeyThatIsntOneIsRefusedAndNotKept()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        var k = await MadeUpSteam.Scanned(home);

        var (ok, problems) = k.SetEncryptionKey("steam:100", Key + " 0x1234");

        Assert.False(ok);
        Assert.DoesNotContain("0x1234", Assert.Single(problems));
        Assert.False(k.HasEncryptionKey("steam:100"));
    }
}
