using System.Net;
using System.Text.RegularExpressions;

namespace AutoDeployKit.Services;

/// <summary>
/// What counts as a target: a computer name, a fully qualified DNS name or an IPv4 address.
/// </summary>
public static class TargetName
{
    /// <summary>
    /// One DNS label: 1 to 63 letters, digits or hyphens, and it may not begin or end with a
    /// hyphen.
    /// </summary>
    private static readonly Regex Label = new(@"^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?$", RegexOptions.Compiled);
    private static readonly Regex Ipv4 = new(@"^\d{1,3}(\.\d{1,3}){3}$", RegexOptions.Compiled);

    /// <summary>True for a computer name ("PC-042"), an FQDN ("pc-042.corp.example.com") or an IPv4 address.</summary>
    public static bool IsValid(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var h = host.Trim();
        if (Ipv4.IsMatch(h))
            return IPAddress.TryParse(h, out _) && h.Split('.').All(o => int.Parse(o) <= 255);
        // 253 characters is the longest DNS name. The check runs on the text before a trailing
        // root dot is trimmed.
        if (h.Length > 253) return false;
        var labels = h.TrimEnd('.').Split('.');
        // A bare computer name is a NetBIOS name (at most 15 characters) and is not all digits.
        if (labels.Length == 1 && (h.Length > 15 || h.All(char.IsDigit))) return false;
        // The last label may not be all digits, so "1.2.3" is rejected rather than taken as a
        // name.
        return labels.All(Label.IsMatch) && !labels[^1].All(char.IsDigit);
    }

    /// <summary>localhost, a loopback address or this PC's own name.</summary>
    public static bool IsLocal(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
        || string.Equals(host.Split('.')[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));

    /// <summary>Splits typed or pasted text into hosts: one per line or separated by commas, semicolons or spaces;
    /// trimmed, duplicates dropped (case-insensitive), invalid entries returned in <paramref name="rejected"/>.</summary>
    public static List<string> ParseList(string? text, out List<string> rejected)
    {
        var hosts = new List<string>();
        rejected = [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (text ?? "").Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Duplicates are dropped before validation, so an invalid entry typed twice appears in
            // rejected only once.
            if (!seen.Add(part)) continue;
            if (IsValid(part)) hosts.Add(part);
            else rejected.Add(part);
        }
        return hosts;
    }
}
