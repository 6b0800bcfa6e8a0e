/*
 * Stands up a throwaway HTTP server on a free loopback port so client code can be tested against
 * scripted replies. Tests queue replies per path with Reply before making calls, and read Requests
 * afterwards to check what was sent. A background loop records every request, then answers it,
 * until Dispose stops the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TorvaRix.ServerGuard.Tests;

/// <summary>
/// The central API answered on loopback: each request takes the next queued reply for its path
/// after "server-guard/", or 204 when none is queued.
/// </summary>
internal sealed class LocalCentral : IDisposable
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, ConcurrentQueue<(int Status, string? Body)>> _replies = new();
    private readonly ConcurrentQueue<(string Method, string Path, string Body, string? DeviceId, string? Authorization)> _requests = new();

    public LocalCentral()
    {
        // Binding port 0 makes the OS pick a free port; the probe is stopped so HttpListener can
        // claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Fire-and-forget: the loop runs until the listener stops and is never awaited.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    /// <summary>
    /// Copies the queue into a new list, so callers get a snapshot that later requests do not
    /// change.
    /// </summary>
    public IReadOnlyList<(string Method, string Path, string Body, string? DeviceId, string? Authorization)> Requests => [.. _requests];

    /// <summary>
    /// Replies for one path are served first-in first-out, each used once; bodies use web JSON
    /// defaults (camelCase names).
    /// </summary>
    public void Reply(string path, int status, object? body = null)
        => _replies.GetOrAdd(path, _ => new()).Enqueue((status, body is null ? null : JsonSerializer.Serialize(body, Web)));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            var path = context.Request.Url!.AbsolutePath;
            // The request is logged before any reply is picked, so calls answered with the default
            // 204 are recorded too.
            using (var reader = new StreamReader(context.Request.InputStream))
                _requests.Enqueue((context.Request.HttpMethod, path, await reader.ReadToEndAsync(), context.Request.Headers["X-Device-Id"], context.Request.Headers["Authorization"]));
            // For example "/api/server-guard/heartbeat" gives the key "heartbeat".
            var key = path[(path.IndexOf("server-guard/", StringComparison.Ordinal) + "server-guard/".Length)..];
            var (status, body) = _replies.TryGetValue(key, out var queue) && queue.TryDequeue(out var reply) ? reply : (204, null);
            context.Response.StatusCode = status;
            if (body is not null)
            {
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            }
            // Closing the response sends it to the client.
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Stopping first unblocks the pending GetContextAsync, letting the serve loop exit through
        // its catch.
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
