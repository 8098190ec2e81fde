/*
 * Decides whether a host can be reached and used for deployment, and turns the findings into a
 * status and message. Test resolves the host, or takes an IP literal as is. It then probes ping
 * and TCP ports 445 and 135 in parallel and, when asked, tries the C$ share and a WMI connection
 * one after the other with the credential. Each step writes into a TargetTestResult, and Finish
 * reads those fields in a fixed precedence to set Overall, OverallText and Message. A DNS failure
 * skips every later probe.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.AccessControl;
using System.Management;
using System.Threading.Tasks;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>Runtime checks for a remote deploy target.</summary>
public static class TargetTester
{
    /// <summary>
    /// Wait per ICMP attempt; with two attempts, a silent host costs about two seconds.
    /// </summary>
    public static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(1);
    public const int PingAttempts = 2;
    public static readonly TimeSpan TcpTimeout = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DnsTimeout = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan AuthTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Because ct also goes to Task.Run, an already cancelled token cancels the task without
    /// running Test.
    /// </summary>
    public static Task<TargetTestResult> TestAsync(string host, RemoteCredential? credential, bool includeCredentialCheck, System.Threading.CancellationToken ct)
        => Task.Run(() => Test(host, credential, includeCredentialCheck, ct), ct);

    private static TargetTestResult Test(string host, RemoteCredential? credential, bool includeCredentialCheck, System.Threading.CancellationToken ct)
    {
        host = (host ?? "").Trim();
        // CredentialUser is recorded only for a non-empty credential; Finish passes it to the
        // access hints.
        var r = new TargetTestResult
        {
            Target = host,
            CredentialUser = credential is { IsEmpty: false } ? credential.UserName : null,
        };

        IPAddress? ip = null;
        // An IP literal needs no lookup, so DNS counts as passed and the address is used directly.
        if (IPAddress.TryParse(host, out var literal))
        {
            ip = literal;
            r.DnsOk = true;
            r.ResolvedIp = literal.ToString();
            r.DnsText = literal.ToString();
        }
        else
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var dnsTask = Dns.GetHostAddressesAsync(host);
                // Waits at most DnsTimeout. Cancelling ct makes Wait throw
                // OperationCanceledException, which the first catch rethrows so the caller sees
                // cancellation rather than a "Failed" result.
                if (!dnsTask.Wait(DnsTimeout, ct))
                {
                    r.DnsOk = false;
                    r.DnsText = "Timeout";
                    return Finish(r, includeCredentialCheck);
                }
                var addresses = dnsTask.Result;
                // Prefers the first IPv4 address, else the first address of any family. An empty
                // list leaves ip null and is reported as failed.
                ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                     ?? addresses.FirstOrDefault();
                if (ip is null)
                {
                    r.DnsOk = false;
                    r.DnsText = "Failed";
                    return Finish(r, includeCredentialCheck);
                }
                r.DnsOk = true;
                r.ResolvedIp = ip.ToString();
                r.DnsText = ip.ToString();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Any other lookup error reports "Failed" and returns early, so the ping and port
                // fields keep their defaults.
                r.DnsOk = false;
                r.DnsText = "Failed";
                return Finish(r, includeCredentialCheck);
            }
        }

        ct.ThrowIfCancellationRequested();

        // ip is non-null here because every path that leaves it null has returned. The three
        // probes run at once, so the wait lasts as long as the slowest one.
        var pingTask = Task.Run(() => TryPing(ip!), ct);
        var p445 = Task.Run(() => ProbeTcp(ip!, 445, ct), ct);
        var p135 = Task.Run(() => ProbeTcp(ip!, 135, ct), ct);
        Task.WaitAll(pingTask, p445, p135);

        ct.ThrowIfCancellationRequested();

        var (pingOk, pingMs) = pingTask.Result;
        r.PingOk = pingOk;
        r.PingMs = pingMs;
        r.PingText = pingOk ? $"{pingMs} ms" : "No reply";

        r.Tcp445Ok = p445.Result;
        r.Tcp135Ok = p135.Result;
        r.Tcp445Text = p445.Result ? "Open" : "No reply";
        r.Tcp135Text = p135.Result ? "Open" : "No reply";

        if (includeCredentialCheck)
        {
            ct.ThrowIfCancellationRequested();
            // Both credential checks use the host name as typed, not the resolved address; an
            // empty failure message is shown as "Failed".
            var (shareOk, shareMsg) = TryAdminShare(host, credential);
            r.ShareChecked = true;
            r.ShareOk = shareOk;
            r.ShareText = shareOk ? "OK" : string.IsNullOrEmpty(shareMsg) ? "Failed" : shareMsg;

            ct.ThrowIfCancellationRequested();
            var (wmiOk, wmiMsg) = TryWmi(host, credential);
            r.WmiChecked = true;
            r.WmiOk = wmiOk;
            r.WmiText = wmiOk ? "OK" : string.IsNullOrEmpty(wmiMsg) ? "Failed" : wmiMsg;
        }

        return Finish(r, includeCredentialCheck);
    }

    /// <summary>
    /// Branches are tested top to bottom and the first match wins: unresolved name, both ports
    /// closed, 445 closed, 135 closed, failed credential check, no ping, then Ready. For example,
    /// 445 and 135 open with no ping reply gives Warning, not Unreachable.
    /// </summary>
    private static TargetTestResult Finish(TargetTestResult result, bool includeCredentialCheck)
    {
        if (!result.DnsOk)
        {
            result.Overall = TargetReadyStatus.Unreachable;
            result.Message = "Hostname cannot be resolved.";
        }
        else if (!result.Tcp445Ok && !result.Tcp135Ok)
        {
            result.Overall = TargetReadyStatus.Unreachable;
            result.Message = result.PingOk == true
                ? "Ping replies, but TCP 445 and 135 did not. The host is up; file sharing and WMI look blocked."
                : "No ping reply and TCP 445/135 did not respond. The computer may be off, asleep, or on another network.";
        }
        else if (!result.Tcp445Ok)
        {
            result.Overall = TargetReadyStatus.Warning;
            result.Message = "TCP 445 (admin share / SMB) did not respond. Deploy will not be able to copy files.";
        }
        else if (!result.Tcp135Ok)
        {
            result.Overall = TargetReadyStatus.Warning;
            result.Message = "TCP 135 (WMI / RPC) did not respond. Deploy will not be able to start the install.";
        }
        else if (includeCredentialCheck && (result.ShareOk == false || result.WmiOk == false))
        {
            // Comparing with false keeps a check that never ran (null) from counting as failed.
            // Without an access-denied match, a share failure wins over a WMI failure. Its text is
            // appended unless it is empty or the plain "Failed", e.g. ": Admin share (C$) was not
            // found".
            result.Overall = TargetReadyStatus.Warning;
            // An access-denied text from either check takes priority over the specific share or
            // WMI message.
            if ((result.ShareOk == false && AccessHints.IsAccessDeniedText(result.ShareText))
                || (result.WmiOk == false && AccessHints.IsAccessDeniedText(result.WmiText)))
            {
                result.Message = AccessHints.ForAccessDenied(result.CredentialUser, result.Target);
                if (AccessHints.LooksLikeLocalAccount(result.CredentialUser, result.Target))
                    result.AccessHint = @"Workgroup PC with a local admin account? Windows strips admin rights from local accounts over the network unless LocalAccountTokenFilterPolicy=1 is set on the target (run as admin on the target: reg add HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System /v LocalAccountTokenFilterPolicy /t REG_DWORD /d 1 /f). See Help > Domain vs workgroup setup.";
            }
            else if (result.ShareOk == false)
                result.Message = "Ports are open, but the admin share (C$) check failed" +
                                 (string.IsNullOrEmpty(result.ShareText) || result.ShareText == "Failed" ? "." : ": " + result.ShareText);
            else
                result.Message = "Ports are open, but the WMI check failed" +
                                 (string.IsNullOrEmpty(result.WmiText) || result.WmiText == "Failed" ? "." : ": " + result.WmiText);
        }
        else if (result.PingOk != true)
        {
            // Reached only when DNS, both ports and any requested credential checks passed, so the
            // missing ping reply is the only problem.
            result.Overall = TargetReadyStatus.Warning;
            result.Message = "TCP 445 and 135 are open, but ping had no reply. ICMP is often blocked by a firewall; deploy can still work.";
        }
        else
        {
            result.Overall = TargetReadyStatus.Ready;
            result.Message = includeCredentialCheck
                ? "DNS, ping, ports 445/135, admin share and WMI all succeeded."
                : "DNS, ping, and ports 445/135 succeeded.";
        }

        // Any status outside the three listed maps to "Testing".
        result.OverallText = result.Overall switch
        {
            TargetReadyStatus.Ready => "Ready",
            TargetReadyStatus.Warning => "Warning",
            TargetReadyStatus.Unreachable => "Unreachable",
            _ => "Testing",
        };
        return result;
    }

    private static (bool ok, long? ms) TryPing(IPAddress ip)
    {
        try
        {
            using var ping = new Ping();
            // Returns on the first successful reply with its round-trip time; any other status
            // moves on to the next attempt.
            for (var a = 0; a < PingAttempts; a++)
            {
                var reply = ping.Send(ip, (int)PingTimeout.TotalMilliseconds);
                if (reply?.Status == IPStatus.Success)
                    return (true, reply.RoundtripTime);
            }
        }
        catch
        {
            // ICMP blocked or host unreachable
        }
        // Two unanswered attempts, or any exception from Ping, give (false, null).
        return (false, null);
    }

    private static bool ProbeTcp(IPAddress ip, int port, System.Threading.CancellationToken ct)
    {
        // The linked source fires after TcpTimeout or when the caller cancels. Wait then returns
        // false or throws, and the catch turns a throw into false, so caller cancellation is not
        // rethrown here.
        using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TcpTimeout);
        try
        {
            using var client = new TcpClient(ip.AddressFamily);
            var connect = client.ConnectAsync(ip, port);
            if (!connect.Wait(TcpTimeout, timeout.Token))
                return false;
            // A refused connection makes Wait throw and also ends as false; disposing the client
            // closes any connection made.
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    private static (bool ok, string message) TryAdminShare(string host, RemoteCredential? credential)
    {
        try
        {
            // A missing or empty credential passes an empty user name and an empty SecureString.
            var user = credential is { IsEmpty: false } ? credential.UserName : "";
            var pass = credential is { IsEmpty: false } ? credential.Password : new SecureString();
            // Success means the \\host\C$ connection could be opened; it is disposed at once, so
            // nothing stays connected.
            using var _ = new NetworkShareConnection(@"\\" + host + @"\C$", user, pass);
            return (true, "OK");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return (false, ShortWin32(ex));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static (bool ok, string message) TryWmi(string host, RemoteCredential? credential)
    {
        try
        {
            // For the local machine the scope targets "." and no user name or password is set;
            // credentials are applied only to remote hosts.
            var local = IsLocal(host);
            var options = new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.PacketPrivacy,
                EnablePrivileges = true,
                Timeout = AuthTimeout,
            };
            if (!local && credential is { IsEmpty: false })
            {
                options.Username = credential.UserName;
                options.SecurePassword = credential.Password;
            }
            var target = local ? "." : host;
            var scope = new ManagementScope($@"\\{target}\root\cimv2", options);
            // Failures come as exceptions. Access denied is recognised from
            // UnauthorizedAccessException, a ManagementException with AccessDenied status, or a
            // message AccessHints classifies, and all three return the same "Access denied" text.
            scope.Connect();
            return (true, "OK");
        }
        catch (System.UnauthorizedAccessException)
        {
            return (false, "Access denied");
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
        {
            return (false, "Access denied");
        }
        catch (Exception ex)
        {
            return (false, AccessHints.IsAccessDeniedText(ex.Message) ? "Access denied" : ex.Message);
        }
    }

    /// <summary>
    /// Only "localhost", Environment.MachineName or a loopback IP counts as local; a fully
    /// qualified name or LAN address of this machine is treated as remote.
    /// </summary>
    private static bool IsLocal(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
        || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));

    /// <summary>
    /// Maps selected native codes to short texts; any other code uses the exception message, or
    /// "Error N" when that message is blank.
    /// </summary>
    private static string ShortWin32(System.ComponentModel.Win32Exception ex) => ex.NativeErrorCode switch
    {
        5 or 86 or 1326 => "Access denied",
        53 or 67 => "Admin share (C$) was not found",
        1219 => "Different credentials already connected (1219)",
        _ => string.IsNullOrWhiteSpace(ex.Message) ? $"Error {ex.NativeErrorCode}" : ex.Message,
    };
}

/// <summary>
/// Nullable fields stay null when their step did not run, and text fields keep "—" until their step
/// reports.
/// </summary>
public sealed class TargetTestResult
{
    public string Target { get; set; } = "";
    public bool DnsOk { get; set; }
    public string? ResolvedIp { get; set; }
    public string? CredentialUser { get; set; }
    public string? AccessHint { get; set; }
    public bool? PingOk { get; set; }
    public long? PingMs { get; set; }
    public bool Tcp445Ok { get; set; }
    public bool Tcp135Ok { get; set; }
    /// <summary>
    /// ShareChecked and WmiChecked become true only when the credential check was requested.
    /// </summary>
    public bool ShareChecked { get; set; }
    public bool? ShareOk { get; set; }
    public bool WmiChecked { get; set; }
    public bool? WmiOk { get; set; }
    public TargetReadyStatus Overall { get; set; }
    public string DnsText { get; set; } = "—";
    public string PingText { get; set; } = "—";
    public string Tcp445Text { get; set; } = "—";
    public string Tcp135Text { get; set; } = "—";
    public string ShareText { get; set; } = "—";
    public string WmiText { get; set; } = "—";
    public string OverallText { get; set; } = "Testing";
    public string Message { get; set; } = "";
}
