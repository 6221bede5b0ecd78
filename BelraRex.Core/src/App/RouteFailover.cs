using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace BelraRex.Core.App;

/// <summary>
/// The way to the maker's web API: a handler that sends each request to the first of its routes
/// that answers, and fails over to the next one when a route can't be reached or answers with a
/// server error. Requests name their address under <see cref="Primary"/>; the handler moves them
/// to each route in turn.
/// </summary>
/// <remarks>
/// The routes are base addresses ending in "/". They come from the <see cref="Setting"/>
/// environment variable (several separated by spaces, commas or semicolons, tried in that order),
/// read at each request, so a run or a test points the API at a server on this machine. With none
/// set, every request fails as an unreachable server does.
/// </remarks>
public sealed class RouteFailover : HttpMessageHandler
{
    /// <summary>The environment variable that holds the API's base addresses.</summary>
    public const string Setting = "BELRAREX_API";

    /// <summary>The base requests name while no route is set. It never goes on the wire.</summary>
    private static readonly Uri Unset = new("http://unset.invalid/");

    /// <summary>The routes of the setting.</summary>
    public static RouteFailover Default { get; } = new();

    private readonly IReadOnlyList<Uri>? given;
    private readonly HttpMessageInvoker wire = new(new SocketsHttpHandler { AllowAutoRedirect = false }, true);

    /// <param name="routes">Fixed routes; null reads them from the setting.</param>
    public RouteFailover(IReadOnlyList<Uri>? routes = null) => given = routes;

    /// <summary>The routes in the order they are tried.</summary>
    public IReadOnlyList<Uri> Routes => given ?? Parse(Environment.GetEnvironmentVariable(Setting));

    /// <summary>The first route: the base every request names.</summary>
    public Uri Primary => Routes.Count > 0 ? Routes[0] : Unset;

    /// <summary>The absolute http(s) addresses in a setting's text, each made to end in "/".</summary>
    public static IReadOnlyList<Uri> Parse(string? setting) =>
        (setting ?? "").Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Uri.TryCreate(s.EndsWith('/') ? s : s + "/", UriKind.Absolute, out var u)
                         && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? u : null)
            .OfType<Uri>().ToList();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var routes = Routes;
        var primary = Primary.AbsoluteUri;
        var uri = request.RequestUri!.AbsoluteUri;
        // Only a request under the primary base fails over; anything else goes out as it is.
        if (!uri.StartsWith(primary, StringComparison.Ordinal))
            return await wire.SendAsync(request, ct);
        if (routes.Count == 0)
            throw new HttpRequestException($"No address is set for the API ({Setting}).");
        var rest = uri[primary.Length..];
        // The body is read once, so each route gets the same bytes.
        var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(ct);
        Exception? failed = null;
        for (var i = 0; i < routes.Count; i++)
        {
            using var copy = new HttpRequestMessage(request.Method, new Uri(routes[i], rest)) { Version = request.Version };
            foreach (var h in request.Headers) copy.Headers.TryAddWithoutValidation(h.Key, h.Value);
            if (body is not null)
            {
                copy.Content = new ByteArrayContent(body);
                foreach (var h in request.Content!.Headers) copy.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            try
            {
                var response = await wire.SendAsync(copy, ct);
                // A server error moves on to the next route; the last route's answer is the answer.
                if ((int)response.StatusCode < 500 || i == routes.Count - 1) return response;
                response.Dispose();
            }
            catch (HttpRequestException e) when (!ct.IsCancellationRequested) { failed = e; }
        }
        throw failed!;
    }

    /// <summary>A content path's text, or null when it can't be had within the budget and size.</summary>
    public async Task<string?> GetContentAsync(string path, TimeSpan budget, int maxBytes, string? token) =>
        (await GetAsync(path, budget, maxBytes, token)).Text;

    /// <summary>A content path's text, or null, with the status the server answered (null when none
    /// answered in time).</summary>
    public Task<(string? Text, HttpStatusCode? Status)> GetContentStatusAsync(string path, TimeSpan budget, int maxBytes) =>
        GetAsync(path, budget, maxBytes, null);

    private async Task<(string? Text, HttpStatusCode? Status)> GetAsync(string path, TimeSpan budget, int maxBytes, string? token)
    {
        using var cts = new CancellationTokenSource(budget);
        using var http = new HttpClient(this, false) { Timeout = Timeout.InfiniteTimeSpan };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Primary, path));
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > maxBytes)
                return (null, response.StatusCode);
            // Reads one byte past the cap, so a body without a length that runs over it is refused
            // rather than cut.
            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            var buffer = new byte[maxBytes + 1];
            var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, cts.Token);
            return (read > maxBytes ? null : Encoding.UTF8.GetString(buffer, 0, read), response.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            return (null, null);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) wire.Dispose();
        base.Dispose(disposing);
    }
}
