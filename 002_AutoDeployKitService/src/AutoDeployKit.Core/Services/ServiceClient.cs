using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using AutoDeployKit.Shared;

namespace AutoDeployKit.Services;

/// <summary>
/// Thrown when the service answered but refused or failed. <see cref="Code"/> is the error code the
/// service put on the wire.
/// </summary>
public sealed class ServiceCallException : Exception
{
    public ServiceCallException(string code, string message) : base(message) => Code = code;

    public string Code { get; }
    public bool IsAccessDenied => Code == "access_denied";
}

/// <summary>
/// The one GUI → service connection over a named pipe.
///
/// The connection is opened once and reused for every call of the session; calls are serialized.
/// </summary>
public sealed class ServiceClient : IDisposable
{
    /// <summary>
    /// A single process-wide connection. Every caller shares it through the gate.
    /// </summary>
    public static ServiceClient Instance { get; } = new();

    /// <summary>
    /// Allows one call at a time, so one call's request and reply are never interleaved with
    /// another's on the shared pipe.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private NamedPipeClientStream? _pipe;

    /// Verdict of the last Hello, or null when the service could not be reached at all.
    public HelloResult? Hello { get; private set; }

    /// <summary>
    /// A service that answered but refused the caller still counts as not connected.
    /// </summary>
    public bool IsConnected => Hello is { CallerAllowed: true };

    /// True when no AutoDeployKitService entry could be opened in the SCM, so the process serving
    /// the pipe could not be checked against it.
    public bool ServerIsNotWindowsService { get; private set; }

    /// Why the last connection attempt failed, for the offline banner.
    public string? LastError { get; private set; }

    /// Connect and say hello. Cheap to call; reuses an existing connection.
    public bool TryConnect(int timeoutMs = 1500)
    {
        try
        {
            Hello = Call<HelloResult>("hello", null, timeoutMs);
            // A refused hello still returns true because the service answered. IsConnected stays
            // false and LastError carries the refusal reason.
            LastError = Hello.CallerAllowed ? null : Hello.DeniedReason;
            return true;
        }
        catch (Exception ex)
        {
            Hello = null;
            LastError = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Runs the blocking call on the thread pool. The gate still serializes it with every other
    /// call.
    /// </summary>
    public Task<T> CallAsync<T>(string op, object? args = null)
        => Task.Run(() => Call<T>(op, args));

    public T Call<T>(string op, object? args = null, int connectTimeoutMs = 3000)
    {
        // Blocks, with no timeout, until any running call finishes.
        _gate.Wait();
        try
        {
            // At most two attempts. A pipe error on the first attempt drops the pipe and retries
            // on a fresh connection; on the second attempt it propagates. A ServiceCallException
            // is never retried.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var pipe = EnsurePipe(connectTimeoutMs);
                    var request = new PipeRequest
                    {
                        Op = op,
                        Args = args is null
                            ? null
                            : JsonSerializer.SerializeToElement(args, args.GetType(), PipeProtocol.Json),
                    };

                    PipeProtocol.WriteAsync(pipe, request, CancellationToken.None).GetAwaiter().GetResult();
                    var raw = PipeProtocol.ReadAsync(pipe, CancellationToken.None).GetAwaiter().GetResult()
                              ?? throw new IOException("AutoDeployKit Service closed the connection.");
                    var response = JsonSerializer.Deserialize<PipeResponse>(raw, PipeProtocol.Json)
                                   ?? throw new IOException("Empty reply from AutoDeployKit Service.");

                    if (!response.Ok)
                        throw new ServiceCallException(response.Code ?? "error",
                            response.Error ?? "AutoDeployKit Service reported an error.");

                    // A bool call whose reply carries no data counts as success. Any other type
                    // with no data gives default.
                    return typeof(T) == typeof(bool) && response.Data is null
                        ? (T)(object)true
                        : response.Data is { } data
                            ? JsonSerializer.Deserialize<T>(data, PipeProtocol.Json)!
                            : default!;
                }
                catch (Exception ex) when ((ex is IOException or ObjectDisposedException or InvalidOperationException)
                                           && attempt == 0)
                {
                    Drop();   // stale pipe — reconnect once
                }
                catch (TimeoutException)
                {
                    Drop();
                    // A connect timeout is not in the retry filter, so it is reported as offline
                    // at once.
                    throw new ServiceCallException("offline", "AutoDeployKit Service is not running on this PC.");
                }
            }
        }
        finally { _gate.Release();}
    }

