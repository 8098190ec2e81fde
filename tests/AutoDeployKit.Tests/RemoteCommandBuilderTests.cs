/*
 * Fixes the exact commands RemoteCommandBuilder.Build writes for each package type, given the job
 * folder on the target and the MSI log path. For MSI packages it stages the package, transform and
 * patch into the job folder under cleaned-up names. It then adds quiet, no-reboot and verbose-log
 * switches unless the arguments already carry their own. Other types get their own launcher, a
 * generated batch file records the exit code, and file copy packages are rejected because they
 * have no command.
 */
namespace AutoDeployKit.Tests;

public class RemoteCommandBuilderTests
{
    const string Dir = @"C:\ADK\j1";
    const string MsiLog = @"C:\Logs\App-msi.log";

    [Fact]
    public void Msi_StagesOverlays_AndAddsQuietNoRebootAndVerboseLog()
    {
        // Parentheses and # in the file name become underscores in the staged copy, and the
        // arguments are trimmed.
        var job = RemoteCommandBuilder.Build(new DeploymentRequest
        {
            PackageType = PackageType.Msi, PackagePath = "/share/App (x64)#1.msi",
            TransformPath = "/share/site.mst", PatchPath = "/share/fix.msp", Arguments = " ALLUSERS=1 ",
        }, Dir, MsiLog);

        Assert.Equal(
            @"start """" /wait msiexec.exe /i ""C:\ADK\j1\App _x64__1.msi"" " +
            @"TRANSFORMS=""C:\ADK\j1\site.mst"" PATCH=""C:\ADK\j1\fix.msp"" " +
            @"REBOOT=ReallySuppress /qn ALLUSERS=1 /L*v ""C:\Logs\App-msi.log""", job.CommandLine);
        Assert.Equal([("/share/App (x64)#1.msi", "App _x64__1.msi"), ("/share/site.mst", "site.mst"), ("/share/fix.msp", "fix.msp")],
            job.Files.Select(f => (f.SourcePath, f.Name)));
        Assert.True(job.LogIsMsi);
        Assert.Equal(MsiLog, job.RemoteLogPath);
    }

    [Theory]
    [InlineData("/quiet REBOOT=Force", @"""C:\ADK\j1\a.msi"" /quiet REBOOT=Force /L*v")]
    [InlineData("-qb", @"""C:\ADK\j1\a.msi"" REBOOT=ReallySuppress -qb /L*v")]
    public void Msi_KeepsTheOperatorsOwnQuietAndRebootSwitches(string args, string expected)
    {
        // An existing /quiet or REBOOT= setting stops the matching switch from being added. -qb
        // counts as a quiet switch but sets no reboot behaviour, so only REBOOT=ReallySuppress is
        // added.
        var job = RemoteCommandBuilder.Build(new DeploymentRequest { PackagePath = "a.msi", Arguments = args }, Dir, MsiLog);

        Assert.Contains(expected, job.CommandLine);
    }

    [Theory]
    [InlineData(PackageType.Exe, "setup.exe", "/S", @"start """" /wait ""C:\ADK\j1\setup.exe"" /S", null)]
    [InlineData(PackageType.PowerShell, "go.ps1", "-Mode Full",
        @"powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File ""C:\ADK\j1\go.ps1"" -Mode Full > ""C:\ADK\j1\output.log"" 2>&1",
        @"C:\ADK\j1\output.log")]
    [InlineData(PackageType.Batch, "go.cmd", "",
        @"cmd.exe /c """"C:\ADK\j1\go.cmd"""" > ""C:\ADK\j1\output.log"" 2>&1",
        @"C:\ADK\j1\output.log")]
    public void OtherTypes_GetTheirOwnCommandLine(PackageType type, string file, string args, string expected, string? log)
    {
        // PowerShell and batch output goes into output.log in the job folder, which then serves as
        // the remote log; an exe run has no remote log.
        var job = RemoteCommandBuilder.Build(new DeploymentRequest { PackageType = type, PackagePath = file, Arguments = args }, Dir, MsiLog);

        Assert.Equal(expected, job.CommandLine);
        Assert.Equal(log, job.RemoteLogPath);
        Assert.False(job.LogIsMsi);
    }

    [Fact]
    public void Batch_RunsTheCommandAndRecordsItsExitCodeInResultTxt()
    {
        // Percent signs in the arguments must be doubled inside the batch file, or cmd would
        // expand them as variables.
        var job = RemoteCommandBuilder.Build(
            new DeploymentRequest { PackageType = PackageType.Exe, PackagePath = "setup.exe", Arguments = "/D=%ProgramFiles%" }, Dir, MsiLog);

        // The exit code is written to result.tmp and then renamed to result.txt, so result.txt
        // only appears once it is complete. Lines end in CRLF, and code page 65001 is UTF-8.
        Assert.Equal(string.Join("\r\n",
            "@echo off",
            "chcp 65001 >nul",
            @"cd /d ""C:\ADK\j1""",
            @"start """" /wait ""C:\ADK\j1\setup.exe"" /D=%%ProgramFiles%%",
            @"set ""RC=%ERRORLEVEL%""",
            @">""C:\ADK\j1\result.tmp"" echo %RC%",
            @"ren ""C:\ADK\j1\result.tmp"" ""result.txt""",
            "exit /b %RC%", ""), job.BatchContent);
    }

    [Fact]
    public void DirectTypes_HaveNoCommandLine()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            RemoteCommandBuilder.Build(new DeploymentRequest { PackageType = PackageType.FileCopy, PackagePath = "x" }, Dir, MsiLog));
    }
}
