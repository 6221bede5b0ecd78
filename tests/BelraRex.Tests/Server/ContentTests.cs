using BelraRex.Core.App;

namespace BelraRex.Tests.Server;

public sealed class ContentTests
{
    private const string Welcome = """
        {"title":"Hello","paragraphs":["One.","Two."],"link":{"text":"Site","url":"LINK"},
         "share":"Share","signIn":"Sign in","dismiss":"Not now"}
        """;

    [Fact]
    public async Task TheWelcomeComesFromTheServer()
    {
        using var home = new TempHome();
        using var api = new StandIn(home);
        // The served welcome JSON is the template with its link placeholder filled in.
        api.Serve("welcome.json", Welcome.Replace("LINK", "https://www.patreon.com/example"));

        var welcome = await WelcomeContent.FetchAsync();

        Assert.Equal(("Hello", 2, "https://www.patreon.com/example"), (welcome.Title, welcome.Paragraphs.Length, welcome.Link.Url));
    }

    [Fact]
    public async Task AWelcomeWithAForeignLinkIsRefused()
    {
        using var home = new TempHome();
        using var api = new StandIn(home);
        api.Serve("welcome.json", Welcome.Replace("LINK", "https://elsewhere.example/"));

        // A link to a host outside the accepted one makes FetchAsync return null for the whole
        // welcome.
        Assert.Null(await WelcomeContent.FetchAsync());
    }

    [Fact]
    public async Task ARouteThatIsDownFailsOverToTheNext()
    {
        using var home = new TempHome();
        using var api = new StandIn(home);
        api.Serve("welcome.json", Welcome.Replace("LINK", "https://www.patreon.com/example"));
        var down = new Uri($"http://localhost:{FreePort()}/");
        var routes = new RouteFailover([down, api.Server.Base]);

        Assert.NotNull(await routes.GetContentAsync(WelcomeContent.ContentPath, TimeSpan.FromSeconds(5), 65536, null));
        // With no route at all, nothing is fetched.
        Environment.SetEnvironmentVariable(RouteFailover.Setting, null);
        // Once the route setting is cleared, FetchAsync has no base to try and returns null.
        Assert.Null(await WelcomeContent.FetchAsync());
    }

    [Fact]
    public void WhatsNewShowsThisVersionsSectionOnce()
    {
        using var home = new TempHome();
        var store = new AppStore(home.Data);
        var version = AppVersion.Parse("1.0.0");

        // The second argument is false here and in the repeat call below.
        var section = WhatsNew.AtStart(store, false, version);

        Assert.Equal("Added", section.Lines[0].Text);
        // A bullet's continuation joins it, and only its first sentence is shown; the other
        // system's bullet is left out.
        Assert.Contains(section.Lines, l => l.Text == "Compiles a game's shaders into the GPU driver's cache before it is played, so it doesn't stutter while they compile.");
        Assert.Contains(section.Lines, l => l.Text == "Finds the games on this PC and reads their engines' shader archives.");
        // Only one line starting with "On " is kept, because the bullet for the other system is
        // dropped.
        Assert.Single(section.Lines, l => l.Text.StartsWith("On "));
        // The store remembers that this version's section was shown, so a second call gives null.
        Assert.Null(WhatsNew.AtStart(store, false, version));
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port. The listener is stopped right away, so nothing
        // answers on it.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
