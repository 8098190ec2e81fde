/*
 * Reads and changes the logon account of the Windows service through the service control manager,
 * LSA and LogonUser calls. Get compares the account configured in the registry with the identity
 * of the running process. Change checks the account, validates its password, grants it the service
 * logon right and access to the data folder, and only then rewrites the service's start name. A
 * rejected account or password therefore stops before anything is changed. The new account applies
 * only after the service restarts.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using AutoDeployKit.Models;
using AutoDeployKit.Shared;

namespace AutoDeployKit.ServiceHost;

/// <summary>Reads and changes which account AutoDeployKit Service logs on as.</summary>
public static class ServiceAccountManager
{
    public const string ServiceName = "AutoDeployKitService";
    public const string DisplayName = "AutoDeployKit Service";

    // ---- P/Invoke -----------------------------------------------------------
    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_CHANGE_CONFIG = 0x0002;
    private const uint SERVICE_QUERY_CONFIG = 0x0001;
    /// <summary>
    /// This value is passed for the type, start and error-control arguments so that
    /// ChangeServiceConfig leaves them as they are.
    /// </summary>
    private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

    [DllImport("advapi32.dll", EntryPoint = "LogonUser", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string user, string domain, string password, int type, int provider, out IntPtr token);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machine, string? db, uint access);

    [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig(IntPtr svc, uint type, uint start, uint error,
        string? path, string? group, IntPtr tag, string? deps, string? startName, string? password, string? display);

    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
    private static extern bool CloseServiceHandle(IntPtr h);

    // LSA - grant the account the right to run as a service.
    private const int POLICY_CREATE_ACCOUNT = 0x00000010;
    private const int POLICY_LOOKUP_NAMES = 0x00000800;

    [DllImport("advapi32.dll")]
    private static extern uint LsaOpenPolicy(IntPtr system, ref LSA_OBJECT_ATTRIBUTES attrs, int access, out IntPtr policy);

    [DllImport("advapi32.dll")]
    private static extern uint LsaAddAccountRights(IntPtr policy, IntPtr sid, LSA_UNICODE_STRING[] rights, uint count);

    [DllImport("advapi32.dll")]
    private static extern uint LsaClose(IntPtr policy);

    [DllImport("advapi32.dll")]
    private static extern uint LsaNtStatusToWinError(uint status);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LSA_UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;

        /// <summary>
        /// Builds the counted string that LSA expects, where Length is in bytes without a
        /// terminator and MaximumLength adds two bytes for it. For "SeServiceLogonRight" (19
        /// characters) that gives 38 and 40. The buffer is unmanaged and must be released with
        /// Free.
        /// </summary>
        public LSA_UNICODE_STRING(string s)
        {
            Buffer = Marshal.StringToHGlobalUni(s);
            Length = (ushort)(s.Length * 2);
            MaximumLength = (ushort)(Length + 2);
        }

        public void Free()
        {
            if (Buffer != IntPtr.Zero) Marshal.FreeHGlobal(Buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public int Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    // ---- read -------------------------------------------------------------

    public static ServiceAccountInfo Get(bool runningAsService)
    {
        // Stays empty when the key or value is missing or when the registry read throws, and the
        // result then reports the service as not installed.
        string configured = "";
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + ServiceName);
            configured = key?.GetValue("ObjectName") as string ?? "";
        }
        catch { }

        using var identity = WindowsIdentity.GetCurrent();
        string me = identity.Name;
        bool isSystem = identity.IsSystem;

        return new ServiceAccountInfo
        {
            CurrentAccount = me,
            ConfiguredAccount = configured.Length == 0 ? "(service not installed)" : configured,
            IsLocalSystem = isSystem,
            RunningAsWindowsService = runningAsService,
            Note = isSystem
                ? "LocalSystem connects to domain targets as the computer account (DOMAIN\\" + Environment.MachineName +
                  "$). For \"run as the service account\" jobs, configure a dedicated domain service account " +
                  "that is a local admin on the targets, or use credential profiles."
                : "Jobs set to \"Service account\" connect to targets as " + me + "."
        };
    }

    // ---- change -----------------------------------------------------------

    /// <returns>A message describing what was done.</returns>
    public static string Change(ServiceAccountChange change)
    {
        // Null and whitespace-only accounts are rejected before any system call is made.
        string account = (change.Account ?? "").Trim();
        if (account.Length == 0) throw new ArgumentException("Type an account, for example CORP\\svc-autodeploykit, or LocalSystem.");

        // Both spellings of the built-in system account count as LocalSystem, which skips the SID
        // lookup, the password check, the right grant and the folder access step.
        bool localSystem = account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)
                        || account.Equals("NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase);
        // A trailing dollar sign marks a computer account, which needs no password and is
        // configured with a null one.
        bool computerAccount = account.EndsWith("$", StringComparison.Ordinal);

        SecurityIdentifier? sid = null;
        if (!localSystem)
        {
            // Translating the name to a SID proves the account exists; an unmapped name becomes an
            // ArgumentException with a readable message.
            try { sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier)); }
            catch (IdentityNotMappedException) { throw new ArgumentException($"The account \"{account}\" was not found."); }

            if (!computerAccount)
            {
                if (string.IsNullOrEmpty(change.Password))
                    throw new ArgumentException("Type the account's password.");
                // The password is checked before anything is granted or configured, so a wrong
                // password leaves the system unchanged.
                ValidatePassword(account, change.Password);
            }

            // The right is granted before Configure so that the account can log on as the service
            // once it is set.
            GrantServiceLogonRight(sid);

            // Give the new account rights on the data folder so the service can still read it.
            try { DataPaths.Lockdown(DataPaths.Root, sid); }
            catch (Exception ex) { ServiceLog.Warn($"Could not grant {account} access to {DataPaths.Root}: {ex.Message}"); }
        }

        string startName = localSystem ? "LocalSystem" : account;
        // Only a named user account passes its password on; LocalSystem and computer accounts pass
        // null.
        string? password = (localSystem || computerAccount) ? null : change.Password;
        Configure(startName, password);

        // ChangeServiceConfig edits only the stored configuration, so the running process keeps
        // its current account until a restart.
        ServiceLog.Info("Service account changed to " + startName + ". Restart AutoDeployKit Service to apply it.");
        return localSystem
            ? "AutoDeployKit Service will run as LocalSystem after a restart."
            : $"AutoDeployKit Service will run as {account} after a restart. \"Log on as a service\" was granted. " +
              "Credential profiles are encrypted for the old account: re-enter their passwords after the restart.";
    }

    /// <summary>
    /// Throws ArgumentException unless LogonUser accepts the credentials, and closes the logon
    /// token straight away. For "CORP\svc" the slash at index 4 gives domain "CORP" and user "svc".
    /// For "svc@corp" the whole string stays as the user with a null domain. A bare "svc" uses
    /// domain ".".
    /// </summary>
    private static void ValidatePassword(string account, string password)
    {
        // Split "DOMAIN\user" (or "user") for LogonUser.
        string user = account, domain = ".";
        int slash = account.IndexOf('\\');
        // Because the test is slash > 0, a leading backslash is not treated as a domain separator.
        if (slash > 0) { domain = account[..slash]; user = account[(slash + 1)..]; }
        else if (account.Contains('@')) { domain = null!; } // UPN

        const int LOGON32_LOGON_NETWORK = 3;
        const int LOGON32_PROVIDER_DEFAULT = 0;

        if (!LogonUser(user, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out var token))
        {
            int err = Marshal.GetLastWin32Error();
            // One error code gets a fixed wording; every other code is reported with the Windows
            // message text and its number.
            string msg = err == 1326
                ? "The user name or password is incorrect."
                : $"Windows rejected the account: {new Win32Exception(err).Message} (error {err}).";
            throw new ArgumentException(msg);
        }
        CloseHandle(token);
    }

    /// <summary>
    /// Opens the local service control manager, then the service with change and query rights, and
    /// sets only the logon account and password; every other argument is null or no-change. Nested
    /// finally blocks close the handles, the service first, even when a call throws.
    /// </summary>
    private static void Configure(string startName, string? password)
    {
        IntPtr scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            IntPtr svc = OpenService(scm, ServiceName, SERVICE_CHANGE_CONFIG | SERVICE_QUERY_CONFIG);
            if (svc == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(),
                "AutoDeployKit Service is not installed on this PC.");
            try
            {
                if (!ChangeServiceConfig(svc, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE,
                        null, null, IntPtr.Zero, null, startName, password, null))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>
    /// Opens the local LSA policy, copies the SID into a byte array and pins it so its address
    /// stays fixed during LsaAddAccountRights. NTSTATUS failures are converted to Win32 codes
    /// before throwing. The pin, the unmanaged right string and the policy handle are released in
    /// finally blocks.
    /// </summary>
    private static void GrantServiceLogonRight(SecurityIdentifier sid)
    {
        var attrs = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf<LSA_OBJECT_ATTRIBUTES>() };
        uint status = LsaOpenPolicy(IntPtr.Zero, ref attrs, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out var policy);
        if (status != 0) throw new Win32Exception((int)LsaNtStatusToWinError(status));
        try
        {
            var sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);

            var right = new LSA_UNICODE_STRING("SeServiceLogonRight");
            var pinned = GCHandle.Alloc(sidBytes, GCHandleType.Pinned);
            try
            {
                status = LsaAddAccountRights(policy, pinned.AddrOfPinnedObject(), new[] { right }, 1);
                if (status != 0) throw new Win32Exception((int)LsaNtStatusToWinError(status));
            }
            finally { pinned.Free(); right.Free(); }
        }
        finally { LsaClose(policy); }
    }
}
