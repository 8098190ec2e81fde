using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using AutoDeployKit.Shared;

namespace AutoDeployKit.ServiceHost;

public static class AccessControl
{   // ---- grants allow-list: *you* decide which Windows accounts may use the service ----

    /// <summary>
    /// Decides whether a given caller may run a given operation, from the effective policy.
    /// Pure (no I/O, no pipe), so the rules are unit-testable on their own.
    /// 
    /// Entries are user *or* group SIDs. A caller is listed when any SID from its token (the
    /// account itself or one of its groups) matches an entry.
    /// </summary>
    public static AccessDecision Evaluate(CallerInfo caller, AccessSettingsDto settings, string op)
    {
        // Checks run in a fixed order: identity, network, admin-only operations, mode, then the
        // list. An unidentified caller is refused before any rule reads SIDs or the admin role,
        // which the fallback from Identify never fills in.
        if (!caller.Identified)
            return new AccessDecision(false, false, "AutoDeployKit Service could not identify your Windows account.");

        // This comes before every admin check, so even an administrator connecting over the
        // network is refused. The pipe ACL already denies Network; this is the second layer.
        if (caller.IsNetworkLogon)
            return new AccessDecision(false, false, "AutoDeployKit Service only accepts connections from this computer.");

        bool admin = caller.IsAdmin;
        // For callers built by Identify, the SID set compares case-insensitively. An empty entry
        // list means nobody is listed.
        bool listed = settings.Entries.Any(e => caller.Sids.Contains(e.Sid));

        // Only a local administrator changes the access policy itself, regardless of mode, so a
        // non-admin can never lock out the administrator.
        if (AdminOnlyOps.Contains(op) && !caller.IsAdmin)
            return new AccessDecision(false, admin, "Only a local Administrator (app running elevated) can change this setting.");

        // In this mode the list is ignored. An administrator gets Allowed and CanManageAccess for
        // every operation, and everyone else gets nothing.
        if (settings.Mode == AccessMode.Administrators)
        {
            if (!caller.IsAdmin)
                return new AccessDecision(false, false, "AutoDeployKit Service only accepts local Administrators. Run AutoDeployKit as administrator (right-click > Run as administrator).");
            return new AccessDecision(true, true);
        }

        // A listed caller may run any operation not in AdminOnlyOps. CanManageAccess still follows
        // the admin role, not the listing.
        if (listed)
            return new AccessDecision(true, admin);

        // Not on the list. Elevated, the admin always retains the operations that could bring
        // them back if the list is wrong, so the service can never lock the admin out of itself.
        // A non-admin gets nothing.
        if (caller.IsAdmin && AdminAlwaysOps.Contains(op))
            return new AccessDecision(true, true);

        if (!caller.IsAdmin)
            return new AccessDecision(false, false, "Your account is not in the AutoDeployKit access list. Ask an administrator to add you in Settings > Access.");
        // This is an elevated administrator who is not listed, asking for an operation outside
        // AdminAlwaysOps. It is refused, but CanManageAccess stays true so the client can offer to
        // add the account.
        return new AccessDecision(false, true,
            "Your account is not in the AutoDeployKit access list. As a local Administrator you can add it in Settings > Access.");
    }

    /// <summary>
    /// Operations an elevated administrator may always run, even when not on the access list,
    /// so the list can always be inspected and repaired.
    /// </summary>
    public static readonly HashSet<string> AdminAlwaysOps = new(StringComparer.OrdinalIgnoreCase)
    {
        "hello", "status",
        "access.get", "access.set", "access.resolve", "serviceAccount.get",
    };

    /// <summary>Operations only a local administrator may run, in any mode.</summary>
    public static readonly HashSet<string> AdminOnlyOps = new(StringComparer.OrdinalIgnoreCase)
    {
        "access.set", "serviceAccount.set",
    };

    /// <summary>
    /// Each SID is built on first use and cached. Concurrent first calls can only produce equal
    /// values.
    /// </summary>
    private static SecurityIdentifier _administrators;
    private static SecurityIdentifier _network;
    public static SecurityIdentifier Administrators => _administrators ??=
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static SecurityIdentifier Network => _network ??=
        new SecurityIdentifier(WellKnownSidType.NetworkSid, null);

    // ---- ACL on the pipe ----

