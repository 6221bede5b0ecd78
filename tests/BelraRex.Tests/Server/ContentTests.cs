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
        Assert.Null(await WelcomeContent.FetchAsync());
    }

    private static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
