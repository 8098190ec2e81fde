/*
 * Serves the local request pipe. The listener loop creates one pipe instance, waits for a client,
 * hands the connected stream to a background ServeAsync task, and then creates the next instance
 * at once, so several clients are served in parallel. Each connection reads one framed request at
 * a time, identifies the caller on its first request, passes the deserialized request to the
 * shared RequestHandler, and writes the response back. It stays open until the client leaves, the
 * service stops, or ten minutes pass with no request.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoDeployKit.Shared;
using Microsoft.Extensions.Hosting;

namespace AutoDeployKit.ServiceHost;

/// <summary>
/// Accepts named-pipe connections and serves them, many at once. The pipe accepts local connections only, so
/// "localhost only" is a property of the channel, not a check the service has to remember to make.
/// </summary>
public sealed class PipeServer : BackgroundService
{
    /// <summary>
    /// Caps the open instances of the pipe name. Once this many exist, creating another fails, and
    /// the loop logs the error, waits a second and tries again.
    /// </summary>
    private const int MaxInstances = 16;

    private readonly RequestHandler _handler;

    public PipeServer(RequestHandler handler) => _handler = handler;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ServiceLog.Info("Listening on \\\\.\\pipe\\AutoDeployKit.Service.v2 (local only).");

        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = Create();
                await pipe.WaitForConnectionAsync(stoppingToken);
                // Clearing pipe hands ownership to ServeAsync, so the catch below cannot dispose a
                // stream that is already being served.
                var connected = pipe;
                pipe = null;
                // Not awaited, so the loop can start accepting the next client right away.
                // ServeAsync catches its own errors, so nothing from this task goes unobserved.
                _ = Task.Run(() => ServeAsync(connected, stoppingToken), stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                ServiceLog.Error("Pipe listener error", ex);
                pipe?.Dispose();
                // The delay stops a tight retry loop when Create keeps failing. Cancellation
                // during the wait ends the listener.
                try { await Task.Delay(1000, stoppingToken); } catch (OperationCanceledException) { break; }
            }
        }
    }

    private static NamedPipeServerStream Create()
    {
        try
        {
            return NamedPipeServerStreamAcl.Create(
                PipeProtocol.PipeName, PipeDirection.InOut, MaxInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536,
                AccessControl.BuildPipeSecurity());
        }
        catch (Exception ex) when (Program.TestMode)
        {
            // A plain current-user pipe still only accepts local connections; never used without --test-mode.
            ServiceLog.Warn("Pipe ACL not applied (test mode): " + ex.Message);
            return new NamedPipeServerStream(PipeProtocol.PipeName, PipeDirection.InOut, MaxInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            CallerInfo? caller = null;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // A new linked source is made for each request, so the ten-minute timer
                    // restarts after every reply. Service shutdown still cancels it at once.
                    cts.CancelAfter(TimeSpan.FromMinutes(10)); // a connection may idle between requests, not forever
                    var payload = await PipeProtocol.ReadAsync(pipe, cts.Token);
                    if (payload == null) return; // disconnected (or idled out)

                    // Identified only once, on the first request, and reused for the rest of the
                    // connection.
                    caller ??= AccessControl.Identify(pipe);

                    PipeResponse response;
                    try
                    {
                        // A payload of JSON null deserializes to null and becomes an empty
                        // PipeRequest, which the handler then answers.
                        var request = JsonSerializer.Deserialize<PipeRequest>(payload, PipeProtocol.Json) ?? new PipeRequest();
                        response = await _handler.HandleAsync(request, caller);
                    }
                    catch (JsonException ex)
                    {
                        // Malformed JSON gets an "invalid" reply and the connection stays open.
                        // Any other exception from the handler ends the connection through the
                        // outer catch.
                        response = new PipeResponse { Ok = false, Code = "invalid", Error = "Bad request: " + ex.Message };
                    }

                    // The write uses the service token, not the idle timer.
                    await PipeProtocol.WriteAsync(pipe, response, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { /* client went away */ }
            catch (Exception ex)
            {
                ServiceLog.Error("Pipe client error", ex);
            }
        }
    }
}
