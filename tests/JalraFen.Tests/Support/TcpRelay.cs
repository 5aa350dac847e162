using System.Net;
using System.Net.Sockets;

namespace JalraFen.Tests.Support;

/// <summary>
/// A loopback relay to the server stand-in that a test can cut and restore, as a network that drops:
/// the program talks to <see cref="Address"/>, and the stand-in keeps its data meanwhile.
/// </summary>
public sealed class TcpRelay : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly Uri target;
    private readonly List<TcpClient> open = [];
    private bool down;

    public TcpRelay(Uri target)
    {
        this.target = target;
        listener.Start();
        Address = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        _ = AcceptAsync();
    }

    public Uri Address { get; }

    /// <summary>While true, open connections are dropped and new ones are closed at once.</summary>
    public bool Down
    {
        get => down;
        set
        {
            down = value;
            lock (open)
            {
                open.ForEach(c => c.Dispose());
                open.Clear();
            }
        }
    }

    public void Dispose()
    {
        listener.Stop();
        Down = true;
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }
            if (down)
            {
                client.Dispose();
                continue;
            }
            _ = RelayAsync(client);
        }
    }

    private async Task RelayAsync(TcpClient client)
    {
        var server = new TcpClient();
        lock (open)
        {
            open.Add(client);
            open.Add(server);
        }
        try
        {
            await server.ConnectAsync(target.Host, target.Port);
            var (a, b) = (client.GetStream(), server.GetStream());
            await Task.WhenAny(a.CopyToAsync(b), b.CopyToAsync(a));
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
        finally
        {
            client.Dispose();
            server.Dispose();
        }
    }
}
