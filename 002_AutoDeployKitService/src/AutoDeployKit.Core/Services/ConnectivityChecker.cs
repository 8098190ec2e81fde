/*
 * Checks that a deployment target can be reached before any remote work starts, and throws a
 * DeploymentException with status ConnectionFailed and a message naming the cause if it can't.
 * Verify takes a literal IP as given or resolves the host name through DNS, then picks one
 * address. It probes TCP 445 and TCP 135 and sends a ping, all at the same time. It returns
 * quietly only when both ports accept a connection; the ping result only decides which message is
 * used.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// Quick pre-flight checks so we can give a precise error ("does not answer on TCP 445") instead of a slow,
/// generic RPC timeout deep inside ADMIN$ / WMI.
/// </summary>
internal static class ConnectivityChecker
{
    /// <summary>
    /// Limits each TCP connect attempt and is quoted in the error messages; the ping uses its own
    /// 2000 ms limit.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    public static void Verify(string host, DeploymentLogger log, CancellationToken ct)
    {
        IPAddress[] addresses;
        if (IPAddress.TryParse(host, out var literal))
        {
            addresses = new[] { literal };
        }
        else
        {
            log.Info($"Resolving {host} ...");
            // Any resolver exception is turned into an empty array, so a lookup failure and an
            // empty result give the same error.
            try { addresses = Dns.GetHostAddresses(host); }
            catch (Exception) { addresses = Array.Empty<IPAddress>(); }

            if (addresses.Length == 0)
                throw new DeploymentException(DeploymentStatus.ConnectionFailed,
                    $"Hostname '{host}' cannot be resolved (DNS lookup failed). Check the spelling, try the fully qualified " +
                    "name (pc01.corp.local) or the IP address, and make sure this PC can reach your DNS server (VPN connected?).");
        }

        ct.ThrowIfCancellationRequested();
        // An IPv4 address is preferred. addresses is never empty here: it is either the literal or
        // it passed the Length check above.
        var probeTarget = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];

        log.Info($"Checking that {host} ({probeTarget}) answers on TCP 445 (file sharing) and TCP 135 (WMI/RPC) ...");

        // The three probes run in parallel, so a dead host costs about five seconds in total
        // instead of the sum of all timeouts.
        var smb = Task.Run(() => ProbeTcp(probeTarget, 445, ct));
        var rpc = Task.Run(() => ProbeTcp(probeTarget, 135, ct));
        var ping = Task.Run(() => TryPing(probeTarget));
        Task.WaitAll(smb, rpc, ping);
        // On cancellation the TCP probes return false rather than throwing. This check turns that
        // into a cancellation instead of a misleading connection error.
        ct.ThrowIfCancellationRequested();

        bool smbOpen = smb.Result, rpcOpen = rpc.Result, pong = ping.Result;

        if (smbOpen && rpcOpen)
        {
            log.Info("Target answers on 445 and 135.");
            return;
        }

        string why;
        if (!smbOpen && !rpcOpen)
        {
            // A ping reply while both ports are silent points to a firewall rather than a machine
            // that is off or can't be reached.
            why = pong
                ? $"Host {host} answers ping, but TCP 445 (file sharing) and TCP 135 (WMI/RPC) did not respond within {ProbeTimeout.TotalSeconds:0} seconds. " +
                  $"A firewall on the target (or between us) is blocking them. Allow " +
                  $"\"File and Printer Sharing (SMB-In)\" and \"Windows Management Instrumentation (DCOM-In)\" in Windows Firewall."
                : $"Host {host} is unreachable: no ping reply and TCP 445/135 did not respond within {ProbeTimeout.TotalSeconds:0} seconds. " +
                  $"The computer may be powered off or asleep, on a different network/VPN, or the name/IP belongs to another machine.";
        }
        else if (!smbOpen)
        {
            why = $"TCP 445 (SMB) on {host} did not respond within {ProbeTimeout.TotalSeconds:0} seconds, so the admin share " +
                  $"(C$) can't be used. Turn on File and Printer Sharing / allow \"File and Printer Sharing (SMB-In)\" in the firewall.";
        }
        else
        {
            why = $"TCP 135 (RPC) on {host} did not respond within {ProbeTimeout.TotalSeconds:0} seconds, so WMI is blocked by a firewall. " +
                  $"Allow \"Windows Management Instrumentation (DCOM-In)\" and \"(WMI-In)\" on the target.";
        }

        throw new DeploymentException(DeploymentStatus.ConnectionFailed, why);
    }

    private static async Task<bool> ProbeTcp(IPAddress ip, int port, CancellationToken ct)
    {
        // The linked source stops the connect when either the caller cancels or ProbeTimeout
        // expires.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ProbeTimeout);
        try
        {
            using var client = new TcpClient(ip.AddressFamily);
            await client.ConnectAsync(ip, port, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch
        {
            // Refused, timed-out and cancelled connects all count as closed.
            return false;
        }
    }

    private static bool TryPing(IPAddress ip)
    {
        try
        {
            using var ping = new Ping();
            var reply = ping.Send(ip, timeout: 2000);
            return reply.Status == IPStatus.Success;
        }
        catch
        {
            return false;
        }
    }
}
