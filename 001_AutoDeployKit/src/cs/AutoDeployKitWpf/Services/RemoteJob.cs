namespace AutoDeployKit.Services;

internal sealed class RemoteJob
{
    public const string BatchName = "run.cmd";
    public const string ResultName = "result.txt";

    public string? RemoteLogPath { get; set; }
    public bool LogIsMsi { get; set; }
    public List<(string, string)> Files { get; } = new();
    public string CommandLine { get; set; } = "";
    public string BatchContent { get; set; } = "";
}
