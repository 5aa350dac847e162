/*
 * Gets a loopback TCP port the system reports as free by binding port 0, reading the port it chose
 * and releasing it.
 */
using System.Net;
using System.Net.Sockets;

namespace JalraFen.Tests.Desktop;

/// <summary>Test helper: free loopback ports.</summary>
internal static class TestNetwork
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
