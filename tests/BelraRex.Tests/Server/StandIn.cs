using BelraRex.Core.App;
using BelraRex.Stubs;

namespace BelraRex.Tests.Server;

/// <summary>
/// The stand-in API server for one test, serving content from a folder under the made-up home;
/// the app's API setting points at it until disposed.
/// </summary>
public sealed class StandIn : IDisposable
{
    private readonly string? setting = Environment.GetEnvironmentVariable(RouteFailover.Setting);

    public ApiServer Server { get; }
    public string Content { get; }

    public StandIn(TempHome home)
    {
        Content = System.IO.Path.Combine(home.Root, "content");
        System.IO.Directory.CreateDirectory(Content);
        Server = new ApiServer(Content);
        Environment.SetEnvironmentVariable(RouteFailover.Setting, Server.Base.AbsoluteUri);
    }

    /// <summary>Puts a file where the server serves <c>v1/content/</c> from.</summary>
    public void Serve(string name, string text) => System.IO.File.WriteAllText(System.IO.Path.Combine(Content, name), text);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(RouteFailover.Setting, setting);
        Server.Dispose();
    }
}