    /// <summary>
    ///     ACL for the pipe: network logons are denied, LocalSystem and the service's own account
    ///     get full control, local Administrators and authenticated local users get read + write.
    ///     Applied at pipe creation, ahead of runtime authentication.
    /// </summary>
    public static PipeSecurity BuildPipeSecurity()
    {
        // Windows evaluates the Network deny ahead of the Authenticated Users allow. A remote
        // caller is therefore refused at connect time even though it is also authenticated.
        PipeSecurity sec = new();

        sec.AddAccessRule(new PipeAccessRule(Network,
            PipeAccessRights.FullControl, AccessControlType.Deny));

        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));

        // The pipe's creator, allowed explicitly so the service never locks itself out when it
        // runs as an account other than LocalSystem.
        using var identity = WindowsIdentity.GetCurrent();
        SecurityIdentifier self = identity.User;
        // The token may carry no user SID. The rule is then skipped.
        if (self != null)
            sec.AddAccessRule(new PipeAccessRule(self,
                PipeAccessRights.FullControl, AccessControlType.Allow));

        // Administrators get ReadWrite rather than FullControl. They can talk over the pipe but
        // not change its ACL or take ownership.
        sec.AddAccessRule(new PipeAccessRule(Administrators,
            PipeAccessRights.ReadWrite, AccessControlType.Allow));

        // Authenticated local users may connect; the per-account allow-list (Evaluate) then
        // decides which of those accounts may actually use the service.
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));

        return sec;
    }

    // ---- identify the calling process on a connected pipe ----

    /// <summary>
    /// Reads who is calling, from the pipe token: the impersonation token carries the account,
    /// its groups and its admin role.
    /// </summary>
    public static CallerInfo Identify(NamedPipeServerStream pipe)
    {
        // This stays null when RunAsClient or the worker throws, and the fallback below then
        // applies.
        CallerInfo info = null;
        try
        {
            pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                // This must be read inside RunAsClient. Only there does the thread carry the
                // client's impersonation token; outside it, this would return the service's own
                // account.
                using var identity = WindowsIdentity.GetCurrent(
                    TokenAccessLevels.Duplicate | TokenAccessLevels.Query);
                var principal = new WindowsPrincipal(identity);
                var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (identity.User != null)
                    sids.Add(identity.User.Value);
                // Groups can be null, and entries that are not SIDs are skipped.
                foreach (IdentityReference g in identity.Groups ?? new IdentityReferenceCollection())
                    if (g is SecurityIdentifier s)
                        sids.Add(s.Value);

                info = new CallerInfo
                {
                    Name = identity.Name,
                    Sid = identity.User?.Value,
                    IsAdmin = principal.IsInRole(Administrators),

                    // A network logon carries the well-known Network SID; such callers are
                    // refused in Evaluate.
                    IsNetworkLogon = sids.Contains(Network.Value),

                    // The SIDs this caller connects as (user + groups), for matching
                    // allow-list entries.
                    Sids = sids,
                    Identified = true
                };
            }));
        }
        catch (Exception ex)
        {
            // Any failure yields an unidentified caller, which Evaluate refuses. The connection
            // handler does not see the exception.
            ServiceLog.Warn("Could not identify the pipe caller: " + ex.Message);
        }

        return info ?? new CallerInfo { Name = "(unknown)", Identified = false };
    }

    // ---- resolve a typed name to a stored entry ----

    /// <summary>
    /// Resolves what an administrator typed ("COMPUTER\\name", "BUILTIN\\Users", a bare name or
    /// an SID) to an <see cref="AccessEntryDto"/>. It has no side effects.
    /// </summary>
    public static AccessEntryDto Resolve(string input)
    {
        // Null, empty and whitespace-only input are all rejected.
        input = (input ?? "").Trim();
        if (input.Length == 0) throw new ArgumentException("Type a user or group name.");

        SecurityIdentifier sid;
        // Anything starting with "S-1-" is parsed as a SID, never looked up as a name.
        if (input.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            sid = new SecurityIdentifier(input); // throws if it is not a valid SID
        }
        else
        {
            try
            {
                // Only the not-mapped case becomes a friendly ArgumentException. Other translation
                // failures propagate unchanged.
                sid = (SecurityIdentifier)new NTAccount(input).Translate(typeof(SecurityIdentifier));
            }
            catch (IdentityNotMappedException)
            {
                throw new ArgumentException($"\"{input}\" was not found. Use DOMAIN\\name, COMPUTER\\name or a group such as BUILTIN\\Users.");
            }
        }

        var (name, kind) = Lookup(sid);
        // When the reverse lookup yields no name, the trimmed input is stored as the name.
        return new AccessEntryDto { Sid = sid.Value, Name = name ?? input, Kind = kind };
    }

    /// <summary>
    /// Reverses an SID to DOMAIN\\name through LookupAccountSid and classifies it by the
    /// returned SID_NAME_USE.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupAccountSid(string systemName, byte[] sid,
        StringBuilder name, ref int nameLen, StringBuilder domain, ref int domainLen, out int use);

    private static (string name, string kind) Lookup(SecurityIdentifier sid)
    {
        // LookupAccountSid takes the binary SID form.
        var raw = new byte[sid.BinaryLength];
        sid.GetBinaryForm(raw, 0);

        var acctName = new StringBuilder(256);
        var domain = new StringBuilder(256);
        // The buffers hold 256 characters. A longer name makes the call fail and falls through to
        // .NET translation.
        int acctLen = acctName.Capacity, domLen = domain.Capacity;

        if (LookupAccountSid(null, raw, acctName, ref acctLen, domain, ref domLen, out int use))
        {
            // Some well-known SIDs come back with an empty domain and are shown without a
            // backslash.
            string full = domain.Length > 0 ? domain + "\\" + acctName : acctName.ToString();
            // These are SID_NAME_USE values: 1 is a user and 9 is a computer. Domain, deleted,
            // invalid and unknown types read as "Account".
            string kind = use is 1 ? "User"
                        : use is 2 or 4 ? "Group"      // 4 = alias (local group)
                        : use is 5 ? "Group"           // 5 = well-known group
                        : use is 9 ? "Computer" : "Account";
            if (use == 4) kind = "Group";
            return (full, kind);
        }

        // Anything the Win32 API does not resolve: fall back to .NET translation, and failing
        // that return no name so the caller shows what was typed.
        try { return (sid.Translate(typeof(NTAccount)).Value, "Account"); }
        catch { return (null, "Unknown"); }
    }
}
