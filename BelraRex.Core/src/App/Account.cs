using System.Net.Http.Json;
using System.Text.Json;

namespace BelraRex.Core.App;

/// <summary>
/// The Patreon account, through the maker's sign-in service: signing in gives an access token
/// (what <see cref="AlphaGate"/> checks) and a refresh token that renews it. The tokens are held
/// for this run; the alpha pass is what outlives it.
/// </summary>
public sealed class Account(RouteFailover? routes = null)
{
    /// <summary>Where a sign-in starts, under the route mount.</summary>
    public const string SignInPath = "v1/account/sign-in";

    /// <summary>Where a refresh token is traded for a new access token.</summary>
    public const string RefreshPath = "v1/account/refresh";

    /// <summary>Shown when the service refused or could not be reached.</summary>
    public const string Unavailable = "Sign-in isn't available right now. Try again later.";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly RouteFailover routes = routes ?? RouteFailover.Default;
    private string? refreshToken;

    /// <summary>Whether this run holds a sign-in.</summary>
    public bool SignedIn => AccessToken is not null;

    /// <summary>The signed access token, or null when not signed in.</summary>
    public string? AccessToken { get; private set; }

    /// <summary>Why the last sign-in or refresh failed, in the user's words; null after a success.</summary>
    public string? Problem { get; private set; }

    /// <summary>Signs in; false with <see cref="Problem"/> set when the service refused.</summary>
    public async Task<bool> SignInAsync(CancellationToken ct = default) =>
        await AskAsync(SignInPath, new { }, ct);

    /// <summary>Renews the access token. A refusal signs out, since the token it renews is no
    /// longer good.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (refreshToken is null) return;
        if (!await AskAsync(RefreshPath, new { refresh_token = refreshToken }, ct))
            (AccessToken, refreshToken) = (null, null);
    }

    private async Task<bool> AskAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient(routes, false) { Timeout = TimeSpan.FromSeconds(30) };
            using var response = await http.PostAsJsonAsync(new Uri(routes.Primary, path), body, Json, ct);
            if (response.IsSuccessStatusCode
                && await response.Content.ReadFromJsonAsync<Tokens>(Json, ct) is { AccessToken: { } access } tokens)
            {
                (AccessToken, refreshToken, Problem) = (access, tokens.RefreshToken ?? refreshToken, null);
                return true;
            }
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or NotSupportedException
                                  || e is OperationCanceledException && !ct.IsCancellationRequested) { }
        Problem = Unavailable;
        return false;
    }

    private sealed record Tokens(string? AccessToken, string? RefreshToken);
}
