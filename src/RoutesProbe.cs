using System.Net.Sockets;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Checks whether the pyRevit Routes server is accepting connections.
///
/// This one test covers a missing install, a disabled `active` flag, and a Revit session
/// that has not loaded the extension yet.
/// </summary>
internal static class RoutesProbe
{
    public const string Host = "127.0.0.1";
    public const int Port = 48884;

    public static bool IsListening(int timeoutMs = 1500)
    {
        try
        {
            using var client = new TcpClient();
            // Wait timing out leaves the connect running until the client is disposed; the result
            // is simply false.
            return client.ConnectAsync(Host, Port).Wait(timeoutMs) && client.Connected;
        }
        catch
        {
            return false;
        }
    }
}
