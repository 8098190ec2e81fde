/*
 * Edits one file-or-folder copy step. Load fills the fields from a PackageEntry, and the Source,
 * Destination, Recursive and Policy getters read them back. Problem reports the first thing that
 * blocks a save. Each edit runs Validate to show or hide ProblemText and then raises Changed,
 * except while Load is writing the fields, when the _loading flag holds Changed back.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AutoDeployKit.Models;
using AutoDeployKit.Services;

namespace AutoDeployKit;

/// <summary>
/// Source path, destination path, recursive check and overwrite policy for a
/// file/folder copy.  It validates locally - the destination may contain
/// target path tokens - and raises Changed whenever a field is edited.
/// </summary>
public partial class FileCopyPanel : UserControl
{
    public event EventHandler? Changed;

    /// <summary>
    /// True only inside Load, so programmatic field updates do not raise Changed as if the user had
    /// edited them.
    /// </summary>
    private bool _loading;

    public FileCopyPanel()
    {
        InitializeComponent();
        PolicyBox.ItemsSource = new[]
        {
            new Choice<OverwritePolicy>(OverwritePolicy.Always,  "Always overwrite"),
            new Choice<OverwritePolicy>(OverwritePolicy.IfNewer, "Overwrite only if the source file is newer"),
            new Choice<OverwritePolicy>(OverwritePolicy.Never,   "Never overwrite (skip files that already exist)"),
        };
        PolicyBox.DisplayMemberPath = "Text";
        PolicyBox.SelectedIndex = 0;
        TokenHelp.Text = "Tokens expanded on the target: " +
            string.Join("  ", TargetPathExpander.SupportedTokens.Select(t => "%" + t + "%")) +
            ".  Nothing is deleted before or after copying; extra files on the target are left alone.";
        // Runs once so the panel starts in a consistent state; with both paths empty, no message
        // is shown.
        Validate();
    }

    public string Source => SourceFile.Clean(SourceBox.Text);
    /// <summary>
    /// Trims whitespace first and then surrounding quotes, so a pasted value of "C:\Data" with
    /// spaces around it becomes C:\Data.
    /// </summary>
    public string Destination => DestBox.Text.Trim().Trim('"');
    public bool Recursive => RecursiveBox.IsChecked == true;

    public OverwritePolicy Policy
    {
        get
        {
            if (PolicyBox.SelectedItem is Choice<OverwritePolicy> choice) return choice.Value;
            // Falls back to Always when nothing is selected, matching the default picked in the
            // constructor.
            return OverwritePolicy.Always;
        }
    }

    public void Load(PackageEntry? e)
    {
        _loading = true;
        SourceBox.Text = e?.PackagePath ?? "";
        DestBox.Text = e?.DestinationPath ?? "";
        // A null entry gives an empty form with Recursive ticked and the Always policy.
        RecursiveBox.IsChecked = e?.Recursive ?? true;
        // Selects the matching object out of ItemsSource itself, so SelectedItem is one of the
        // listed choices.
        PolicyBox.SelectedItem =
            ((Choice<OverwritePolicy>[])PolicyBox.ItemsSource).First(
                c => c.Value == (e?.OverwritePolicy ?? OverwritePolicy.Always));
        _loading = false;
        Validate();
    }

    /// <summary>
    /// What would stop this copy from being saved as a step, or null when it looks fine.
    /// When <paramref name="requireSourceExists"/> is false a source that cannot be
    /// reached here is accepted.
    /// </summary>
    public string? Problem(bool requireSourceExists)
    {
        // Checks run in order and the first failure wins; with requireSourceExists, the source
        // must exist as either a file or a directory on this machine.
        if (Source.Length == 0) return "Choose the source file or folder.";
        if (requireSourceExists && !File.Exists(Source) && !Directory.Exists(Source))
            return $"The source was not found: {Source}. Check the path, or the share permissions on this PC.";
        if (Destination.Length == 0) return "Enter the destination folder on the target, e.g. C:\\ProgramData\\Vendor.";
        // Whatever the template check returns is the answer, so its message, or null, passes
        // straight through.
        return TargetPathExpander.ValidateTemplate(Destination);
    }

    private void Validate()
    {
        // Returns early while the ProblemText element has not been set.
        if (ProblemText is null) return;
        // A blank form shows no message; otherwise the existence check is skipped, so an
        // unreachable source is not flagged while editing.
        var problem = Source.Length == 0 && Destination.Length == 0 ? null : Problem(requireSourceExists: false);
        ProblemText.Text = problem ?? "";
        ProblemText.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        Validate();
        if (!_loading) Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Policy_Changed(object sender, SelectionChangedEventArgs e) => Field_Changed(sender, e);

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose the file to copy", Filter = "All files (*.*)|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) SourceBox.Text = dialog.FileName;
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the folder to copy" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) SourceBox.Text = dialog.FolderName;
    }
}
