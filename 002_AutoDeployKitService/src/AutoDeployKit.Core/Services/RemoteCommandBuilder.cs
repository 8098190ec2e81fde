using System.Text;
using System.Text.RegularExpressions;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// Builds the command a target PC runs for a package, the list of files to stage for it, and the
/// batch runner that wraps the command and records its exit code in result.txt.
/// </summary>
internal static class RemoteCommandBuilder
{
    public static RemoteJob Build(DeploymentRequest request, string remoteDir, string msiLogPath)
    {
        var job = new RemoteJob();
        string args = request.Arguments?.Trim() ?? "";

        // Names keep only letters, digits, dot, underscore, space and hyphen, so "app (x64).msi"
        // is staged as "app _x64_.msi".
        string packageName = SafeName(Path.GetFileName(request.PackagePath));
        job.Files.Add((request.PackagePath, packageName));
        string remotePackage = Join(remoteDir, packageName);

        switch (request.PackageType)
        {
            case PackageType.Msi:
                var msi = new StringBuilder();
                // The empty "" is the window title; without it start would take the quoted path as
                // the title. /wait holds the batch until msiexec ends.
                msi.Append($"start \"\" /wait msiexec.exe /i \"{remotePackage}\"");

                if (!string.IsNullOrWhiteSpace(request.TransformPath))
                {
                    string name = SafeName(Path.GetFileName(request.TransformPath));
                    job.Files.Add((request.TransformPath, name));
                    msi.Append($" TRANSFORMS=\"{Join(remoteDir, name)}\"");
                }
                if (!string.IsNullOrWhiteSpace(request.PatchPath))
                {
                    string name = SafeName(Path.GetFileName(request.PatchPath));
                    job.Files.Add((request.PatchPath, name));
                    msi.Append($" PATCH=\"{Join(remoteDir, name)}\"");
                }

                // Defaults are added only when the user has not given them: a REBOOT= property, or
                // a /q or -q quiet switch.
                if (!Regex.IsMatch(args, @"(^|\s)REBOOT=", RegexOptions.IgnoreCase))
                    msi.Append(" REBOOT=ReallySuppress");
                if (!Regex.IsMatch(args, @"(^|\s)[/-]q", RegexOptions.IgnoreCase))
                    msi.Append(" /qn");

                // Append the user's switches rather than replacing defaults — e.g. MSIINSTALLPERUSER=1.
                if (args.Length > 0)
                    msi.Append(' ').Append(args);

                job.RemoteLogPath = msiLogPath;
                job.LogIsMsi = true;
                // The verbose log switch always comes last, after the user's arguments.
                msi.Append($" /L*v \"{msiLogPath}\"");
                job.CommandLine = msi.ToString();
                break;

            case PackageType.Exe:
                job.CommandLine = $"start \"\" /wait \"{remotePackage}\"" + (args.Length > 0 ? " " + args : "");
                break;

            case PackageType.PowerShell:
                job.RemoteLogPath = Join(remoteDir, "output.log");
                job.CommandLine = $"powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{remotePackage}\"" +
                                  (args.Length > 0 ? " " + args : "") + $" > \"{job.RemoteLogPath}\" 2>&1";
                break;

            case PackageType.Batch:
                job.RemoteLogPath = Join(remoteDir, "output.log");
                // cmd /c strips one outer pair of quotes, so the extra pair keeps the quoted
                // script path and its arguments intact.
                job.CommandLine = $"cmd.exe /c \"\"{remotePackage}\"" + (args.Length > 0 ? " " + args : "") +
                                  $"\" > \"{job.RemoteLogPath}\" 2>&1";
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(request));
        }

        job.BatchContent = BuildBatch(remoteDir, job.CommandLine);
        return job;
    }

    private static string BuildBatch(string remoteDir, string commandLine)
    {
        // Inside a batch file % is special; escape it for the final command line.
        string escaped = commandLine.Replace("%", "%%");

        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine($"cd /d \"{remoteDir}\"");
        sb.AppendLine(escaped);
        // ERRORLEVEL is saved right after the command, before later lines can change it.
        sb.AppendLine("set \"RC=%ERRORLEVEL%\"");
        // result.txt appears only once the runner has finished: the exit code is written to a
        // temporary file first and then renamed, so the service never reads a half-written file.
        sb.AppendLine($">\"{Join(remoteDir, "result.tmp")}\" echo %RC%");
        sb.AppendLine($"ren \"{Join(remoteDir, "result.tmp")}\" \"{RemoteJob.ResultName}\"");
        sb.AppendLine("exit /b %RC%");
        // Every line ends in CRLF, whatever line endings the input used.
        return sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    private static string Join(string dir, string name) => dir.TrimEnd('\\') + "\\" + name;

    private static string SafeName(string name) => Regex.Replace(name, @"[^A-Za-z0-9._ \-]", "_");
}
