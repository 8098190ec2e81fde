/*
 * Covers AccessHints: table rows check which user names count as the target's own accounts, and
 * one fact checks access-denied detection and that the token-filtering hint appears only for a
 * local-looking account.
 */
namespace AutoDeployKit.Tests;

public class AccessHintsTests
{
    /// <summary>
    /// A prefix matching the host's first label, ".", or no prefix counts as local; another domain,
    /// a UPN or null does not.
    /// </summary>
    [Theory]
    [InlineData(@"PC-042\admin", "pc-042.corp.example.com", true)]
    [InlineData(@".\admin", "PC-042", true)]
    [InlineData("admin", "PC-042", true)]
    [InlineData(@"CORP\admin", "PC-042", false)]
    [InlineData("admin@corp.example.com", "PC-042", false)]
    [InlineData(null, "PC-042", false)]
    public void LooksLikeLocalAccount_KnowsTheTargetsOwnAccounts(string? user, string host, bool expected)
    {
        Assert.Equal(expected, AccessHints.LooksLikeLocalAccount(user, host));
    }

    [Fact]
    public void ForAccessDenied_PointsALocalAccountAtTokenFiltering()
    {
        Assert.True(AccessHints.IsAccessDeniedText("Exception from HRESULT: 0x80070005 (E_ACCESSDENIED)"));
        Assert.False(AccessHints.IsAccessDeniedText("The RPC server is unavailable."));
        Assert.Contains("LocalAccountTokenFilterPolicy", AccessHints.ForAccessDenied(@".\admin", "PC-042"));
        Assert.DoesNotContain("LocalAccountTokenFilterPolicy", AccessHints.ForAccessDenied(@"CORP\admin", "PC-042"));
    }
}
