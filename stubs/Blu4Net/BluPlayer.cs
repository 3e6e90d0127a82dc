// Replacement for the Blu4Net library (not served by any registry here): a BluOS player driven
// through its HTTP API, with only the members this program calls.
using System.Globalization;
using System.Reactive.Linq;
using System.Xml.Linq;

namespace Blu4Net;

public class BluPlayer
{
    /// <summary>
    /// Seconds the player may hold a long-polling request before it answers with the same etag.
    /// </summary>
    private const int LongPollSeconds = 60;

    private readonly HttpClient _client;

    private BluPlayer(HttpClient client, string name)
    {
        _client = client;
        Name = name;
        VolumeChanges = Observable.Create<Volume>(async (observer, cancellation) =>
        {
            var (_, etag) = await ReadVolume("Volume", cancellation);
            while (!cancellation.IsCancellationRequested)
            {
                var (volume, newEtag) = await ReadVolume(
                    $"Volume?timeout={LongPollSeconds}&etag={Uri.EscapeDataString(etag)}", cancellation);
                if (newEtag != etag)
                {
                    etag = newEtag;
                    observer.OnNext(volume);
                }
            }
        });
    }

    public string Name { get; }

    /// <summary>
    /// Each volume change after the subscription starts, read by long polling; disposing the
    /// subscription stops it, and a failed request ends it with OnError.
    /// </summary>
    public IObservable<Volume> VolumeChanges { get; }

    public static async Task<BluPlayer> Connect(Uri endpoint, CultureInfo culture)
    {
        var client = new HttpClient { BaseAddress = endpoint };
        client.DefaultRequestHeaders.AcceptLanguage.ParseAdd(culture.Name);
        var status = XElement.Parse(await client.GetStringAsync("SyncStatus"));
        return new BluPlayer(client, (string?)status.Attribute("name") ?? endpoint.Host);
    }

    public async Task<Volume> GetVolume()
    {
        return (await ReadVolume("Volume", CancellationToken.None)).Volume;
    }

    /// <summary>
    /// Moves the level by the given decibels (positive is louder) and returns the new volume.
    /// </summary>
    public async Task<Volume> AdjustVolumeDb(double delta)
    {
        var query = $"Volume?db={delta.ToString(CultureInfo.InvariantCulture)}";
        return (await ReadVolume(query, CancellationToken.None)).Volume;
    }

    private async Task<(Volume Volume, string Etag)> ReadVolume(string query, CancellationToken cancellation)
    {
        var volume = XElement.Parse(await _client.GetStringAsync(query, cancellation));
        return (new Volume(
            int.Parse(volume.Value, CultureInfo.InvariantCulture),
            double.Parse((string?)volume.Attribute("db") ?? "0", CultureInfo.InvariantCulture)),
            (string?)volume.Attribute("etag") ?? "");
    }
}
