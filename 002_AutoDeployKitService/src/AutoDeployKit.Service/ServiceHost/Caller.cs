using System.Security.Principal;

namespace AutoDeployKit.ServiceHost;

/// <summary>
/// Who is on the other end of a named-pipe connection.
/// </summary>
public sealed class CallerInfo
{
    /// <summary>Display name, for messages and the audit log.</summary>
    public string Name { get; init; } = "";

    /// <summary>The caller's own user SID, when it could be taken from the client's token.</summary>
    public string? Sid { get; init; }

    /// <summary>
    /// Every SID that may stand for this caller.
    /// </summary>
    public HashSet<string> Sids { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Member of local Administrators.</summary>
    public bool IsAdmin { get; init; }

    /// <summary>A network logon token.</summary>
    public bool IsNetworkLogon { get; init; }

    /// <summary>
    /// Resolved through the OS. False means the caller could not be identified.
    /// </summary>
    public bool Identified { get; init; }
}
