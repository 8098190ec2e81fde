/*
 * Asks for an administrator account for one or more target computers and returns the typed user
 * and secure password as a RemoteCredential. The prompt is worded by how many non-blank names were
 * given. The OK handler closes the window with a true result only when a typed user also has a
 * password.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using AutoDeployKit.Models;

namespace AutoDeployKit;

public partial class CredentialWindow : Window
{
    public CredentialWindow(string target) : this(new[] { target }) { }

    public CredentialWindow(IReadOnlyList<string> targets)
    {
        InitializeComponent();
        PromptText.Text = PromptFor(targets);
        Loaded += (_, _) => UserBox.Focus();
    }

    private static string PromptFor(IReadOnlyList<string> targets)
    {
        // Null input counts as empty, blank names are dropped and the rest are trimmed, so { " pc1
        // ", "" } gives one name and the prompt for "pc1".
        var names = (targets ?? System.Array.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
        if (names.Count == 0) return "Enter an administrator account for the target computers.";
        if (names.Count == 1) return $"Enter an administrator account for {names[0]}";
        return $"Enter an administrator account for these {names.Count} computers (used once for the whole job):";
    }

    public RemoteCredential GetCredential()
    {
        var credential = new RemoteCredential(UserBox.Text, PasswordBox.SecurePassword);
        // This freezes the password against later edits, and is skipped when the credential
        // reports itself empty.
        if (!credential.IsEmpty) credential.Password.MakeReadOnly();
        return credential;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A typed user with no password is almost certainly a mistake.
        if (UserBox.Text.Trim().Length > 0 && PasswordBox.SecurePassword.Length == 0)
        {
            MessageBox.Show(this, "Enter the password for this account.", "Credentials",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // DialogResult stays unset, so the window remains open for another try.
            return;
        }
        DialogResult = true;
    }
}
