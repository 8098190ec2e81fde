using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;

namespace AutoDeployKit.Services;

/// <summary>
/// A temporary connection to a network share with explicit credentials. It is needed when the program runs
/// under the built-in SYSTEM account, which is anonymous on the network, because many shares only allow
/// authenticated access. Disposing the object cancels the connection.
/// </summary>
internal sealed class NetworkShareConnection : IDisposable
{
    /// <summary>
    /// One lock for every instance, so adding a connection, the cancel-and-retry on a conflict, and
    /// cancelling never interleave between threads in this process.
    /// </summary>
    private static readonly object WNetLock = new();
    private readonly string _remoteName;
    private bool _connected;

    public NetworkShareConnection(string remoteName, string userName, SecureString password)
    {
        _remoteName = remoteName;
        lock (WNetLock)
        {
            var rc = Add(userName, password);
            // ERROR_SESSION_CREDENTIAL_CONFLICT: the machine already has a connection to this server using different credentials — drop that and retry once.
            if (rc == ErrorSessionCredentialConflict)
            {
                // force=true drops the existing connection even if files are open on it. The
                // return value is ignored because the retry's result decides success.
                WNetCancelConnection2(_remoteName, 0, true);
                rc = Add(userName, password);
            }
            if (rc != 0) throw new Win32Exception(rc);
            // Set only after success, so Dispose cancels nothing when no connection was made.
            _connected = true;
        }
    }

    private const int ResourceTypeDisk = 1;
    private const int ErrorSessionCredentialConflict = 1219;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int dwScope, dwType, dwDisplayType, dwUsage;
        public string? lpLocalName, lpRemoteName, lpComment, lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NetResource netResource, string? password, string? userName, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    private int Add(string userName, SecureString password)
    {
        var nr = new NetResource { dwType = ResourceTypeDisk, lpRemoteName = _remoteName };
        // The native call needs a plain string. The empty user name given to NetworkCredential
        // plays no part; userName is passed separately.
        var pwd = new NetworkCredential(string.Empty, password).Password;
        return WNetAddConnection2(ref nr, pwd, userName, 0);
    }

    public void Dispose()
    {
        // Makes Dispose safe to call more than once.
        if (!_connected) return;
        lock (WNetLock)
        {
            WNetCancelConnection2(_remoteName, 0, true);
        }
        _connected = false;
    }
}
