/*
 * Declares shared enumerations whose members number from zero, so the first member of each is its
 * default value.
 */
namespace AutoDeployKit.Shared;

public enum AccessMode
{
    Administrators,
    ListedAccounts,
}

public enum CredentialMode
{
    TargetListDefault,
    ServiceAccount,
    Profile,
}

public enum JobItemKind
{
    Package,
    Runbook,
}

public enum RunbookStepKind
{
    Package,
    Reboot,
}

public enum ScheduleRecurrence
{
    Once,
    Daily,
    Weekly,
    Monthly,
}
