/*
 * Serves registered byte arrays over HttpListener on a free loopback port. Tests fill a concurrent
 * route table through Add or AddRedirect while the accept loop runs. Each request is handled on
 * its own task, which records the client headers, honours a bytes Range when the route allows it,
 * and writes the body in 16 KB chunks with an optional delay.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Velritix.Core.Tests;

/// <summary>A small HTTP server on 127.0.0.1 that serves byte arrays, honouring Range when asked.</summary>
public sealed class TestServer : IDisposable
{
    public sealed class Route
    {
        public byte[] Body = Array.Empty<byte>();
        public bool Ranges = true;
        public string? Disposition;
        public string ContentType = "application/octet-stream";
        /// <summary>Pause after every 16 KB written, to make a download slow enough to pause.</summary>
        public int ThrottleMs;
        public string? RedirectTo;
    }

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Route> _routes = new();
    public ConcurrentBag<long> RangeStarts { get; } = new();
    /// <summary>Cookie, Referer and User-Agent of the last request, joined by '|'.</summary>
    public string LastClientHeaders { get; private set; } = string.Empty;
    public string BaseUrl { get; }

    public TestServer()
    {
        // Binding a TcpListener to port 0 lets the system pick a free port, which is then released
        // so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public string Add(string path, byte[] body, bool ranges = true, int throttleMs = 0, string? disposition = null, string contentType = "application/octet-stream")
    {
        _routes["/" + path] = new Route { Body = body, Ranges = ranges, ThrottleMs = throttleMs, Disposition = disposition, ContentType = contentType };
        return $"{BaseUrl}/{path}";
    }

    public void AddRedirect(string path, string target) => _routes["/" + path] = new Route { RedirectTo = target };

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Handled without awaiting, so a throttled response does not hold up the next request.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        var resp = ctx.Response;
        try
        {
            LastClientHeaders = $"{ctx.Request.Headers["Cookie"]}|{ctx.Request.Headers["Referer"]}|{ctx.Request.Headers["User-Agent"]}";
            // AbsolutePath excludes the query, so "/get?id=7" still finds the "/get" route.
            if (!_routes.TryGetValue(ctx.Request.Url!.AbsolutePath, out var route))
            {
                resp.StatusCode = 404;
                resp.Close();
                return;
            }
            if (route.RedirectTo != null)
            {
                resp.Redirect(route.RedirectTo);
                resp.Close();
                return;
            }
            long start = 0, end = route.Body.Length - 1;
            string? range = ctx.Request.Headers["Range"];
            resp.ContentType = route.ContentType;
            resp.Headers["ETag"] = "\"v1\"";
            if (route.Disposition != null) resp.Headers["Content-Disposition"] = route.Disposition;
            if (route.Ranges) resp.Headers["Accept-Ranges"] = "bytes";
            // A Range header is honoured only on routes with Ranges set; otherwise the whole body
            // goes out with the default status 200.
            if (route.Ranges && range != null && range.StartsWith("bytes="))
            {
                // For a 1000-byte body, "bytes=500-" leaves end at 999 and sends Content-Range
                // "bytes 500-999/1000" with 500 bytes; "bytes=500-2000" is clamped to the same
                // end.
                var parts = range[6..].Split('-');
                start = long.Parse(parts[0]);
                if (parts[1].Length > 0) end = Math.Min(end, long.Parse(parts[1]));
                RangeStarts.Add(start);
                resp.StatusCode = 206;
                resp.Headers["Content-Range"] = $"bytes {start}-{end}/{route.Body.Length}";
            }
            resp.ContentLength64 = end - start + 1;
            // Each chunk is at most 16 KB, and the last one takes whatever remains up to end.
            for (long pos = start; pos <= end; pos += 16384)
            {
                int n = (int)Math.Min(16384, end - pos + 1);
                await resp.OutputStream.WriteAsync(route.Body.AsMemory((int)pos, n));
                if (route.ThrottleMs > 0) await Task.Delay(route.ThrottleMs);
            }
            resp.Close();
        }
        catch
        {
            // Any failure, such as a client closing the connection mid-write, aborts the response
            // instead of closing it.
            try { resp.Abort(); } catch { }
        }
    }

    public void Dispose() => _listener.Close();
}
