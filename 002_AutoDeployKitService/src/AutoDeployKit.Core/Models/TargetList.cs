namespace AutoDeployKit.Models;

/// <summary>
/// A named roster of target computers.
/// </summary>
public sealed class TargetList
{
    public string Name { get; set; } = "";
    public List<string> Hosts { get; set; } = [];
    /// <summary>The credential profile saved with this list, if any.</summary>
    public long? CredentialProfileId { get; set; }

    /// <summary>
    /// Hosts is copied into a new list, so editing the clone's roster leaves the original
    /// untouched.
    /// </summary>
    public TargetList Clone() => new()
    {
        Name = Name,
        Hosts = Hosts.ToList(),
        CredentialProfileId = CredentialProfileId,
    };
}
