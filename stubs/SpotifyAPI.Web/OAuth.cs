// Replacement for SpotifyAPI.Web (not served by any registry here): Spotify sign-in and tokens
// against the Spotify accounts service, with only the members this program calls.
using System.Net.Http.Headers;
using System.Text;

namespace SpotifyAPI.Web;

public static class Scopes
{
    public const string UserLibraryModify = "user-library-modify";
    public const string UserLibraryRead = "user-library-read";
    public const string UserReadCurrentlyPlaying = "user-read-currently-playing";
    public const string UserReadPlaybackState = "user-read-playback-state";
}

/// <summary>
/// The browser's sign-in request: ToUri builds the authorize URL the user opens.
/// </summary>
public class LoginRequest(Uri redirectUri, string clientId, LoginRequest.ResponseType responseType)
{
    public enum ResponseType
    {
        Code
    }

    public ICollection<string>? Scope { get; set; }

    public Uri ToUri()
    {
        var query = $"client_id={Uri.EscapeDataString(clientId)}"
            + $"&response_type={responseType.ToString().ToLowerInvariant()}"
            + $"&redirect_uri={Uri.EscapeDataString(redirectUri.ToString())}";
        if (Scope != null)
        {
            query += $"&scope={Uri.EscapeDataString(string.Join(' ', Scope))}";
        }

        return new Uri($"{OAuthClient.AccountsUri}authorize?{query}");
    }
}

/// <summary>
/// The code the browser brings back to the redirect URI after sign-in.
/// </summary>
public class AuthorizationCodeResponse(string code)
{
    public string Code { get; } = code;
}

public class AuthorizationCodeTokenRequest(string clientId, string clientSecret, string code, Uri redirectUri)
{
    public string ClientId { get; } = clientId;
    public string ClientSecret { get; } = clientSecret;
    public string Code { get; } = code;
    public Uri RedirectUri { get; } = redirectUri;
}

public class AuthorizationCodeRefreshRequest(string clientId, string clientSecret, string refreshToken)
{
    public string ClientId { get; } = clientId;
    public string ClientSecret { get; } = clientSecret;
    public string RefreshToken { get; } = refreshToken;
}

public class AuthorizationCodeTokenResponse
{
    public string AccessToken { get; set; } = "";

    /// <summary>
    /// Empty when the server sends none, as a refresh answer may.
    /// </summary>
    public string RefreshToken { get; set; } = "";

    public string TokenType { get; set; } = "Bearer";

    /// <summary>
    /// Seconds from CreatedAt until the access token expires.
    /// </summary>
    public int ExpiresIn { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public bool IsExpired => CreatedAt.AddSeconds(ExpiresIn) <= DateTime.UtcNow;
}

public class AuthorizationCodeRefreshResponse : AuthorizationCodeTokenResponse
{
}

/// <summary>
/// Asks the accounts service for tokens, signed with the app's client id and secret.
/// </summary>
public class OAuthClient
{
    internal static readonly Uri AccountsUri = new("https://accounts.spotify.com/");

    public Task<AuthorizationCodeTokenResponse> RequestToken(AuthorizationCodeTokenRequest request)
    {
        return RequestToken<AuthorizationCodeTokenResponse>(request.ClientId, request.ClientSecret, new()
        {
            ["grant_type"] = "authorization_code",
            ["code"] = request.Code,
            ["redirect_uri"] = request.RedirectUri.ToString()
        });
    }

    public Task<AuthorizationCodeRefreshResponse> RequestToken(AuthorizationCodeRefreshRequest request)
    {
        return RequestToken<AuthorizationCodeRefreshResponse>(request.ClientId, request.ClientSecret, new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = request.RefreshToken
        });
    }

    private static async Task<T> RequestToken<T>(string clientId, string clientSecret, Dictionary<string, string> form)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(AccountsUri, "api/token"))
        {
            Content = new FormUrlEncodedContent(form)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{clientId}:{clientSecret}")));
        return await SpotifyHttp.Send<T>(request) ?? throw new APIException("The token answer was empty.");
    }
}

/// <summary>
/// Signs each API call with the bearer token, and first refreshes the token once it has expired.
/// </summary>
public class AuthorizationCodeAuthenticator(string clientId, string clientSecret, AuthorizationCodeTokenResponse initialToken)
{
    private AuthorizationCodeTokenResponse _token = initialToken;

    public event EventHandler<AuthorizationCodeTokenResponse>? TokenRefreshed;

    internal async Task Apply(HttpRequestMessage request)
    {
        if (_token.IsExpired)
        {
            var refreshed = await new OAuthClient().RequestToken(
                new AuthorizationCodeRefreshRequest(clientId, clientSecret, _token.RefreshToken));
            if (string.IsNullOrEmpty(refreshed.RefreshToken))
            {
                refreshed.RefreshToken = _token.RefreshToken;
            }

            _token = refreshed;
            TokenRefreshed?.Invoke(this, refreshed);
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token.AccessToken);
    }
}
