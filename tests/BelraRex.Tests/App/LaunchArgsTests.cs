/*
 * Checks that LaunchArgs.Handled returns null for no arguments, for the known flags and for a
 * stray file, which leaves the start to the app, and that AppVersion.Parse compares versions by
 * number.
 */
using BelraRex.Core.App;

namespace BelraRex.Tests.App;

public sealed class LaunchArgsTests
{
    [Fact]
    public void KnownFlagsAndNoArgumentsLeaveTheStartToTheApp()
    {
        Assert.Equal((int?)null, LaunchArgs.Handled([]));
        Assert.Null(LaunchArgs.Handled(["--tray"]));
        Assert.Null(LaunchArgs.Handled(["--veloapp-updated", "1.0.0"]));
        Assert.Null(LaunchArgs.Handled(["----AppNotificationActivated:x"]));
        Assert.Null(LaunchArgs.Handled(["some-file.txt"]));
    }

    [Fact]
    public void VersionsCompareByNumberAndChannelComesFromTheLabel()
    {
        Assert.Equal("beta", AppVersion.Parse("1.5.0-beta.2")!.Channel);
        // beta.2 sorts below beta.10, so the label's trailing number compares as a number and not
        // as text. Any pre-release sorts below its plain release.
        Assert.True(AppVersion.Parse("1.5.0-beta.2") < AppVersion.Parse("1.5.0-beta.10"));
        Assert.True(AppVersion.Parse("1.5.0-beta.10") < AppVersion.Parse("1.5.0"));
        Assert.True(AppVersion.Parse("1.10.0") > AppVersion.Parse("1.9.3"));
        // A version needs three numeric parts, so "1.5" and "1.5.x" both parse to null.
        Assert.Null(AppVersion.Parse("1.5"));
        Assert.Null(AppVersion.Parse("1.5.x"));
    }
}
