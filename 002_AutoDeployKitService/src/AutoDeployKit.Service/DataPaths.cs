using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AutoDeployKit.ServiceHost;

// Shared app data folder - the service (SYSTEM) writes here, the WPF app (the
// admin's own account) reads the database.
public static class DataPaths
{
    public static string Root { get; private set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AutoDeployKit");
    // Point the data folder somewhere else. Call before anything touches the
    // database - the service reads this when it opens it.
    public static void Override(string root) => Root = root;

    public static string DatabasePath => Path.Combine(Root, "autodeploykit.db");
    public static string LogFolder => Path.Combine(Root, "Logs");

    public static void Ensure()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogFolder);
        // Lock the whole folder down, not just the file.
        try { Lockdown(Root); }
        catch (Exception ex) { ServiceLog.Warn($"Could not set permissions on {Root}: {ex.Message}"); }
    }

    public static void Lockdown(string folder, SecurityIdentifier? extra = null)
    {
        var info = new DirectoryInfo(folder);
        var acl = new DirectorySecurity();
        // Drop the rules inherited from the parent folder, so only the rules added below grant
        // access.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // Null SIDs are filtered out: no extra passed, or a token with no user. Distinct keeps a
        // single rule when two entries match, such as the current user also being extra.
        foreach (var sid in new[]
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),              // the service itself
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),    // admins can still fix/remove it
            WindowsIdentity.GetCurrent().User,                                          // whoever is setting it up, if they're not an admin
            extra                                                                       // whoever is running the app
        }.Where(s => s != null).Distinct()!)
        {
            // The inherit flags carry each rule down to the database file and the Logs folder.
            acl.AddAccessRule(new FileSystemAccessRule(sid!,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        info.SetAccessControl(acl);
    }
}
