/*
 * Runs DeploymentService.Deploy against targets that cannot succeed from a test machine: a name
 * that cannot be resolved, a loopback address with no listener on ports 445 and 135, and a request
 * whose token is already cancelled. Each case must still end in a finished result. That result's
 * message gives the reason, and its log path points at the default folder on the target. The
 * transcript is kept as a local copy, since it could not be saved on the target.
 */
namespace AutoDeployKit.Tests;

/// <summary>DeploymentService.Deploy on the paths this machine can take: no Windows target answers here.</summary>
public sealed class DeploymentServiceTests : IDisposable
{
    private readonly string _logs = Path.Combine(Path.GetTempPath(), "adk-deploy-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_logs)) Directory.Delete(_logs, recursive: true);
    }

    [Theory]
    [InlineData("nohost.invalid", false, DeploymentStatus.ConnectionFailed, new[] { "'nohost.invalid' cannot be resolved" })]
    [InlineData("127.0.0.1", false, DeploymentStatus.ConnectionFailed, new[] { "445", "135" })]
    [InlineData("127.0.0.1", true, DeploymentStatus.Cancelled, new[] { "Cancelled" })]
    public void Deploy_ends_in_a_result_with_its_transcript(string target, bool cancelled, DeploymentStatus status, string[] expected)
    {
        using var cts = new CancellationTokenSource();
        if (cancelled) cts.Cancel();
        var request = new DeploymentRequest { Target = target, PackagePath = "setup.msi" };

        var result = new DeploymentService(_logs).Deploy(request, _ => true, cancellationToken: cts.Token);

        Assert.Equal(status, result.Status);
        Assert.All(expected, text => Assert.Contains(text, result.Message));
        Assert.NotNull(result.FinishedAt);
        Assert.Equal("setup.msi", result.PackageName);
        Assert.False(result.LogSavedOnTarget);
        Assert.NotNull(result.LogWarning);
        Assert.StartsWith(LogPathHelper.DefaultFolder + @"\setup-", result.LogFilePath);
        // The local log copy must contain the full result message.
        Assert.Contains(result.Message, File.ReadAllText(result.LocalLogCopyPath!));
    }
}
