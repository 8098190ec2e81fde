using System.Management;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// Wraps a WMI/DCOM session to either the local machine or a remote one. Reused for both
/// reading the target's information (OS paths, files, registry) and starting processes.
/// </summary>
internal sealed class WmiRemoteExecutor
{
    private readonly string _machine;
    private readonly RemoteCredential? _credential;
    private readonly bool _isLocal;
    private readonly ManagementScope _scope;   // CIMV2 scope on the target

    /// <summary>
    /// Creates the executor for one machine. <paramref name="credential"/> is ignored for
    /// localhost: Windows does not support explicit credentials on loopback connections.
    /// </summary>
    /// <param name="host">Target computer name (ignored when <paramref name="isLocal"/> is true).</param>
    /// <param name="credential">Remote credential, or null to use the current user's token.</param>
    /// <param name="isLocal">True to run against the local machine.</param>
    public WmiRemoteExecutor(string host, RemoteCredential? credential, bool isLocal)
    {
        // "." addresses the local machine in a WMI path.
        _machine = isLocal ? "." : host;
        _credential = credential;
        _isLocal = isLocal;

        _scope = new ManagementScope(
            $@"\\{_machine}\root\cimv2",
            NewOptions());
    }

    private ConnectionOptions NewOptions(int? providerArchitecture = null)
    {
        // PacketPrivacy encrypts the WMI traffic. EnablePrivileges lets calls use privileges the
        // token already holds.
        var options = new ConnectionOptions
        {
            Impersonation = ImpersonationLevel.Impersonate,
            Authentication = AuthenticationLevel.PacketPrivacy,
            EnablePrivileges = true,
            Timeout = TimeSpan.FromSeconds(30),
        };
        // Credentials are set only for a remote host with a non-empty credential; otherwise the
        // caller's own token is used.
        if (!_isLocal && _credential is { IsEmpty: false })
        {
            options.Username = _credential.UserName;
            options.SecurePassword = _credential.Password;
        }
        if (providerArchitecture is { } arch)
        {
            // These context values make StdRegProv use the 32- or 64-bit registry view. Requiring
            // the architecture stops it falling back to a different view.
            options.Context.Add("__ProviderArchitecture", arch);
            options.Context.Add("__RequiredArchitecture", true);
        }
        return options;
    }

    /// <summary>Connects to the root\default scope of the target for StdRegProv access.</summary>
    /// <param name="architecture">64 for registry-64 view, 32 for registry-32 view.</param>
    public ManagementScope OpenRegistryScope(int architecture)
    {
        // Connect is called here, so a failing connection throws when the scope is opened rather
        // than on first use.
        var scope = new ManagementScope($@"\\{_machine}\root\default", NewOptions(architecture));
        scope.Connect();
        return scope;
    }

    /// <summary>Returns the target's WindowsDirectory, SystemDrive and computer name.</summary>
    public (string? WindowsDirectory, string? SystemDrive, string? ComputerName) GetOsInfo()
    {
        using var searcher = new ManagementObjectSearcher(
            _scope, new ObjectQuery("SELECT WindowsDirectory, SystemDrive, CSName FROM Win32_OperatingSystem"));
        // Only the first instance is read.
        foreach (ManagementObject mo in searcher.Get())
        {
            using (mo)
                return (mo["WindowsDirectory"] as string, mo["SystemDrive"] as string, mo["CSName"] as string);
        }
        return (null, null, null);
    }

    /// <summary>StdRegProv over a connection to the target.</summary>
    public RemoteRegistry OpenRegistry(int architecture)
    {
        var scope = new ManagementScope($@"\\{_machine}\root\default", NewOptions(architecture));
        scope.Connect();
        return new RemoteRegistry(scope);
    }

    public (bool Exists, string? Version) GetFileInfo(string path)
    {
        // In a WQL string literal, backslashes must be doubled and quotes escaped:
        // C:\Windows\a.exe -> C:\\Windows\\a.exe. Quotes are escaped after the doubling so their
        // added backslash stays single.
        var p = path.Replace('/', '\\').Replace("\\", "\\\\").Replace("'", "\\'");
        var query = new ObjectQuery($"SELECT Name, Version FROM CIM_DataFile WHERE Name = '{p}'");
        using var searcher = new ManagementObjectSearcher(_scope, query);
        using var results  = searcher.Get();
        foreach (ManagementObject mo in results)
        {
            using (mo)
            {
                // Any match means the file exists; Version is null when the file carries none.
                return (true, mo["Version"] as string);
            }
        }
        return (false, null);
    }

    /// <summary>Connectivity probe: throws on failure.</summary>
    public void Connect() => _scope.Connect();

    /// <summary>
    /// Starts a process via Win32_Process.Create and returns its pid.
    /// </summary>
    public uint StartProcess(string commandLine, string workingDirectory)
    {
        using var cls = new ManagementClass(_scope, new ManagementPath("Win32_Process"), null);
        using var inParams = cls.GetMethodParameters("Create");
        inParams["CommandLine"] = commandLine;
        inParams["CurrentDirectory"] = workingDirectory;
        using var outParams = cls.InvokeMethod("Create", inParams, null);
        // ReturnValue 0 means success, and only then is ProcessId read.
        var result = Convert.ToUInt32(outParams["ReturnValue"]);
        if (result != 0)
            throw new InvalidOperationException(
                $"Win32_Process.Create failed with code {result} ({DescribeCreateError(result)}).");
        return Convert.ToUInt32(outParams["ProcessId"]);
    }

    /// <summary>True while a process with this id still exists on the target.</summary>
    public bool IsProcessRunning(uint processId)
    {
        var query = new ObjectQuery(
            $"SELECT ProcessId FROM Win32_Process WHERE ProcessId = {processId}");   // machine numeric, no user text
        using var searcher = new ManagementObjectSearcher(_scope, query);
        using var processes = searcher.Get();
        // Count runs the query; any row means the pid still exists on the target.
        return processes.Count > 0;
    }

    private static string DescribeCreateError(uint code) => code switch
    {
        2 => "access denied",
        3 => "insufficient privilege",
        8 => "unknown failure",
        9 => "path not found",
        21 => "invalid parameter",
        _ => "unexpected error",
    };
}
