/*
 * TargetName.IsValid accepts bare computer names of up to 15 characters, FQDNs and dotted IPv4.
 * ParseList splits on commas, semicolons, whitespace and line breaks.
 */
namespace AutoDeployKit.Tests;

public class TargetNameTests
{
    [Theory]
    [InlineData("PC-042", true)]
    [InlineData("pc-042.corp.example.com", true)]
    [InlineData("10.0.0.5", true)]
    [InlineData("256.1.1.1", false)]
    [InlineData("1.2.3", false)]
    [InlineData("12345", false)]
    [InlineData("WORKSTATION-0001X", false)]   // a bare NetBIOS name is at most 15 characters
    [InlineData("bad_name", false)]
    [InlineData("-pc", false)]
    [InlineData("pc..corp", false)]
    [InlineData(@"\\PC-042", false)]
    [InlineData("", false)]
    public void IsValid_AcceptsComputerNamesFqdnsAndIpv4(string host, bool expected)
    {
        Assert.Equal(expected, TargetName.IsValid(host));
    }

    [Fact]
    public void ParseList_SplitsTrimsDropsDuplicatesAndRejectsInvalid()
    {
        // PC1 repeats pc1 ignoring case, so it is dropped and the first spelling stays. bad_host
        // appears twice but is listed once in rejected.
        var hosts = TargetName.ParseList(" pc1, PC1;pc2\r\nbad_host\t10.0.0.1  bad_host\n", out var rejected);

        Assert.Equal(["pc1", "pc2", "10.0.0.1"], hosts);
        Assert.Equal(["bad_host"], rejected);
    }
}
