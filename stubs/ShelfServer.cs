// Stand-in for the shelf server: serves a folder over HTTP on 127.0.0.1, a free port.
using System.Net;
using System.Net.Sockets;

namespace SolviMex.Tests;

/// <summary>
/// Bir klasörü raf olarak sunan test sunucusu.
/// </summary>
public sealed class ShelfServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string BaseUrl { get; }

    public ShelfServer(string root)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = await _listener.GetContextAsync();
                    string file = Path.Combine(root, context.Request.Url!.AbsolutePath.TrimStart('/'));
                    bool found = File.Exists(file);
                    context.Response.StatusCode = found ? 200 : 404;
                    context.Response.Close(found ? File.ReadAllBytes(file) : [], false);
                }
                catch (Exception)
                {
                    // Kesilen bağlantı.
                }
            }
        });
    }

    public void Dispose() => _listener.Close();
}
