using System.Security;

namespace AutoDeployKit.Models;

/// <summary>
/// Name/password credential for remote (non-local) targets.
/// The password is kept only in a <see cref="SecureString"/> and passed straight
/// to WMI.
/// </summary>
public sealed class RemoteCredential : IDisposable
{
    /// <summary>
    /// Builds a credential from a user name and a password.
    /// </summary>
    public RemoteCredential(string userName, SecureString password)
    {
        // The name is trimmed, and null becomes empty, so a missing or whitespace name makes
        // IsEmpty true.
        UserName = userName?.Trim() ?? string.Empty;
        // The SecureString is stored as given, not copied. Dispose disposes it, so the caller's
        // instance is unusable afterwards.
        Password = password;
    }

    /// <summary>The user name used for remote authentication.</summary>
    public string UserName { get; }

    /// <summary>The password, in a <see cref="SecureString"/>.</summary>
    public SecureString Password { get; }

    /// <summary>True when no user name was supplied (the current user's own token stands in).</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(UserName);

    /// <inheritdoc />
    public void Dispose() => Password.Dispose();
}
