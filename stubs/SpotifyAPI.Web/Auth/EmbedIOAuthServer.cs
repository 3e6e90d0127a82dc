// Replacement for SpotifyAPI.Web.Auth (not served by any registry here): the local server that
// receives the browser's redirect after Spotify sign-in, on System.Net.HttpListener.
using System.Net;
using System.Text;

namespace SpotifyAPI.Web.Auth;

public class EmbedIOAuthServer(Uri redirectUri, int port)
{
    private HttpListener? _listener;

    public event Func<object, AuthorizationCodeResponse, Task>? AuthorizationCodeReceived;

    /// <summary>
    /// Raised with the error and the state the redirect brought.
    /// </summary>
    public event Func<object, string, string, Task>? ErrorReceived;

    public Task Start()
    {
        _listener = new HttpListener();
        _listener.Prefixes.Add($"{redirectUri.Scheme}://{redirectUri.Host}:{port}/");
        _listener.Start();
        _ = ListenAsync(_listener);
        return Task.CompletedTask;
    }

    public Task Stop()
    {
        _listener?.Close();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Answers each request to the redirect URI with a short page, then raises the matching event.
    /// </summary>
    private async Task ListenAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            if (context.Request.Url?.AbsolutePath != redirectUri.AbsolutePath)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }

            var code = context.Request.QueryString["code"];
            var error = context.Request.QueryString["error"] ?? "no code";
            var page = Encoding.UTF8.GetBytes(code != null
                ? "Spotify is connected. You can close this page."
                : $"Spotify sign-in failed: {error}");
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page);
            context.Response.Close();

            if (code != null)
            {
                await (AuthorizationCodeReceived?.Invoke(this, new AuthorizationCodeResponse(code)) ?? Task.CompletedTask);
            }
            else
            {
                await (ErrorReceived?.Invoke(this, error, context.Request.QueryString["state"] ?? "") ?? Task.CompletedTask);
            }
        }
    }
}
