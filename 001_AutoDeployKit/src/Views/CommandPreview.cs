using AutoDeployKit.Models;
using AutoDeployKit.Services;

namespace AutoDeployKit;

/// <summary>
/// The package editor's command preview. The line is built by <see cref="RemoteCommandBuilder"/>, the
/// same code a deployment uses, so the preview says exactly what the target will run; only the job's
/// staging folder and the log's time stamp differ from run to run.
/// </summary>
internal static class CommandPreview
{
    /// <summary>Where a job's files are staged on the target, as the preview shows it.</summary>
    private const string StagingFolder = LogPathHelper.DefaultFolder + @"\<job>";

    public static string For(PackageType type, string package, string transform, string patch, string args)
    {
        string path = SourceFile.Clean(package);
        if (path.Length == 0) return "Choose the package file to see the command the target runs.";

        var request = new DeploymentRequest
        {
            PackageType = type,
            PackagePath = path,
            TransformPath = type == PackageType.Msi ? SourceFile.Clean(transform) : null,
            PatchPath = type == PackageType.Msi ? SourceFile.Clean(patch) : null,
            Arguments = args ?? "",
        };
        string msiLog = LogPathHelper.MsiLogPath(LogPathHelper.DefaultLogPath(Path.GetFileName(path), DateTime.Now));
        var job = RemoteCommandBuilder.Build(request, StagingFolder, msiLog);
        return job.CommandLine + "\n\nCopied to " + StagingFolder + " on the target first: " +
               string.Join(", ", job.Files.Select(f => f.Name)) + ". Started by " + RemoteJob.BatchName +
               ", which records the exit code in " + RemoteJob.ResultName + ".";
    }
}
