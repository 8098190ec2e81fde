using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using AutoDeployKit.Models;

namespace AutoDeployKit.ServiceHost;

/// <summary>
/// The remote password, sealed with DPAPI under the service account.
///
/// Nothing reads it but the service, so the secret is protected in the CurrentUser scope of the
/// account the service runs as. The ProtectedBy check exists for the service-account-change
/// scenario: a secret sealed for account A must read as "not stored" to a service running as
/// account B so the user is prompted to re-enter it, rather than DPAPI handing it a bare
/// "decryption failed" mid-launch.
///
/// A decrypted password is cleared from its byte[] after use and handed out as a SecureString.
/// </summary>
public static class CredentialVault
{
    /// <summary>
    /// The entropy must stay byte-identical. Any change makes every stored secret fail Unprotect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AutoDeployKit.CredentialProfiles.v2");

    /// <summary>SID of the account the service is running as. DPAPI binds to exactly this identity.</summary>
    public static string ProtectedBy
    {
        // CanDecrypt compares this case-insensitively with the value stored beside each secret.
        get { using var identity = WindowsIdentity.GetCurrent(); return identity.User?.Value ?? "unknown"; }
    }

    public static byte[] Protect(string password)
    {
        // A null password throws here, before anything is protected.
        var bytes = Encoding.UTF8.GetBytes(password);
        try
        {
            return ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        }
        finally
        {
            // The plaintext bytes are cleared even when Protect throws.
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Whether a stored secret can be read by the account the service is running as right now.
    ///
    /// A mismatched ProtectedBy is reported before attempting to decrypt: DPAPI would produce an
    /// opaque CryptographicException that reads like a corrupt secret, when the real situation (a
    /// service-account change) is recoverable by re-entering the password. A null, zero-length, or
    /// undecryptable (tampered/foreign) secret reports false with a reason rather than throwing.
    /// </summary>
    public static bool CanDecrypt(byte[] secret, string protectedBy, out string problem)
    {
        problem = null;
        if (secret == null || secret.Length == 0)
        {
            problem = "No password stored.";
            return false;
        }
        // The account is compared before decrypting, so a service-account change is reported as
        // recoverable rather than as a decryption failure.
        if (!string.Equals(protectedBy, ProtectedBy, StringComparison.OrdinalIgnoreCase))
        {
            problem = "Encrypted for a different service account. Re-enter the password.";
            return false;
        }
        try
        {
            // The secret is fully decrypted only to prove it can be, and the result is wiped at
            // once.
            var raw = ProtectedData.Unprotect(secret, Entropy, DataProtectionScope.CurrentUser);
            Array.Clear(raw);
            return true;
        }
        catch (CryptographicException)
        {
            problem = "Cannot be decrypted by this service account. Re-enter the password.";
            return false;
        }
    }

    public static RemoteCredential Open(string userName, byte[] secret)
    {
        // Unlike CanDecrypt, failures throw here, e.g. a CryptographicException for a secret
        // sealed under another account.
        var raw = ProtectedData.Unprotect(secret, Entropy, DataProtectionScope.CurrentUser);
        var s = new SecureString();
        try
        {
            string text = Encoding.UTF8.GetString(raw);
            foreach (char c in text) s.AppendChar(c);
            s.MakeReadOnly();
            return new RemoteCredential(userName, s);
        }
        finally
        {
            Array.Clear(raw);
        }
    }
}
