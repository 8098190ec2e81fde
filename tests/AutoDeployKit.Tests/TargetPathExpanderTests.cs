/*
 * Tests for TargetPathExpander, which checks destination templates that use %TOKEN% placeholders.
 * It previews a template with typical Windows values and expands it for each target through a
 * lookup function.
 */
namespace AutoDeployKit.Tests;

public class TargetPathExpanderTests
{
    [Theory]
    [InlineData(@"%ProgramFiles%\Contoso", null)]
    [InlineData(@"%systemdrive%\Tools", null)]
    [InlineData(@"D:\Tools", null)]
    [InlineData(@"%AppData%\Contoso", "%AppData% is not a supported token")]
    [InlineData(@"C:\50%\Tools", "no closing partner")]
    [InlineData(@"%COMPUTERNAME%\Tools", "full local path")]
    [InlineData(@"\\server\share", "full local path")]
    [InlineData(@"Tools\App", "full local path")]
    [InlineData(" ", "Type the destination")]
    public void ValidateTemplate_AllowsKnownTokensAndLocalPathsOnly(string template, string? problem)
    {
        // A template must yield a full local path that starts with a drive letter or a supported
        // token, matched ignoring case. A leading %COMPUTERNAME%, a UNC path or a relative path is
        // refused. A lone % has no closing partner, and blank input asks for a destination.
        var result = TargetPathExpander.ValidateTemplate(template);

        if (problem is null) Assert.Null(result);
        else Assert.Contains(problem, result);
    }

    [Fact]
    public void PreviewExample_FillsTypicalWindowsValues()
    {
        Assert.True(TargetPathExpander.HasTokens(@"%ProgramFiles(x86)%\App"));
        Assert.False(TargetPathExpander.HasTokens(@"C:\App"));
        // COMPUTERNAME previews as PC-042. An unknown token like %Vendor% stays as typed instead
        // of failing.
        Assert.Equal(@"C:\Program Files (x86)\App\PC-042", TargetPathExpander.PreviewExample(@"%ProgramFiles(x86)%\App\%COMPUTERNAME%"));
        Assert.Equal(@"C:\Program Files\%Vendor%", TargetPathExpander.PreviewExample(@"%ProgramFiles%\%Vendor%"));   // still being typed
    }

    [Fact]
    public void Expand_UsesTheTargetsValues_AndFailsOnAnUnknownOne()
    {
        // GetValueOrDefault acts as the lookup. It gives null for PUBLIC, which makes Expand throw
        // a Failed DeploymentException that names the token.
        var target = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["ProgramFiles"] = @"E:\Apps" };

        Assert.Equal(@"E:\Apps\Contoso", TargetPathExpander.Expand(@"%ProgramFiles%\Contoso", target.GetValueOrDefault));
        var ex = Assert.Throws<DeploymentException>(() => TargetPathExpander.Expand(@"%PUBLIC%\Desktop", target.GetValueOrDefault));
        Assert.Equal(DeploymentStatus.Failed, ex.Status);
        Assert.Contains("%PUBLIC%", ex.Message);
    }
}
