namespace AutoDeployKit.Services;

/// <summary>
/// Recognises "access denied" answers from the admin share and WMI and says what the operator should check.
/// </summary>
public static class AccessHints
{
    /// <summary>True when an error text is an access-denied answer (SMB error 5, WMI 0x80070005, "Access is denied").</summary>
    public static bool IsAccessDeniedText(string? text) =>
        !string.IsNullOrEmpty(text) &&
        (text.Contains("access denied", StringComparison.OrdinalIgnoreCase)
         || text.Contains("access is denied", StringComparison.OrdinalIgnoreCase)
         || text.Contains("0x80070005", StringComparison.OrdinalIgnoreCase)
         || text.Contains("(error 5)", StringComparison.OrdinalIgnoreCase));

    /// <summary>What to check when <paramref name="host"/> refused <paramref name="user"/>.</summary>
    public static string ForAccessDenied(string? user, string host)
    {
        var who = string.IsNullOrWhiteSpace(user) ? "the account in use" : user;
        var text = $"Access denied on {host} for {who}. Check that this account is a member of the local Administrators group on {host} and that the user name and password are right.";
        if (LooksLikeLocalAccount(user, host))
            text += " For a local account, Windows removes admin rights over the network unless LocalAccountTokenFilterPolicy=1 is set on the target.";
        return text + " See Help > Domain vs workgroup setup.";
    }

    /// <summary>True for a local account of the target: HOSTNAME\user, .\user or a bare user name.</summary>
    public static bool LooksLikeLocalAccount(string? user, string host)
    {
        // A blank name or a UPN such as user@domain never counts as local, so these get no
        // token-filter hint.
        if (string.IsNullOrWhiteSpace(user) || user.Contains('@')) return false;
        var slash = user.IndexOf('\\');
        // A bare name such as admin is treated as an account on the target itself.
        if (slash < 0) return true;
        var domain = user[..slash];
        // Only the first label of a dotted host name is compared, so PC1\admin matches host
        // pc1.corp.local.
        var shortHost = host.Split('.')[0];
        return domain == "." || string.Equals(domain, shortHost, StringComparison.OrdinalIgnoreCase);
    }
}
