// Stand-in for the FuelMapTuner licence server, which can't be had here. It listens on a free
// loopback port, serves the routes LicenseApiClient calls (POST v1/activate, v1/refresh,
// v1/deactivate) and always refuses, with the error bodies the client maps: invalid_key for
// activation, activation_not_found for refresh and release. It never issues a token.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FuelMapTuner.Stubs;

public sealed class LicenseServerStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serving;

    public LicenseServerStub()
    {
        // Ask the OS for a free port, then listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _serving = Task.Run(ServeAsync);
    }

    /// <summary>The protocol root to hand to LicenseApiClient.</summary>
    public string BaseUrl { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped

            var (status, code, message) = context.Request.Url?.AbsolutePath.TrimEnd('/') switch
            {
                "/v1/activate" => (403, "invalid_key", "That licence key isn't recognised."),
                "/v1/refresh" => (404, "activation_not_found", "This activation isn't known."),
                "/v1/deactivate" => (404, "activation_not_found", "This activation isn't known."),
                _ => (404, "not_found", "No such route."),
            };
            var body = Encoding.UTF8.GetBytes(
                $"{{\"error\":\"{code}\",\"message\":\"{message}\"}}");
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (Exception) { } // client went away
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _serving.Wait(TimeSpan.FromSeconds(5)); } catch (Exception) { }
    }
}
