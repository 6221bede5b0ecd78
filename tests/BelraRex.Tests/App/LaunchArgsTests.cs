using BelraRex.Core.App;

namespace BelraRex.Tests.App;

public sealed class LaunchArgsTests
{
    /// <summary>Runs Handled with the console captured: (exit code, stdout, stderr).</summary>
    private static (int? Code, string Out, string Err) Run(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        try { return (LaunchArgs.Handled(args), o.ToString(), e.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    [Fact]
    public void VersionAndHelpPrintAndExitZero()
    {
        var version = Run("--version");
        Assert.Equal((0, "1.0.0"), (version.Code, version.Out.Trim()));
        Assert.Equal("stable", AppVersion.Current.Channel);
        Assert.Equal(0, Run("-v").Code);

        var help = Run("--help");
        Assert.Equal(0, help.Code);
        Assert.StartsWith("usage: BelraRex", help.Out);
        Assert.Equal(0, Run("-h").Code);
    }

    [Fact]
    public void ACliWordOrAnUnknownFlagExitsTwoWithTheUsage()
    {
        var word = Run("status", "some game");
        Assert.Equal(2, word.Code);
        Assert.Contains("status is a command of BelraRex's CLI", word.Err);
        Assert.Contains("usage: BelraRex", word.Err);
        Assert.Equal(2, Run("rehydrate").Code);

        var unknown = Run("--bogus");
        Assert.Equal(2, unknown.Code);
        Assert.StartsWith("unknown argument: --bogus", unknown.Err);
    }

    [Fact]
    public void KnownFlagsAndNoArgumentsLeaveTheStartToTheApp()
    {
        Assert.Equal((int?)null, Run().Code);
        Assert.Null(Run("--tray").Code);
        Assert.Null(Run("--veloapp-updated", "1.0.0").Code);
        Assert.Null(Run("----AppNotificationActivated:x").Code);
        Assert.Null(Run("some-file.txt").Code);
    }

    [Fact]
    public void VersionsCompareByNumberAndChannelComesFromTheLabel()
    {
        Assert.Equal("beta", AppVersion.Parse("1.5.0-beta.2")!.Channel);
        Assert.True(AppVersion.Parse("1.5.0-beta.2") < AppVersion.Parse("1.5.0-beta.10"));
        Assert.True(AppVersion.Parse("1.5.0-beta.10") < AppVersion.Parse("1.5.0"));
        Assert.True(AppVersion.Parse("1.10.0") > AppVersion.Parse("1.9.3"));
        Assert.Null(AppVersion.Parse("1.5"));
        Assert.Null(AppVersion.Parse("1.5.x"));
    }
}
