namespace AutoDeployKit.Services;

/// <summary>
/// A job to run on a target machine: the files to copy, the batch script with its
/// command line, and where the remote log is found.
/// </summary>
internal sealed class RemoteJob
{
    /// <summary>
    /// Every job uses these same two fixed names for its batch script and its result file on the
    /// target.
    /// </summary>
    public const string BatchName = "run.cmd";
    public const string ResultName = "result.txt";

    public List<(string SourcePath, string Name)> Files { get; } = [];
    public string CommandLine { get; set; } = "";
    public string BatchContent { get; set; } = "";
    public string? RemoteLogPath { get; set; }
    public bool LogIsMsi { get; set; }
}
