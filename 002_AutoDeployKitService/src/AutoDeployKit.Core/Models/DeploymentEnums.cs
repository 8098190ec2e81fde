/*
 * Declares the enumerations for deployment phases and results, install checks, overwrite policy,
 * package kinds, reboot options and registry settings. Members take implicit values from zero in
 * declaration order, so inserting or reordering one renumbers every member after it.
 */
namespace AutoDeployKit.Models;

public enum DeploymentPhase
{
    Connecting,
    Copying,
    Installing,
}

public enum DeploymentStatus
{
    Installed,
    Skipped,
    InstalledRebootRequired,
    InstalledRebooting,
    Failed,
    ConnectionFailed,
    CopyFailed,
    TimedOut,
    Cancelled,
    Queued,
}

public enum InstallCheckType
{
    MsiProductCode,
    FileExists,
    RegistryValue,
}

public enum OverwritePolicy
{
    Always,
    IfNewer,
    Never,
}

public enum PackageType
{
    Msi,
    Exe,
    PowerShell,
    Batch,
    FileCopy,
    Registry,
}

public enum RebootOption
{
    None,
    Prompt,
    Force,
}

public enum RegistryAction
{
    SetValue,
    DeleteValue,
    DeleteKey,
}

public enum RegistryHive
{
    LocalMachine,
    ClassesRoot,
    Users,
    CurrentUserDefault,
}

public enum RegistryValueType
{
    String,
    ExpandString,
    DWord,
    QWord,
    MultiString,
    Binary,
}

public enum RegistryView
{
    /// <summary>
    /// Bit64 comes first, so it is the zero value and what an unset RegistryView field holds.
    /// </summary>
    Bit64,
    Bit32,
}
