/*
 * Pins down LogPathHelper's path rules. A valid target path is a fully rooted local drive path
 * with no wildcards. A blank or folder-only log setting becomes a default file name built from the
 * package name and a timestamp. The MSI log gets a name of its own, and a local path is mapped
 * onto the target's administrative share.
 */
namespace AutoDeployKit.Tests;

public class LogPathHelperTests
{
    static readonly DateTime Now = new(2026, 6, 11, 9, 30, 12);

    [Theory]
    [InlineData(@"C:\Tools\app.log", true)]
    [InlineData("d:/logs/x", true)]
    [InlineData(@"\\server\share\x.log", false)]
    [InlineData(@"Logs\x.log", false)]
    [InlineData(@"C:x.log", false)]
    [InlineData(@"C:\logs\*.log", false)]
    public void IsValidTargetPath_WantsALocalDriveRootedPath(string path, bool expected)
    {
        Assert.Equal(expected, LogPathHelper.IsValidTargetPath(path));
    }

    [Theory]
    [InlineData("", @"C:\Windows\Temp\AutoDeployKit\SQL_Server_2019-20260611-093012.log")]
    [InlineData(@"D:\Logs\", @"D:\Logs\SQL_Server_2019-20260611-093012.log")]
    [InlineData(@"D:\Logs", @"D:\Logs\SQL_Server_2019-20260611-093012.log")]
    [InlineData(@" ""D:/Logs/sql.txt"" ", @"D:\Logs\sql.txt")]
    public void ResolveLogPath_TreatsBlankAndFoldersAsDefaultNames(string input, string expected)
    {
        // The package name loses its extension and has spaces turned into underscores; the time
        // from Now follows as yyyyMMdd-HHmmss. Surrounding spaces and quotes are trimmed and
        // forward slashes become backslashes.
        Assert.Equal(expected, LogPathHelper.ResolveLogPath(input, "SQL Server 2019.exe", Now));
    }

    [Theory]
    [InlineData(@"C:\L\Install-093012.log", @"C:\L\Install-093012-msi.log")]
    [InlineData(@"C:\L\install.TXT", @"C:\L\install-msi.TXT")]
    [InlineData(@"C:\L\install", @"C:\L\install-msi.log")]
    public void MsiLogPath_NeverSharesTheTranscriptsFile(string log, string expected)
    {
        Assert.Equal(expected, LogPathHelper.MsiLogPath(log));
    }

    [Fact]
    public void ToUncPath_GoesThroughTheAdminShare()
    {
        Assert.Equal(@"\\PC-042\D$\Apps\x.log", LogPathHelper.ToUncPath("PC-042", " d:/Apps/x.log"));
    }
}
