// Stands in for the maker's web API (content feeds, problem, diagnostics and compat posts, the
// sign-in service), which can't be had here: a small loopback HTTP server for the paths the app
// names. Content is served as it lies in its folder; posts are kept in memory and logged; every
// sign-in is refused.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelraRex.Stubs;

/// <summary>The stand-in API server on this machine's loopback.</summary>
public sealed class ApiServer : IDisposable
{
    /// <summary>The most bytes a post may have; a larger one is answered 413.</summary>
    public const int MaxPost = 64 * 1024;

    private static readonly Regex ContentName = new("^v1/content/([a-z0-9-]+\\.json)$");
    private readonly HttpListener listener = new();
    private readonly string content;

    /// <summary>The base address to give the app (its BELRAREX_API setting).</summary>
    public Uri Base { get; }

    /// <summary>What was posted, as (path, body), oldest first.</summary>
    public ConcurrentQueue<(string Path, string Body)> Received { get; } = new();

    /// <summary>Where each post and answer is told; null for nowhere.</summary>
    public TextWriter? Log { get; set; }

    /// <param name="content">The folder <c>v1/content/*.json</c> is served from.</param>
    /// <param name="port">The port; 0 takes a free one.</param>
    public ApiServer(string content, int port = 0)
    {
        this.content = content;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Base = new Uri($"http://localhost:{port}/");
        listener.Prefixes.Add(Base.AbsoluteUri);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static int Main(string[] args)
    {
        var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault();
        using var server = new ApiServer(Path.Combine(AppContext.BaseDirectory, "content"), port) { Log = Console.Out };
        Console.WriteLine($"BELRAREX_API={server.Base}");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
        return 0;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimStart('/');
        var (status, body) = request.HttpMethod switch
        {
            "GET" => Get(path),
            "POST" => Post(path, request),
            _ => (405, ""),
        };
        Log?.WriteLine($"{request.HttpMethod} /{path} → {status}");
        try
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    private (int, string) Get(string path)
    {
        var m = ContentName.Match(path);
        var file = m.Success ? Path.Combine(content, m.Groups[1].Value) : null;
        return file is not null && File.Exists(file) ? (200, File.ReadAllText(file)) : (404, "");
    }

    private (int, string) Post(string path, HttpListenerRequest request)
    {
        var buffer = new byte[MaxPost + 1];
        var read = request.InputStream.ReadAtLeast(buffer, buffer.Length, false);
        if (read > MaxPost)
        {
            // Read to its end, so the sender gets the answer rather than a reset connection.
            request.InputStream.CopyTo(Stream.Null);
            return (413, "");
        }
        var body = Encoding.UTF8.GetString(buffer, 0, read);
        switch (path)
        {
            case "v1/problems":
                // A report is a message and the report text.
                if (!Json(body, out var doc) || doc.ValueKind != JsonValueKind.Object
                    || !doc.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.String
                    || !doc.TryGetProperty("report", out var report) || report.ValueKind != JsonValueKind.String)
                    return (400, "");
                Received.Enqueue((path, body));
                return (200, JsonSerializer.Serialize(new { id = Convert.ToHexStringLower(BitConverter.GetBytes(Random.Shared.Next())) }));
            case "v1/diagnostics":
            case "v1/compat":
                if (!Json(body, out _)) return (400, "");
                Received.Enqueue((path, body));
                return (204, "");
            case "v1/account/sign-in":
            case "v1/account/refresh":
                // The sign-in service is not rebuilt: no one signs in here.
                return (403, "");
            default:
                return (404, "");
        }
    }

    private static bool Json(string text, out JsonElement root)
    {
        try { root = JsonDocument.Parse(text).RootElement; return true; }
        catch (JsonException) { root = default; return false; }
    }

    public void Dispose() => listener.Close();
}
