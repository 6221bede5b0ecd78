/*
 * Each test builds a made-up Steam home with MadeUpSteam, scans it, then sets, checks and removes
 * one game's encryption key by its "steam:" id on the scanned core. SetEncryptionKey returns a
 * success flag with a list of problems, and HasEncryptionKey only reports whether a key is held.
 * The last test adds a BlackSpace pack, so the key held also changes the engine version the game
 * reports.
 */
using BelraRex.Core.BlackSpace;
using BelraRex.Tests.Readers;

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

        // The tuple pattern unpacks the result into its flag and problem count, so one assertion
        // checks both: a well-formed key gives (true, 0).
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

        // Appending " 0x1234" means the text is no longer a key, so it must be refused with
        // exactly one problem.
        var (ok, problems) = k.SetEncryptionKey("steam:100", Key + " 0x1234");

        Assert.False(ok);
        // The one problem message must not repeat the extra text that was given.
        Assert.DoesNotContain("0x1234", Assert.Single(problems));
        Assert.False(k.HasEncryptionKey("steam:100"));
    }

    [Fact]
    public async Task ABlackSpaceGamesKeyGoesToItsReaderAndOpensItsRootSignatures()
    {
        using var home = new TempHome();
        MadeUpSteam.Games(home, "100");
        BlackSpacePacks.CrimsonDesert(MadeUpSteam.Folder(home, "100"));
        var k = await MadeUpSteam.Scanned(home);

        Assert.False(k.SetEncryptionKey("steam:100", Convert.ToHexString(new byte[32])).Item1);
        Assert.True(k.SetEncryptionKey("steam:100", Convert.ToHexString(BlackSpacePacks.Key)).Item1);
        Assert.True(k.HasEncryptionKey("steam:100"));
        // While the key is held, the version is the reader's format followed by "+RTS0". Once the
        // key is removed it drops back to the bare format.
        Assert.Equal(BlackSpaceReader.Format + "+RTS0", k.Games.Single().Engine!.Version);
        k.RemoveEncryptionKey("steam:100");
        Assert.False(k.HasEncryptionKey("steam:100"));
        Assert.Equal(BlackSpaceReader.Format, k.Games.Single().Engine!.Version);
    }
}
