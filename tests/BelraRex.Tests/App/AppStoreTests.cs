using BelraRex.Core.App;

namespace BelraRex.Tests.App;

public sealed class AppStoreTests
{
    [Fact]
    public void ADevelopmentBuildRefusesTheRealDataFolderUnlessToldOtherwise()
    {
        using var home = new TempHome();
        Assert.False(AppStore.RefusesLiveData());
        Assert.Equal(home.Data, AppStore.DefaultDir);
        Assert.Equal(home.Data, AppStore.Moved);

        Environment.SetEnvironmentVariable("BELRAREX_DATA_DIR", null);
        try
        {
            Assert.Null(AppStore.Moved);
#if DEBUG
            Assert.True(AppStore.RefusesLiveData());
#endif
            Environment.SetEnvironmentVariable("BELRAREX_ALLOW_LIVE_DATA", "1");
            Assert.False(AppStore.RefusesLiveData());
        }
        finally { Environment.SetEnvironmentVariable("BELRAREX_ALLOW_LIVE_DATA", null); }
    }

    [Fact]
    public void WriteAtomicReplacesTheWholeFileAndLeavesNoTemporaryFile()
    {
        using var home = new TempHome();
        var path = Path.Combine(home.Data, "games", "x", "cache-where.json");
        AppStore.WriteAtomic(path, "first, longer text"u8.ToArray());
        AppStore.WriteAtomic(path, "second"u8.ToArray(), false);
        Assert.Equal("second", File.ReadAllText(path));
        Assert.Equal([path], Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void TheLogDatesEachLineAndRotatesToAppLog1()
    {
        using var home = new TempHome();
        var log = Path.Combine(home.Data, AppLog.FileName);
        home.Data.AppendLog(AppLog.FileName, "first line", 20);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d first line\n$", File.ReadAllText(log));

        home.Data.AppendLog(AppLog.FileName, "second line", 20);
        Assert.EndsWith(" first line\n", File.ReadAllText(log + ".1"));
        Assert.EndsWith(" second line\n", File.ReadAllText(log));
    }

    [Fact]
    public void AppLogWritesItsStartReportAndExitLines()
    {
        using var home = new TempHome();
        var log = new AppLog(home.Data, profile: Path.Combine(home.Root, "someone"), user: "someone");
        log.Start("test");
        log.Report("read " + Path.Combine(home.Root, "someone", "game.exe"));
        log.FlushAsync(TimeSpan.FromSeconds(5)).Wait();

        var lines = File.ReadAllLines(Path.Combine(home.Data, AppLog.FileName));
        Assert.Equal(3, lines.Length);
        Assert.Contains($"BelraRex 1.0.0 started (pid {Environment.ProcessId}) on test", lines[0]);
        Assert.EndsWith(" read ~" + Path.DirectorySeparatorChar + "game.exe", lines[1]);
        Assert.EndsWith($"BelraRex exiting (pid {Environment.ProcessId}): exit", lines[2]);
    }
}
