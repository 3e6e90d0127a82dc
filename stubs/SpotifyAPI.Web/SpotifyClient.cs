// Replacement for SpotifyAPI.Web (not served by any registry here): the Spotify Web API calls
// this program makes, over System.Net.Http and System.Text.Json.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SpotifyAPI.Web;

/// <summary>
/// The status of the answer an APIException came from.
/// </summary>
public interface IResponse
{
    HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Thrown for a non-2xx answer, with the server's message and the answer's status.
/// </summary>
public class APIException(string message, IResponse? response = null) : Exception(message)
{
    public IResponse? Response { get; } = response;
}

internal record SpotifyResponse(HttpStatusCode StatusCode) : IResponse;

public class SpotifyClientConfig
{
    private SpotifyClientConfig(AuthorizationCodeAuthenticator? authenticator)
    {
        Authenticator = authenticator;
    }

    internal AuthorizationCodeAuthenticator? Authenticator { get; }

    public static SpotifyClientConfig CreateDefault() => new(null);

    public SpotifyClientConfig WithAuthenticator(AuthorizationCodeAuthenticator authenticator) => new(authenticator);
}

public class SpotifyClient
{
    public SpotifyClient(SpotifyClientConfig config)
    {
        var api = new ApiConnector(config.Authenticator);
        UserProfile = new UserProfileClient(api);
        Player = new PlayerClient(api);
        Library = new LibraryClient(api);
    }

    public UserProfileClient UserProfile { get; }
    public PlayerClient Player { get; }
    public LibraryClient Library { get; }
}

public class UserProfileClient
{
    private readonly ApiConnector _api;

    internal UserProfileClient(ApiConnector api) => _api = api;

    public async Task<PrivateUser> Current()
    {
        return await _api.Send<PrivateUser>(HttpMethod.Get, "me") ?? new PrivateUser();
    }
}

public class PlayerClient
{
    private readonly ApiConnector _api;

    internal PlayerClient(ApiConnector api) => _api = api;

    /// <summary>
    /// Null when nothing is playing (the API answers 204).
    /// </summary>
    public Task<CurrentlyPlaying?> GetCurrentlyPlaying(PlayerCurrentlyPlayingRequest request)
    {
        return _api.Send<CurrentlyPlaying>(
            HttpMethod.Get, $"me/player/currently-playing?additional_types={request.AdditionalTypesParam}");
    }
}

public class LibraryClient
{
    private readonly ApiConnector _api;

    internal LibraryClient(ApiConnector api) => _api = api;

    /// <summary>
    /// One flag per id, in the order of the ids: whether that track is in the user's library.
    /// </summary>
    public async Task<List<bool>> CheckTracks(LibraryCheckTracksRequest request)
    {
        return await _api.Send<List<bool>>(HttpMethod.Get, $"me/tracks/contains?ids={request.IdsParam}") ?? [];
    }

    public async Task<bool> SaveTracks(LibrarySaveTracksRequest request)
    {
        await _api.Send<JsonElement>(HttpMethod.Put, $"me/tracks?ids={request.IdsParam}");
        return true;
    }
}

public class PlayerCurrentlyPlayingRequest(PlayerCurrentlyPlayingRequest.AdditionalTypes additionalTypes)
{
    [Flags]
    public enum AdditionalTypes
    {
        Track = 1,
        Episode = 2
    }

    /// <summary>
    /// The flags as the API's additional_types value, e.g. "track,episode".
    /// </summary>
    public string AdditionalTypesParam { get; } = string.Join(',',
        new[] { AdditionalTypes.Track, AdditionalTypes.Episode }
            .Where(type => additionalTypes.HasFlag(type))
            .Select(type => type.ToString().ToLowerInvariant()));
}

public class LibraryCheckTracksRequest(IList<string> ids)
{
    public string IdsParam { get; } = string.Join(',', ids.Select(Uri.EscapeDataString));
}

public class LibrarySaveTracksRequest(IList<string> ids)
{
    public string IdsParam { get; } = string.Join(',', ids.Select(Uri.EscapeDataString));
}

public class PrivateUser
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public class CurrentlyPlaying
{
    public bool IsPlaying { get; set; }

    /// <summary>
    /// A FullTrack when a track plays; null for other kinds of item.
    /// </summary>
    [JsonConverter(typeof(PlayableItemConverter))]
    public IPlayableItem? Item { get; set; }
}

public interface IPlayableItem
{
}

public class FullTrack : IPlayableItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<SimpleArtist> Artists { get; set; } = [];
    public SimpleAlbum Album { get; set; } = new();
}

public class SimpleArtist
{
    public string Name { get; set; } = "";
}

public class SimpleAlbum
{
    public string Name { get; set; } = "";
    public List<Image> Images { get; set; } = [];
}

public class Image
{
    public string Url { get; set; } = "";
}

internal sealed class PlayableItemConverter : JsonConverter<IPlayableItem>
{
    public override IPlayableItem? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var item = JsonDocument.ParseValue(ref reader);
        return item.RootElement.TryGetProperty("type", out var type) && type.GetString() == "track"
            ? item.RootElement.Deserialize<FullTrack>(options)
            : null;
    }

    public override void Write(Utf8JsonWriter writer, IPlayableItem value, JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Sends Web API calls, each signed by the authenticator, under https://api.spotify.com/v1/.
/// </summary>
internal class ApiConnector(AuthorizationCodeAuthenticator? authenticator)
{
    private static readonly Uri ApiUri = new("https://api.spotify.com/v1/");

    internal async Task<T?> Send<T>(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, new Uri(ApiUri, path));
        if (authenticator != null)
        {
            await authenticator.Apply(request);
        }

        return await SpotifyHttp.Send<T>(request);
    }
}

internal static class SpotifyHttp
{
    private static readonly HttpClient Client = new();
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>
    /// Reads the JSON answer as T, default for an empty one (204); a non-2xx answer throws
    /// APIException with the server's message.
    /// </summary>
    internal static async Task<T?> Send<T>(HttpRequestMessage request)
    {
        using var response = await Client.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new APIException(ErrorMessage(body) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}",
                new SpotifyResponse(response.StatusCode));
        }

        return response.StatusCode == HttpStatusCode.NoContent || body.Length == 0
            ? default
            : JsonSerializer.Deserialize<T>(body, Json);
    }

    /// <summary>
    /// The Web API sends {error:{status, message}}, the accounts service {error, error_description}.
    /// </summary>
    private static string? ErrorMessage(string body)
    {
        try
        {
            var answer = JsonNode.Parse(body);
            var error = answer?["error"];
            return error?.GetValueKind() == JsonValueKind.Object
                ? error["message"]?.GetValue<string>()
                : answer?["error_description"]?.GetValue<string>() ?? error?.GetValue<string>();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
