/*
 * Tests for TargetImport, which turns pasted text or a CSV export into deployable hosts plus a
 * per-line report. Parse returns the kept Hosts, the counts, the detected Format and Rows that
 * give each skipped line's kind and reason. CountText sums up the same input against hosts already
 * added, for a short label.
 */
namespace AutoDeployKit.Tests;

public class TargetImportTests
{
    [Fact]
    public void Parse_TxtList_KeepsNormalizedHostsAndReportsTheRest()
    {
        var report = TargetImport.Parse("# lab PCs\r\nPC-01, pc-02\r\n\r\n\"\\\\PC-03.\"\r\npc-01\r\nnot_a_host!\r\n");

        Assert.Equal(["PC-01", "pc-02", "PC-03"], report.Hosts);
        Assert.Equal((1, 1, 1, 1), (report.Duplicates, report.Rejected, report.CommentLines, report.BlankLines));
        Assert.Contains(report.Rows, r => r is { Kind: TargetImportRowKind.Duplicate, Line: 5, Detail: "same as line 2" });
        Assert.Equal("TXT list", report.Format);
    }

    [Fact]
    public void Parse_CsvWithHeading_ReadsTheHostColumnOnly()
    {
        var text = "#TYPE Selected.Microsoft.ActiveDirectory.Management.ADComputer\n" +
                   "\"DistinguishedName\",\"DNSHostName\",\"Name\"\n" +
                   "\"CN=PC01,OU=Lab,DC=corp\",\"pc01.corp.example.com\",\"PC01\"\n" +
                   "\"CN=PC02,OU=Lab,DC=corp\",\"\",\"PC02\"\n";

        var report = TargetImport.Parse(text);

        Assert.Equal("CSV, column \"DNSHostName\"", report.Format);
        Assert.Equal(["pc01.corp.example.com"], report.Hosts);
        Assert.Contains(report.Rows, r => r is { Kind: TargetImportRowKind.Rejected, Line: 4, Detail: "empty" });
    }

    [Theory]
    [InlineData("300.1.1.1", "not a valid IPv4 address")]
    [InlineData("fe80::1", "IPv6 addresses, ports and URLs are not supported")]
    [InlineData("WORKSTATION-0042-X", "computer names have at most 15 characters")]
    [InlineData("pc_01!", "not a computer name, FQDN or IPv4 address")]
    public void Parse_RejectsWithTheReason(string host, string reason)
    {
        var row = Assert.Single(TargetImport.Parse(host).Rows);
        Assert.Equal((TargetImportRowKind.Rejected, reason), (row.Kind, row.Detail));
    }

    [Theory]
    [InlineData("", "")]
    [InlineData("pc-02\npc-03", "2 computers")]
    [InlineData("pc-01\npc-02\npc-02\nbad!", "1 computer (1 already added; 1 duplicate; 1 not valid: bad!)")]
    public void CountText_CountsNewHostsAndNamesWhatIsLeftOut(string text, string expected)
    {
        // "pc-01" matches the existing "PC-01" ignoring case, so only pc-02 is new. The repeat of
        // pc-02 counts as a duplicate, and the invalid host is named. Empty text gives an empty
        // string.
        Assert.Equal(expected, TargetImport.CountText(text, ["PC-01"]));
    }
}
