/*
 * Runs a named-pipe server on a background task that serves one client at a time. It reads
 * newline-delimited JSON requests, runs each through the controller on the UI dispatcher, and
 * writes one JSON line back per non-blank request. Start and Stop share the cancellation source. A
 * request that fails becomes a failed response, and a pipe error pauses one second before the pipe
 * is created again.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Windows.Threading;

namespace FuelMapTuner.Automation;

/// <summary>
/// Named-pipe server. Each accepted connection sends line-delimited JSON requests; each request is
/// executed on the UI dispatcher and answered with one line of JSON.
/// </summary>
public sealed class AutomationServer
{
    private readonly Dispatcher _dispatcher;
    private CancellationTokenSource? _cts;
    private readonly AutomationController _controller = new();

    public AutomationServer(Dispatcher dispatcher) => _dispatcher = dispatcher;

    /// <summary>Accept loop so agents can connect one after another.</summary>
    public void Start()
    {
        // While a loop is running, a second Start is ignored; after Stop clears the source, Start
        // can run again.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // Cancelling ends both the wait for a connection and a pending read, so the loop exits.
        _cts?.Cancel();
        _cts = null;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream server = new(
                    AutomationProtocol.PipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                // With one server instance allowed, the next client connects only after this
                // stream is disposed and the loop creates it again.
                await server.WaitForConnectionAsync(ct);
                await ServeClientAsync(server, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Transient pipe error: pause, then loop and re-arm. Never crash the host app.
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        using StreamReader reader = new(server);
        using StreamWriter writer = new(server) { AutoFlush = true };

        while (!ct.IsCancellationRequested && server.IsConnected)
        {
            string? line = await reader.ReadLineAsync(ct);
            if (line is null) break; // client closed
            // Blank lines get no response.
            if (string.IsNullOrWhiteSpace(line)) continue;

            AutoResponse response;
            try
            {
                // Bad JSON, or a literal null, still gets a failed response, so the client
                // receives one reply line.
                AutoRequest req = JsonSerializer.Deserialize<AutoRequest>(line, AutomationProtocol.Json)
                                   ?? throw new InvalidOperationException("empty request");
                response = await RunOnUiAsync(req);
            }
            catch (Exception e)
            {
                response = AutoResponse.Fail(e.Message);
            }

            await writer.WriteLineAsync(JsonSerializer.Serialize(response, AutomationProtocol.Json));
        }
    }

    /// <summary>
    /// Unwrap makes the result wait for the controller's whole async run, not just its start on the
    /// UI thread.
    /// </summary>
    private Task<AutoResponse> RunOnUiAsync(AutoRequest req) =>
        _dispatcher.InvokeAsync(() => _controller.ExecuteAsync(req)).Task.Unwrap();
}
