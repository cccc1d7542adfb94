/*
 * Runs a loopback HTTP listener for tests. The constructor finds a free port, starts listening and
 * launches a background loop. Tests queue replies with Reply or ReplyBytes before making calls.
 * The loop records each incoming request in Requests, then answers it with the next queued reply,
 * first in first out. Dispose closes the listener, which ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VeldaLia.Tests.Client;

/// <summary>
/// A loopback HTTP server (127.0.0.1) answering each request with the next queued reply and
/// recording what came in.
/// </summary>
internal sealed class LocalHttp : IDisposable
{
    public sealed record Seen(string Method, string Path, string? Authorization, string Body);

    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<Action<HttpListenerResponse>> _replies = new();
    public ConcurrentQueue<Seen> Requests { get; } = new();
    public string BaseUrl { get; }

    public LocalHttp()
    {
        // Binding to port 0 lets the OS pick a free port, which is read and then released for
        // HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The loop is fire-and-forget and runs for as long as the listener listens.
        _ = Task.Run(LoopAsync);
    }

    public LocalHttp Reply(int status, string body = "{}", string? retryAfter = null)
    {
        _replies.Enqueue(r =>
        {
            r.StatusCode = status;
            if (retryAfter is not null) r.Headers["Retry-After"] = retryAfter;
            var bytes = Encoding.UTF8.GetBytes(body);
            r.ContentType = "application/json";
            r.OutputStream.Write(bytes);
        });
        return this;
    }

    public LocalHttp ReplyBytes(byte[] body)
    {
        // Status stays at the listener's default and no content type is set, which suits raw
        // installer bytes.
        _replies.Enqueue(r => r.OutputStream.Write(body));
        return this;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, and that is how the loop stops.
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(ctx.Request.InputStream);
            // The request is recorded before it is answered, so it is already in Requests when the
            // client sees the reply.
            Requests.Enqueue(new Seen(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath,
                ctx.Request.Headers["Authorization"], await reader.ReadToEndAsync()));
            // A request with no queued reply gets a 500 with an empty body, which makes an
            // unexpected extra call fail visibly.
            if (_replies.TryDequeue(out var reply)) reply(ctx.Response);
            else ctx.Response.StatusCode = 500;
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
