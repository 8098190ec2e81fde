/*
 * Checks AccessControl.Evaluate against a table of caller and setting combinations: each row
 * builds a CallerInfo and an AccessSettingsDto, evaluates one operation and compares both decision
 * flags and part of the reason.
 */
using AutoDeployKit.ServiceHost;
using AutoDeployKit.Shared;

namespace AutoDeployKit.Tests;

public class AccessControlTests
{
    private const string UsersGroup = "S-1-5-32-545";

    /// <summary>
    /// Columns are identified, network logon, admin, listed, mode and operation, then the expected
    /// allowed, can-manage and reason fragment; an empty fragment matches any non-null reason.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, true, AccessMode.ListedAccounts, "status", false, false, "could not identify")]
    [InlineData(true, true, true, true, AccessMode.ListedAccounts, "status", false, false, "only accepts connections from this computer")]
    [InlineData(true, false, false, true, AccessMode.ListedAccounts, "access.set", false, false, "Only a local Administrator")]
    [InlineData(true, false, false, true, AccessMode.Administrators, "library.get", false, false, "only accepts local Administrators")]
    [InlineData(true, false, true, false, AccessMode.Administrators, "library.get", true, true, "")]
    [InlineData(true, false, false, true, AccessMode.ListedAccounts, "library.get", true, false, "")]
    [InlineData(true, false, false, false, AccessMode.ListedAccounts, "library.get", false, false, "Ask an administrator")]
    [InlineData(true, false, true, false, AccessMode.ListedAccounts, "access.set", true, true, "")]
    [InlineData(true, false, true, false, AccessMode.ListedAccounts, "library.get", false, true, "As a local Administrator you can add it")]
    public void Evaluate(bool identified, bool networkLogon, bool admin, bool listed, AccessMode mode, string op,
        bool allowed, bool canManage, string reason)
    {
        var caller = new CallerInfo
        {
            Name = @"PC\someone", Identified = identified, IsNetworkLogon = networkLogon, IsAdmin = admin,
            Sids = { "S-1-5-21-1-2-3-1001", UsersGroup },
        };
        var settings = new AccessSettingsDto { Mode = mode };
        // The entry uses the Users group SID that the caller also carries, so a listed caller
        // matches by group rather than by its own account SID.
        if (listed) settings.Entries.Add(new AccessEntryDto { Sid = UsersGroup, Name = @"BUILTIN\Users", Kind = "Group" });

        var d = AccessControl.Evaluate(caller, settings, op);

        // Comparing one tuple reports both flags in a single failure.
        Assert.Equal((allowed, canManage), (d.Allowed, d.CanManageAccess));
        Assert.Contains(reason, d.Reason);
    }
}
