// Stand-in for a BluOS amplifier (a device), for trying the program and for the tests: serves
// /SyncStatus and /Volume (read, change by db=, long poll with etag) on 127.0.0.1 on a free port
// and advertises _musc._tcp by mDNS under its name.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Makaretu.Dns;

namespace BluOSPlayer;

public sealed class StandInPlayer : IDisposable
{
    private const double MinDb = -80;
    private const double MaxDb = 0;

    private readonly object _gate = new();
    private readonly HttpListener _listener = new();
    private readonly MulticastService _mdns = new();
    private readonly ServiceDiscovery _discovery;
    private double _db = -30;
    private int _etag = 1;
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public StandInPlayer(string name)
    {
        Name = name;
        var port = FreePort();
        Endpoint = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Endpoint.ToString());
        _listener.Start();
        _ = ServeAsync();

        _discovery = new ServiceDiscovery(_mdns);
        _discovery.Advertise(new ServiceProfile(name, "_musc._tcp", (ushort)port, [IPAddress.Loopback]));
        _mdns.Start();
    }

    public string Name { get; }

    public Uri Endpoint { get; }

    /// <summary>
    /// The level in dB; the percentage is worked out from it over MinDb to MaxDb.
    /// </summary>
    public double Decibel
    {
        get { lock (_gate) return _db; }
    }

    public void Dispose()
    {
        _discovery.Dispose();
        _mdns.Dispose();
        _listener.Close();
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = AnswerAsync(context);
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        string body;
        switch (context.Request.Url?.AbsolutePath)
        {
            case "/SyncStatus":
                body = $"<SyncStatus name=\"{System.Security.SecurityElement.Escape(Name)}\" brand=\"Stand-in\" model=\"BluOSPlayer\"></SyncStatus>";
                break;
            case "/Volume":
                if (query["db"] is { } delta)
                {
                    ChangeLevel(double.Parse(delta, CultureInfo.InvariantCulture));
                }
                else if (query["timeout"] is { } timeout && query["etag"] is { } etag)
                {
                    await WaitForChange(etag, TimeSpan.FromSeconds(int.Parse(timeout, CultureInfo.InvariantCulture)));
                }

                body = VolumeXml();
                break;
            default:
                context.Response.StatusCode = 404;
                body = "";
                break;
        }

        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.ContentType = "text/xml; charset=utf-8";
        try
        {
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
        catch (Exception) when (!_listener.IsListening)
        {
        }
    }

    private void ChangeLevel(double delta)
    {
        lock (_gate)
        {
            _db = Math.Clamp(_db + delta, MinDb, MaxDb);
            _etag++;
            _changed.TrySetResult();
            _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    private async Task WaitForChange(string etag, TimeSpan timeout)
    {
        Task changed;
        lock (_gate)
        {
            if (etag != _etag.ToString(CultureInfo.InvariantCulture))
            {
                return;
            }

            changed = _changed.Task;
        }

        await Task.WhenAny(changed, Task.Delay(timeout));
    }

    private string VolumeXml()
    {
        lock (_gate)
        {
            var percentage = (int)Math.Round((_db - MinDb) / (MaxDb - MinDb) * 100);
            return string.Format(CultureInfo.InvariantCulture,
                "<volume db=\"{0}\" mute=\"0\" etag=\"{1}\">{2}</volume>", _db, _etag, percentage);
        }
    }
}
