/*
 * Keeps job states as string constants rather than an enum, so each stored or sent value is
 * exactly the text of its member name.
 */
using AutoDeployKit.Models;
using AutoDeployKit.Services;

namespace AutoDeployKit.ServiceHost;

/// <summary>
/// Job status strings.
/// </summary>
public static class JobStatus
{
    public const string Queued = "Queued";
    public const string Running = "Running";
    public const string WaitingRetry = "WaitingRetry";
    public const string Succeeded = "Succeeded";
    public const string Failed = "Failed";
    public const string Cancelled = "Cancelled";
}
