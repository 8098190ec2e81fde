/*
 * Shows the service's credential profiles in a grid and edits one profile at a time. Each change
 * goes through a ServiceClient call ("profiles.list", "profile.save", "profile.delete" or
 * "profile.test") and is followed by a full reload of the list from the service. The _editing
 * field holds the profile bound to the editor: selecting a grid row loads it, and ReloadAsync uses
 * it to restore the selection after a refresh. A profile with Id 0 is a new, unsaved one, and the
 * delete and test handlers treat it as if nothing were selected. The typed password goes only into
 * the save request and is cleared once the save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;

namespace AutoDeployKit.ServiceUi;

/// <summary>Lists, edits, deletes and tests the credential profiles held by
/// AutoDeployKit Service. Passwords are sent once and never shown again.</summary>
public partial class CredentialProfilesWindow : Window
{
    private readonly ServiceClient _svc = ServiceClient.Instance;
    /// <summary>
    /// Replaced as a whole on every successful reload; never edited in place.
    /// </summary>
    private List<CredentialProfileDto> _profiles = new();
    /// <summary>
    /// Null before the first load and after a delete; a fresh DTO with Id 0 while a new profile is
    /// being typed.
    /// </summary>
    private CredentialProfileDto? _editing;

    public CredentialProfilesWindow()
    {
        InitializeComponent();
        // The list is fetched each time the window loads; failures of the list call are reported
        // inside ReloadAsync.
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// select names the profile id to highlight after the reload; when it is null, the id of the
    /// profile being edited is used instead.
    /// </summary>
    private async Task ReloadAsync(long? select = null)
    {
        try
        {
            _profiles = await _svc.CallAsync<List<CredentialProfileDto>>("profiles.list", null);
        }
        catch (Exception ex)
        {
            Ui.Error(this, ex, "Credential profiles");
            // On failure the grid keeps its previous rows and the selection is left untouched.
            return;
        }

        List<Row> rows = _profiles.Select(p => new Row(p)).ToList();
        ProfileGrid.ItemsSource = rows;
        StatusLine.Text = $"{_profiles.Count} profile(s). Stored encrypted in AutoDeployKit Service's database on {_svc.Hello?.MachineName}.";

        // Selection priority is the explicit id, then the edited profile's id, then the first row,
        // then a blank new profile. For example, after a new profile is saved, Save_Click passes
        // the returned id (say 7), so row 7 is selected even though _editing still has Id 0.
        long? id = select ?? _editing?.Id;
        Row? row = rows.FirstOrDefault(r => r.Profile.Id == id);
        if (row != null)
        {
            // Each reload builds new Row objects, so setting the selection fires
            // ProfileGrid_SelectionChanged, which loads the freshly fetched DTO into the editor.
            ProfileGrid.SelectedItem = row;
        }
        else if (_profiles.Count > 0)
        {
            ProfileGrid.SelectedIndex = 0;
        }
        else
        {
            NewProfile();
        }
    }

    private void ProfileGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, as NewProfile makes, is ignored, so the blank profile stays in the
        // editor.
        if (ProfileGrid.SelectedItem is Row row)
        {
            Load(row.Profile);
        }
    }

    private void Load(CredentialProfileDto p)
    {
        _editing = p;
        EditorTitle.Text = p.Id == 0 ? "New profile" : "Edit \"" + p.Name + "\"";
        NameBox.Text = p.Name;
        UserBox.Text = p.UserName;
        NotesBox.Text = p.Notes;
        PasswordBox.Clear();
        // There are three hints: a new profile, a stored password that decrypts, or one the
        // service reports it cannot decrypt, which shows the service's Problem text when it has
        // one.
        PasswordHint.Text = p.Id == 0
            ? "Sent once to AutoDeployKit Service, which encrypts it with DPAPI."
            : p.CanDecrypt
                ? "Leave empty to keep the stored password."
                : "Re-enter the password: " + (p.Problem ?? "it cannot be decrypted.");
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        NewProfile();
    }

    private void NewProfile()
    {
        // The selection is cleared first so the grid no longer points at the profile being
        // replaced; the resulting null selection is ignored by the handler.
        ProfileGrid.SelectedItem = null;
        Load(new CredentialProfileDto());
        NameBox.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        CredentialProfileSave save = new()
        {
            Id = _editing?.Id ?? 0,
            Name = NameBox.Text.Trim(),
            UserName = UserBox.Text.Trim(),
            Notes = NotesBox.Text.Trim(),
            Password = PasswordBox.Password.Length > 0 ? PasswordBox.Password : null,
        };
        try
        {
            long id = await _svc.CallAsync<long>("profile.save", save);
            // The password is wiped from the request and the box as soon as it has been sent, and
            // the finally block wipes the request again on the failure path.
            save.Password = null;
            PasswordBox.Clear();
            await ReloadAsync(id);
            // Written after the reload so it replaces the profile count that ReloadAsync just put
            // there.
            StatusLine.Text = "Saved \"" + save.Name + "\". The password is encrypted by AutoDeployKit Service and is not shown again.";
        }
        catch (Exception ex)
        {
            Ui.Error(this, ex, "Credential profile");
        }
        finally
        {
            save.Password = null;
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        CredentialProfileDto? profile = _editing;
        // With no saved profile there is nothing to delete, so the editor is simply reset to a
        // blank profile.
        if (profile == null || profile.Id <= 0)
        {
            NewProfile();
            return;
        }

        // The usage note is added only when some target list or schedule refers to the profile.
        string usage = profile.UsedByLists + profile.UsedBySchedules > 0
            ? $"\n\nIt is used by {profile.UsedByLists} target list(s) and {profile.UsedBySchedules} schedule(s); they will use the service account / target list default instead."
            : "";
        if (MessageBox.Show(this, "Delete the credential profile \"" + profile.Name + "\"?" + usage, "Credential profile",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _svc.CallAsync<bool>("profile.delete", new IdRequest { Id = profile.Id });
            // Cleared so that ReloadAsync does not try to reselect the deleted id; it falls back
            // to the first row or a blank profile.
            _editing = null;
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Ui.Error(this, ex, "Credential profile");
        }
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        CredentialProfileDto? profile = _editing;
        // Only a saved profile can be tested, because the request sends its Id and no password.
        if (profile == null || profile.Id <= 0)
        {
            MessageBox.Show(this, "Select a saved profile first.", "Test", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string host = TestHostBox.Text.Trim();
        TestResult.Text = $"Testing {host} as {profile.UserName}...";
        try
        {
            ProfileTestResult result = await _svc.CallAsync<ProfileTestResult>("profile.test", new ProfileTestRequest { Id = profile.Id, Host = host });
            // An "Unreachable" result, or one without a share result, prints only the overall
            // status and message. Otherwise trailing periods are trimmed so that a Share of "OK."
            // reads "admin share OK;".
            TestResult.Text = result.Overall == "Unreachable" || string.IsNullOrWhiteSpace(result.Share)
                ? result.Overall + ": " + result.Message
                : $"{result.Overall}: admin share {result.Share.TrimEnd('.')}; WMI {result.Wmi.TrimEnd('.')}. {result.Message}";
        }
        catch (Exception ex)
        {
            // Test errors are shown inline in the result text rather than in a dialog.
            TestResult.Text = ex.Message;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Grid row wrapper: the status pill says "Ready" in green when the service can decrypt the
    /// password, and "Needs password" in yellow otherwise.
    /// </summary>
    private sealed class Row
    {
        public Row(CredentialProfileDto p)
        {
            Profile = p;
            if (p.CanDecrypt)
            {
                PillBg = Ui.GreenBg;
                PillFg = Ui.GreenFg;
                PillText = "Ready";
                return;
            }

            PillBg = Ui.YellowBg;
            PillFg = Ui.YellowFg;
            PillText = "Needs password";
        }

        public CredentialProfileDto Profile { get; }
        public Brush PillBg { get; }
        public Brush PillFg { get; }
        public string PillText { get; }

        public string UsedBy => $"{Profile.UsedByLists} list(s), {Profile.UsedBySchedules} schedule(s)";

        /// <summary>
        /// The default UpdatedAt (DateTime.MinValue) shows as blank; other values use the current
        /// culture's short date and time pattern.
        /// </summary>
        public string Changed => Profile.UpdatedAt == DateTime.MinValue ? "" : Profile.UpdatedAt.ToString("g");
    }
}
