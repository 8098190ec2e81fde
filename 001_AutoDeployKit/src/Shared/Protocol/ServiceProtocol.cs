/*
 * Defines the data shapes passed to and from the service: schedules, runbooks, credential profiles
 * and their tests, jobs with per-target results, access control, the service account and settings,
 * migration input and output, and small request wrappers. The only logic is in default values and
 * the computed MigrateResult.Summary. When serialized with PipeProtocol's Json options, properties
 * appear in camelCase and null values are omitted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using AutoDeployKit.Models;

namespace AutoDeployKit.Shared;

// AutoDeployKit Service is the single worker; every other surface is a client
// of it and talks to the service over a Windows named pipe as length-prefixed
// JSON (see PipeProtocol). The payload types below are plain data.

// ---------------------------------------------------------------- schedules

/// <summary>A saved recurring/one-off job definition.</summary>
public sealed class ScheduleDto
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// New schedules start enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public JobItemKind ItemKind { get; set; }
    public string ItemName { get; set; } = "";
    public List<string> TargetLists { get; set; } = new();
    public List<string> Hosts { get; set; } = new();
    public CredentialMode CredentialMode { get; set; } = CredentialMode.TargetListDefault;
    /// <summary>
    /// Nullable so a schedule can name no profile; a null value is omitted from the JSON.
    /// </summary>
    public long? CredentialProfileId { get; set; }
    public ScheduleRecurrence Recurrence { get; set; } = ScheduleRecurrence.Daily;
    /// <summary>
    /// Defaults to the moment the object is created. ScheduleMath takes both the first eligible run
    /// and the daily time of day from it.
    /// </summary>
    public DateTime StartAt { get; set; } = DateTime.Now;
    /// <summary>
    /// An empty list makes a weekly schedule run on StartAt's weekday.
    /// </summary>
    public List<DayOfWeek> DaysOfWeek { get; set; } = new();
    /// <summary>
    /// Values outside 1–31 fall back to StartAt's day, and days past the end of a month are clamped
    /// to its last day.
    /// </summary>
    public int DayOfMonth { get; set; } = 1;
    public int Concurrency { get; set; } = 10;
    public bool RetryOffline { get; set; } = true;
    /// <summary>
    /// These retry defaults equal ServiceSettingsDto's DefaultRetryIntervalMinutes and
    /// DefaultRetryExpiryHours.
    /// </summary>
    public int RetryIntervalMinutes { get; set; } = 30;
    public int RetryExpiryHours { get; set; } = 24;
    public DateTime? NextRunAt { get; set; }
    public DateTime? LastRunAt { get; set; }
    public string? LastJobId { get; set; }
    public string? LastJobStatus { get; set; }
}

// ---------------------------------------------------------------- runbooks

/// <summary>One step of a runbook.</summary>
public sealed class RunbookStepDto
{
    public RunbookStepKind Kind { get; set; }
    public string? PackageName { get; set; }
    /// <summary>
    /// A step defaults to stopping on error, with a 15-minute reboot wait.
    /// </summary>
    public bool StopOnError { get; set; } = true;
    public int RebootWaitMinutes { get; set; } = 15;
}

/// <summary>A reusable, named, ordered list of steps.</summary>
public sealed class RunbookDto
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<RunbookStepDto> Steps { get; set; } = new();
    public DateTime UpdatedAt { get; set; }
}

// ---------------------------------------------------------------- credential profiles

/// <summary>A named credential, referenced by target lists and schedules. The
/// password itself never appears here; a profile only carries CanDecrypt/Problem
/// so the window can ask for it to be re-entered rather than show a value.</summary>
public sealed class CredentialProfileDto
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a blank profile made by the window is not flagged as needing a
    /// password.
    /// </summary>
    public bool CanDecrypt { get; set; } = true;
    public string? Problem { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// A default value (DateTime.MinValue) shows as a blank Changed column in the profiles grid.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Together with UsedBySchedules, this feeds the grid's usage column and the warning shown
    /// before a delete.
    /// </summary>
    public int UsedByLists { get; set; }
    public int UsedBySchedules { get; set; }
}

public sealed class CredentialProfileSave
{
    /// <summary>
    /// Sent as 0 by the window for a profile that has not been saved yet.
    /// </summary>
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>Only set when a new password was typed; encrypted by the
    /// service and never sent back.</summary>
    public string? Password { get; set; }
}

public sealed class ProfileTestRequest
{
    /// <summary>
    /// The profile is identified by Id alone; no password travels with a test.
    /// </summary>
    public long Id { get; set; }
    public string Host { get; set; } = "";
}

/// <summary>Result of testing a profile against one host: admin share and WMI
/// checks.</summary>
public sealed class ProfileTestResult
{
    public string Host { get; set; } = "";
    /// <summary>
    /// The window treats the value "Unreachable" specially and prints only Overall and Message.
    /// </summary>
    public string Overall { get; set; } = "";
    /// <summary>
    /// When this is empty or whitespace, the window likewise omits the share and WMI details.
    /// </summary>
    public string Share { get; set; } = "";
    public string Wmi { get; set; } = "";
    public string Message { get; set; } = "";
}

// ---------------------------------------------------------------- durable jobs

public sealed class JobTargetDto
{
    public string Target { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Null when no exit code was recorded; it is then left out of the JSON.
    /// </summary>
    public int? ExitCode { get; set; }
    public string Message { get; set; } = "";
    public string LogFilePath { get; set; } = "";
    public string CredentialLabel { get; set; } = "";
    public int Attempts { get; set; }
    public DateTime? NextRetryAt { get; set; }
    public DateTime? FinishedAt { get; set; }

    /// <summary>
    /// Together with the two counts below, nullable so that a target without item counts sends
    /// none.
    /// </summary>
    public int? ItemsDone { get; set; }
    public int? ItemsSkipped { get; set; }
    public int? ItemsFailed { get; set; }

    public string Steps { get; set; } = "";
}

public sealed class JobDto
{
    public string Id { get; set; } = "";
    public string Source { get; set; } = "";
    public long? ScheduleId { get; set; }
    public string Name { get; set; } = "";
    public JobItemKind ItemKind { get; set; }
    public string ItemName { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public int Concurrency { get; set; }
    public bool RetryOffline { get; set; }
    public int RetryIntervalMinutes { get; set; }
    public DateTime? RetryExpiresAt { get; set; }
    public string CredentialLabel { get; set; } = "";
    public string RequestedBy { get; set; } = "";
    public int Total { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Waiting { get; set; }
    public bool Acknowledged { get; set; }
    /// <summary>
    /// Nullable, so a job can be sent without its target list.
    /// </summary>
    public List<JobTargetDto>? Targets { get; set; }
}

// ---------------------------------------------------------------- access control

public sealed class AccessEntryDto
{
    public string Sid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
}

public sealed class AccessSettingsDto
{
    public AccessMode Mode { get; set; }
    public List<AccessEntryDto> Entries { get; set; } = new();
}

// ---------------------------------------------------------------- service settings

/// <summary>The account the Windows service itself runs as, separate from any
/// target's deployment credential.</summary>
public sealed class ServiceAccountInfo
{
    public bool IsLocalSystem { get; set; }
    public string CurrentAccount { get; set; } = "";
    public string ConfiguredAccount { get; set; } = "";
    public bool RunningAsWindowsService { get; set; }
    public string Note { get; set; } = "";
}

public sealed class ServiceAccountChange
{
    public string Account { get; set; } = "";
    /// <summary>
    /// Nullable and omitted when null, so an account change need not carry a password.
    /// </summary>
    public string? Password { get; set; }
}

public sealed class ServiceSettingsDto
{
    public int DefaultRetryIntervalMinutes { get; set; } = 30;
    public int DefaultRetryExpiryHours { get; set; } = 24;
    public int MaxParallelJobs { get; set; } = 4;
    public int HistoryKeepDays { get; set; } = 365;
    public List<string> MigrationLog { get; set; } = new();
}

// ---------------------------------------------------------------- migration / maintenance

public sealed class MigrateImportRequest
{
    public string Source { get; set; } = "";
    /// <summary>
    /// The three JSON payloads are independent and nullable; any that are null are omitted.
    /// </summary>
    public string? LibraryJson { get; set; }
    public string? TargetListsJson { get; set; }
    public string? HistoryJson { get; set; }
}

public sealed class MigrateResult
{
    public int Packages { get; set; }
    public int Folders { get; set; }
    public int TargetLists { get; set; }
    public int HistoryJobs { get; set; }
    public List<string> Notes { get; set; } = new();

    /// <summary>
    /// A get-only property, which System.Text.Json still writes when serializing. For example, it
    /// gives "3 package(s), 1 folder(s), 2 target list(s), 0 history job(s)".
    /// </summary>
    public string Summary => $"{Packages} package(s), {Folders} folder(s), {TargetLists} target list(s), {HistoryJobs} history job(s)";
}

public sealed class IdRequest
{
    public long Id { get; set; }
    /// <summary>
    /// The window's delete request sets only Id, so JobId stays null and is omitted.
    /// </summary>
    public string? JobId { get; set; }
}

public sealed class JobsQuery
{
    public bool FailedOnly { get; set; }
    /// <summary>
    /// Defaults to 200 jobs per query.
    /// </summary>
    public int Limit { get; set; } = 200;
}

public sealed class AcknowledgeRequest
{
    public List<string> JobIds { get; set; } = new();
}

public sealed class NameRequest
{
    public string Name { get; set; } = "";
}

public sealed class LibraryPayload
{
    public List<PackageEntry> Packages { get; set; } = new();
    public List<string> Folders { get; set; } = new();
}

// ---------------------------------------------------------------- history

public sealed class HistoryQuery
{
    /// <summary>
    /// Defaults to 500 entries per query.
    /// </summary>
    public int Limit { get; set; } = 500;
}