    private NamedPipeClientStream EnsurePipe(int timeoutMs)
    {
        // Reused while connected. Otherwise any old pipe is disposed and a new one is opened.
        if (_pipe is { IsConnected: true }) return _pipe;

        Drop();
        // Identification lets the server learn who the caller is without being able to act as the
        // caller.
        var pipe = new NamedPipeClientStream(
            ".", PipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        try
        {
            pipe.Connect(timeoutMs);
            // The server is verified before the pipe is stored, so a pipe served by the wrong
            // process is never kept in _pipe.
            VerifyServer(pipe);
        }
        catch
        {
            // Whether connect or verification failed, the handle is disposed before rethrowing.
            pipe.Dispose();
            throw;
        }
        _pipe = pipe;
        return pipe;
    }

    /// <summary>
    /// Make sure what answered the pipe is actually the service.
    ///
    /// ACL checks only keep the wrong process off the pipe — they do not stop another process from
    /// claiming the pipe name and answering as if it were the service. Checking that the pipe's server
    /// process is the process of the SCM entry named AutoDeployKitService pins the answer to the
    /// genuine service. When that entry cannot be found the check is skipped and
    /// <see cref="ServerIsNotWindowsService"/> is set.
    ///
    /// Costs one local SCM query per new connection, not per call.
    /// </summary>
    private void VerifyServer(NamedPipeClientStream pipe)
    {
        uint? pid = ServicePid();
        if (pid is null)
        {
            // Not installed (or visible) as a Windows service; flagged for the offline surface.
            ServerIsNotWindowsService = true;
            return;
        }
        ServerIsNotWindowsService = false;

        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint serverPid))
            throw new IOException("Could not check which process serves the AutoDeployKit pipe.");
        // A pid of 0 from an unreadable status never matches a serving process, so the pipe is
        // refused.
        if (pid.Value != serverPid)
            throw new ServiceCallException("error",
                $"The AutoDeployKit pipe is served by process {serverPid}, not by AutoDeployKit Service (process {pid}). The connection was refused for safety.");
    }

    /// <summary>
    /// The service's PID straight from the SCM.
    ///
    /// Returns null when the SCM or the service entry cannot be opened (for instance when the service
    /// is not installed), and 0 when the entry's status cannot be read, so that the PID check then
    /// refuses the pipe.
    /// </summary>
    public static uint? ServicePid()
    {
        IntPtr scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero) return null;
        try
        {
            IntPtr svc = OpenService(scm, "AutoDeployKitService", SERVICE_QUERY_STATUS);
            if (svc == IntPtr.Zero) return null;
            try
            {
                // SERVICE_STATUS_PROCESS is nine 4-byte fields. The process id is the eighth, at
                // offset 7 × 4 = 28.
                var buffer = new byte[36];   // SERVICE_STATUS_PROCESS: process id at byte 28
                int needed;
                if (!QueryServiceStatusEx(svc, SC_STATUS_PROCESS_INFO, buffer, buffer.Length, out needed))
                    return 0;

                // A stopped service reports process id 0, which then fails the PID check.
                return BitConverter.ToUInt32(buffer, 28);
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    /// <summary>
    /// SC_STATUS_PROCESS_INFO is the only info level QueryServiceStatusEx accepts.
    /// </summary>
    private const int SC_STATUS_PROCESS_INFO = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint processId);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machine, string? db, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr svc, int level, byte[] buffer, int size, out int needed);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr h);

    private void Drop()
    {
        // Dispose errors are swallowed so that dropping a broken pipe never throws out of the
        // retry path.
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
    }

    public void Dispose() => Drop();
}
