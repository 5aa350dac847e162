using System.Net;
using System.Net.Sockets;

namespace JalraFen.Tests.Desktop;

/// <summary>Test helper: free loopback ports, and a network to the server stand-in that a test can cut.</summary>
internal sealed class TestNetwork
{
    /// <summary>While true, connecting to the server fails as it does for an unreachable host.</summary>
    public bool Down { get; set; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A handler that opens a new connection for each request, so a cut takes effect at once.</summary>
    public SocketsHttpHandler Handler() => new()
    {
        PooledConnectionLifetime = TimeSpan.Zero,
        ConnectCallback = async (context, cancellationToken) =>
        {
            if (Down)
            {
                throw new HttpRequestException("Réseau coupé.");
            }
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
            return new NetworkStream(socket, ownsSocket: true);
        },
    };
}
