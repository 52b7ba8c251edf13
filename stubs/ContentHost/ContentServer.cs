// Stand-in for the content host (a server that cannot be had here): serves a published release on
// 127.0.0.1, with range requests, so the launcher's downloader can resume.
using System.Net;
using System.Net.Sockets;

namespace DalvaFen.Stubs.ContentHost;

public sealed class ContentServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;
    private readonly Task _loop;

    /// <param name="port">The port, or 0 for a free one.</param>
    public ContentServer(string root, int port = 0)
    {
        _root = Path.GetFullPath(root);
        Port = port != 0 ? port : FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public int Port { get; }

    public Uri Address => new($"http://127.0.0.1:{Port}/");

    public void Dispose()
    {
        _listener.Close();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            var segments = relative.Split('/');
            var path = Path.GetFullPath(Path.Combine(_root, relative));
            // Nothing outside the release, and nothing hidden such as the signing key.
            if (segments.Any(s => s.Length == 0 || s.StartsWith('.')) || !path.StartsWith(_root + Path.DirectorySeparatorChar)
                || !File.Exists(path) || Path.GetFileName(path) == "launcher.json")
            {
                response.StatusCode = 404;
                return;
            }

            var bytes = await File.ReadAllBytesAsync(path);
            long from = 0;
            if (context.Request.Headers["Range"] is { } range && range.StartsWith("bytes=") && range.EndsWith('-')
                && long.TryParse(range[6..^1], out var start) && start < bytes.Length)
            {
                from = start;
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
            }

            response.ContentLength64 = bytes.Length - from;
            await response.OutputStream.WriteAsync(bytes.AsMemory((int)from));
        }
        catch (Exception e) when (e is HttpListenerException or IOException)
        {
            // The client went away.
        }
        finally
        {
            try
            {
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
            }
        }
    }
}
