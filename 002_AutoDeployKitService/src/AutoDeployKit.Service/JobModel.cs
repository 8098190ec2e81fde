/*
 * Holds the data for one queued job: the job record, a snapshot of what it runs, per-target
 * progress records, and the target status strings. Statuses are plain strings checked against
 * TargetStatus rather than an enum, so any stored value must match those constants. IsSuccess
 * matches its set without regard to case, while IsActive matches its values exactly.
 */
using System;
using System.Collections.Generic;
using AutoDeployKit.Models;
using AutoDeployKit.Shared;

namespace AutoDeployKit.ServiceHost;

/// <summary>
/// The contents of a job are copied in here, and the copy travels with the JobRecord.
/// </summary>
public sealed class JobSnapshot
{
    public PackageEntry? Package { get; set; }
    public RunbookDto? Runbook { get; set; }
    /// <summary>
    /// Keys that differ only in case are treated as the same entry, so adding both throws.
    /// </summary>
    public Dictionary<string, PackageEntry> RunbookPackages { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

// One queued job (one run, or one retry - either way one run id).
public sealed class JobRecord
{
    public string Id { get; set; } = "";
    public long? ScheduleId { get; set; }
    public string Source { get; set; } = "";          // package | runbook
    public string Name { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string PackagePath { get; set; } = "";
    public JobItemKind ItemKind { get; set; }
    public string Status { get; set; } = "Queued";    // Queued|Running|Succeeded|PartialSuccess|Failed|Cancelled
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public int Concurrency { get; set; } = 8;
    public CredentialMode CredentialMode { get; set; }
    public long? CredentialProfileId { get; set; }   // set when CredentialMode = Profile
    public string CredentialLabel { get; set; } = "";
    public string RequestedBy { get; set; } = "";
    public bool RetryOffline { get; set; }
    public int RetryIntervalMinutes { get; set; } = 30;
    // Unattended runs (started by schedule) can retry past the wall-clock
    // duration; this sets when offline retries stop for good.
    public DateTime? RetryExpiresAt { get; set; }
    public JobSnapshot Snapshot { get; set; } = new();
}

/// <summary>
/// Progress for one machine in a job, with its own credential fields next to the job-level ones.
/// </summary>
public sealed class JobTargetRecord
{
    public string Target { get; set; } = "";
    public string Status { get; set; } = "Pending";
    public long? CredentialProfileId { get; set; }
    public string CredentialLabel { get; set; } = "";
    public int Attempts { get; set; }
    public DateTime? NextRetryAt { get; set; }        // set when the machine is offline
}

public static class TargetStatus
{
    public const string Pending = "Pending";
    public const string Running = "Running";
    public const string WaitingRetry = "WaitingRetry";
    public const string Offline = "Offline";
    public const string Succeeded = "Succeeded";
    public const string NotRun = "NotRun";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// Besides Succeeded, the install outcomes "Installed", "Skipped" and the two reboot variants
    /// also count as success. "installed" matches too, because the comparer ignores case.
    /// </summary>
    static readonly HashSet<string> Success =
        new(StringComparer.OrdinalIgnoreCase)
        { Succeeded, "Installed", "Skipped", "InstalledRebootRequired", "InstalledRebooting" };

    public static bool IsSuccess(string s) => Success.Contains(s);
    /// <summary>
    /// Constant patterns compare strings exactly, so "pending" is not active even though IsSuccess
    /// would accept "succeeded".
    /// </summary>
    public static bool IsActive(string s) => s is Pending or Running or WaitingRetry;
}
