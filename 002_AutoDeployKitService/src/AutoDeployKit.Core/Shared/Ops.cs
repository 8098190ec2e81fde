/*
 * Holds the operation names of service requests as string constants in an area.action form. Plural
 * areas name whole-collection operations and singular areas name single items. Because const
 * values are copied into each assembly that uses them at compile time, changing a value means
 * rebuilding every caller as well as the service.
 */
namespace AutoDeployKit.Shared;

/// <summary>Operation names of requests sent to the service.</summary>
public static class Ops
{
    public const string Hello = "hello";
    public const string Status = "status";
    public const string LibraryGet = "library.get";
    public const string LibrarySave = "library.save";
    public const string ListsGet = "lists.get";
    public const string ListsSave = "lists.save";
    public const string HistoryList = "history.list";
    public const string HistoryUpsert = "history.upsert";
    public const string HistoryClear = "history.clear";
    public const string SchedulesList = "schedules.list";
    public const string ScheduleSave = "schedule.save";
    public const string ScheduleDelete = "schedule.delete";
    /// <summary>
    /// The text after the dot is camelCase, as in runNow, while the member name uses PascalCase.
    /// </summary>
    public const string ScheduleRunNow = "schedule.runNow";
    public const string RunbooksList = "runbooks.list";
    public const string RunbookSave = "runbook.save";
    public const string RunbookDelete = "runbook.delete";
    public const string ProfilesList = "profiles.list";
    public const string ProfileSave = "profile.save";
    public const string ProfileDelete = "profile.delete";
    public const string ProfileTest = "profile.test";
    public const string JobsList = "jobs.list";
    public const string JobGet = "job.get";
    public const string JobCancel = "job.cancel";
    public const string JobRetryNow = "job.retryNow";
    /// <summary>
    /// Acknowledge uses the plural jobs area, unlike cancel and retryNow, which use job.
    /// </summary>
    public const string JobsAcknowledge = "jobs.acknowledge";
    public const string AccessGet = "access.get";
    public const string AccessSet = "access.set";
    public const string AccessResolve = "access.resolve";
    public const string ServiceAccountGet = "serviceAccount.get";
    public const string ServiceAccountSet = "serviceAccount.set";
    public const string SettingsGet = "settings.get";
    public const string SettingsSave = "settings.save";
    public const string MigrateImport = "migrate.import";
    public const string MigrateScan = "migrate.scan";
}
