/*
 * Records a deployment run as a HistoryJob whose Targets list holds one HistoryTarget per machine,
 * with its status, exit code, message, log paths and registry item counts. HistoryTarget fills a
 * throwaway DeploymentResult and reads its StatusText, so the status wording is defined in one
 * place.
 */
namespace AutoDeployKit.Models;

public sealed class HistoryJob
{
    public string Id { get; set; } = "";
    public string PackageName { get; set; } = "";
    /// <summary>Where the job's payload was.</summary>
    public string PackagePath { get; set; } = "";
    /// <summary>Where the target list came from.</summary>
    public string Source { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public int Concurrency { get; set; }
    public string State { get; set; } = "";
    public List<HistoryTarget> Targets { get; set; } = [];
}

public sealed class HistoryTarget
{
    public string Target { get; set; } = "";
    public DeploymentStatus Status { get; set; }
    /// <summary>
    /// When set, a Failed status reads "Failed (exit code N)". For example, 1603 gives "Failed
    /// (exit code 1603)".
    /// </summary>
    public int? ExitCode { get; set; }
    public string Message { get; set; } = "";
    public string LogFilePath { get; set; } = "";
    public string? LocalLogCopyPath { get; set; }
    /// <summary>
    /// A non-null value makes an Installed status read "Completed" instead of "Installed".
    /// </summary>
    public int? ItemsDone { get; set; }
    public int? ItemsSkipped { get; set; }
    public int? ItemsFailed { get; set; }
    public DateTime? FinishedAt { get; set; }

    /// <summary>Derived rather than stored, so older history lines still render after a wording change.</summary>
    public string StatusText => new DeploymentResult
    {
        Status = Status,
        ItemsDone = ItemsDone,
        ExitCode = ExitCode,
        Message = Message,
    }.StatusText;
}
