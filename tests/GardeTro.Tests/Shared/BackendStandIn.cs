using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace GardeTro.Tests;

/// <summary>
/// Runs the backend stand-in (stubs/Backend) inside the test process on a free 127.0.0.1 port;
/// it stays up until the test process ends. Each call starts its own instance and points
/// GARDETRO_SERVER at it, so clients made after the call (ServiceApiClient takes the address when
/// made) talk to it.
/// </summary>
public static class BackendStandIn
{
    /// <summary>Starts it with its own arguments (e.g. "--plugins", dir) and returns its base address.</summary>
    public static async Task<string> StartAsync(params string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        string[] all = ["--urls", url, "--Logging:LogLevel:Default=Warning", .. args];
        var main = Assembly.Load("GardeTro.Stubs.Backend").EntryPoint!;
        _ = Task.Run(() => main.Invoke(null, [all]));

        using var http = new HttpClient();
        for (var tries = 1; ; tries++)
        {
            try { await http.GetAsync(url); break; }
            catch (HttpRequestException) when (tries < 100) { await Task.Delay(100); }
        }
        Environment.SetEnvironmentVariable("GARDETRO_SERVER", url);
        return url;
    }
}
