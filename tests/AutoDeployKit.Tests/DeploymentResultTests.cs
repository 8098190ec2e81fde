/*
 * Checks how DeploymentResult.ApplyExitCode turns an installer exit code into a status and
 * message. Zero and the two reboot codes count as success with no message, 1618 gets its own
 * explanation, and any other code fails with a generic message that names the code.
 */
namespace AutoDeployKit.Tests;

public class DeploymentResultTests
{
    [Theory]
    [InlineData(0, DeploymentStatus.Installed, "")]
    [InlineData(3010, DeploymentStatus.InstalledRebootRequired, "")]
    [InlineData(1641, DeploymentStatus.InstalledRebooting, "")]
    [InlineData(1618, DeploymentStatus.Failed, "The installer returned exit code 1618: another installation is already in progress on the target")]
    [InlineData(42, DeploymentStatus.Failed, "The installer returned exit code 42.")]
    public void ApplyExitCode_MapsInstallerCodes(int code, DeploymentStatus status, string message)
    {
        var result = new DeploymentResult();

        result.ApplyExitCode(code);

        Assert.Equal(((int?)code, status, message), (result.ExitCode, result.Status, result.Message));
        Assert.Equal(status != DeploymentStatus.Failed, result.IsSuccess);
    }
}
