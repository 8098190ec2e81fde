/*
 * Drives the service settings window, which reads and writes its state only through remote calls
 * on the shared ServiceClient. ReloadAsync fetches access rules, service account, status and
 * tunable settings and copies them into the controls. The click handlers send edits back and
 * usually reload afterwards. The access list is kept in the local _entries collection that the
 * grid shows, and it reaches the service only when Save access is clicked. Account changes,
 * restarts and imports all end by reloading, so the window again matches the service.
 * CredentialChoice builds the list of credential options for picking how a deployment
 * authenticates.
 */
using System.Windows;
using System.Windows.Controls;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;
using System.Collections.ObjectModel;
using System;

using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;


namespace AutoDeployKit.ServiceUi
{
    /// <summary>
    /// Credential choices offered for a deployment: the target list default, the service account, then each saved
    /// credential profile. Profiles whose password cannot be decrypted are marked as needing a password.
    /// </summary>
    public sealed class CredentialChoice
    {
        public CredentialMode Mode { get; init; }
        /// <summary>
        /// Set only for Profile choices; the two fixed choices leave it null.
        /// </summary>
        public long? ProfileId { get; init; }
        public string Label { get; init; } = "";

        /// <summary>
        /// Returns the two fixed choices first, then one Profile choice per input profile in the
        /// order given; an empty input yields just the two fixed choices.
        /// </summary>
        public static List<CredentialChoice> Build(IEnumerable<CredentialProfileDto> profiles)
        {
            var list = new List<CredentialChoice>
            {
                new() { Mode = CredentialMode.TargetListDefault, Label = "Target list default (each list's profile, else the service account)" },
                new() { Mode = CredentialMode.ServiceAccount, Label = "AutoDeployKit Service account" },
            };
            // A profile whose CanDecrypt is false is still included, with " - needs password"
            // appended to its label.
            list.AddRange(profiles.Select(p => new CredentialChoice
            {
                Mode = CredentialMode.Profile, ProfileId = p.Id,
                Label = $"Profile: {p.Name} ({p.UserName})" + (p.CanDecrypt ? "" : " - needs password"),
            }));
            return list;
        }
    }

    /// <summary>
    /// Management window: service status, the Windows access page and the service account.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Shared singleton client; every service call in this window goes through it.
        /// </summary>
        private readonly ServiceClient _svc = ServiceClient.Instance;
        /// <summary>
        /// Cached from the connection's Hello at each reload; gates the access controls and entry
        /// removal.
        /// </summary>
        private bool _isAdmin;
        /// <summary>
        /// Working copy of the access list bound to AccessGrid; edits stay local until
        /// SaveAccess_Click sends the whole list.
        /// </summary>
        private readonly ObservableCollection<AccessEntryDto> _entries = new();

        public SettingsWindow(string? tab = null)
        {
            InitializeComponent();
            AccessGrid.ItemsSource = _entries;
            // Any other tab value, including null, keeps the default tab selected.
            if (tab == "access") Tabs.SelectedItem = AccessTab;
            // Loading waits for Loaded so the controls exist and the constructor does not wait on
            // service calls.
            Loaded += async (_, _) => { await ReloadAsync(); };
        }

        /// <summary>
        /// Two independent try blocks: a failure or access denial in the access section still lets
        /// the status and settings section load, and the reverse. Access-denied errors are shown
        /// inline instead of as a dialog.
        /// </summary>
        private async Task ReloadAsync()
        {
            // ---- Access -------------------------------------------------------------------
            _isAdmin = _svc.Hello?.CallerIsAdmin ?? false;
            try
            {
                var a = await _svc.CallAsync<AccessSettingsDto>("access.get");
                ModeAdmins.IsChecked = a.Mode == AccessMode.Administrators;
                ModeListed.IsChecked = a.Mode == AccessMode.ListedAccounts;
                // Cleared before refilling so repeated reloads don't duplicate rows.
                _entries.Clear();
                foreach (var e in a.Entries) _entries.Add(e);
                // Non-admins see the list but cannot change the mode, save or type a new entry;
                // the remove handler checks _isAdmin separately.
                ModeAdmins.IsEnabled = ModeListed.IsEnabled = SaveAccessButton.IsEnabled = AddEntryBox.IsEnabled = _isAdmin;
                AccessNote.Text = _isAdmin ? "" : "Read-only: only a local Administrator (app running elevated) can change access.";

                var acct = await _svc.CallAsync<ServiceAccountInfo>("serviceAccount.get");
                AccountInfo.Text = $"Running as: {acct.CurrentAccount}   ·   Configured: {acct.ConfiguredAccount}\n{acct.Note}";
                // Prefills the account box only when it is empty and the service isn't
                // LocalSystem, so text the user typed survives a reload.
                if (string.IsNullOrEmpty(AccountBox.Text) && !acct.IsLocalSystem) AccountBox.Text = acct.CurrentAccount;
            }
            catch (ServiceCallException ex) when (ex.IsAccessDenied) { StatusLine.Text = ex.Message; }
            catch (Exception ex) { Ui.Error(this, ex, "Settings"); }

            // ---- Service status + settings ---------------------------------------------
            try
            {
                var s = await _svc.CallAsync<ServiceStatusDto>("status");
                ServiceInfo.Text = $"Version     {s.ServiceVersion}\nComputer    {s.MachineName}\nMode        {(s.RunningAsWindowsService ? "Windows service (AutoDeployKitService)" : "console / test mode (not a Windows service)")}\nStarted     {s.StartedAt:g}\nDatabase    {s.DatabasePath}\nJobs        {s.RunningJobs} running, {s.TargetsWaitingRetry} target(s) waiting for retry, {s.FailedJobsUnacknowledged} unread failed\nYou         {s.CallerName}{(s.CallerIsAdmin ? " (local administrator)" : "")}";
                DbInfo.Text = s.DatabasePath + "\nSQLite. Holds packages, folders, target lists, schedules, runbooks, credential profiles (encrypted), jobs, per-target results and history. Back it up with the service stopped.";
                var st = await _svc.CallAsync<ServiceSettingsDto>("settings.get");
                RetryIntervalBox.Text = st.DefaultRetryIntervalMinutes.ToString();
                RetryExpiryBox.Text = st.DefaultRetryExpiryHours.ToString();
                MaxJobsBox.Text = st.MaxParallelJobs.ToString();
                KeepDaysBox.Text = st.HistoryKeepDays.ToString();
                // An empty migration log shows a placeholder line instead of an empty list.
                MigrationLog.ItemsSource = st.MigrationLog.Count > 0 ? st.MigrationLog : new List<string> { "(nothing imported yet)" };
            }
            catch (ServiceCallException ex) when (ex.IsAccessDenied) { ServiceInfo.Text = ex.Message; }
            catch (Exception ex) { StatusLine.Text = ex.Message; }
        }

        /// <summary>
        /// This handler can run while the XAML is still loading, before AccessGrid is assigned,
        /// hence the null check; the grid is dimmed whenever listed-accounts mode is off.
        /// </summary>
        private void Mode_Changed(object sender, RoutedEventArgs e) { if (AccessGrid != null) AccessGrid.Opacity = ModeListed.IsChecked == true ? 1.0 : 0.6; }

        private async void AddEntry_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The service turns the typed name into an entry carrying a SID; any error from
                // the call shows a dialog via the catch.
                var entry = await _svc.CallAsync<AccessEntryDto>("access.resolve", new NameRequest { Name = AddEntryBox.Text });
                // Duplicates are matched by SID, case-insensitively, not by display name, so two
                // spellings of one account are still caught.
                if (_entries.Any(x => string.Equals(x.Sid, entry.Sid, StringComparison.OrdinalIgnoreCase)))
                { StatusLine.Text = entry.Name + " is already in the list."; return; }
                _entries.Add(entry);
                AddEntryBox.Clear();
                StatusLine.Text = $"Added {entry.Name} ({entry.Sid}). Click Save access to apply.";
            }
            catch (Exception ex) { Ui.Error(this, ex, "Access"); }
        }

        private void RemoveEntry_Click(object sender, RoutedEventArgs e)
        {
            // Removal is local only; Save access must be clicked to send it.
            if (!_isAdmin) return;
            if (AccessGrid.SelectedItem is AccessEntryDto entry) _entries.Remove(entry);
        }

        private async void SaveAccess_Click(object sender, RoutedEventArgs e)
        {
            // Anything other than a checked ListedAccounts radio saves Administrators mode.
            var mode = ModeListed.IsChecked == true ? AccessMode.ListedAccounts : AccessMode.Administrators;
            // An empty list in ListedAccounts mode needs explicit confirmation; answering No
            // returns without calling the service.
            if (mode == AccessMode.ListedAccounts && _entries.Count == 0 &&
                MessageBox.Show(this, "The list is empty, so only local Administrators will be able to open Settings > Access and nothing else. Continue?",
                    "Access", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // Sends the full local list, so removed entries are applied by leaving them out.
                await _svc.CallAsync<AccessSettingsDto>("access.set", new AccessSettingsDto { Mode = mode, Entries = _entries.ToList() });
                // Refreshes the client connection after the access rules change.
                _svc.TryConnect(1500);
                StatusLine.Text = mode == AccessMode.Administrators
                    ? "Saved: any local Administrator can use AutoDeployKit Service."
                    : $"Saved: only the {_entries.Count} listed account(s) can use AutoDeployKit Service. Local Administrators can still change this page.";
            }
            catch (Exception ex) { Ui.Error(this, ex, "Access"); }
        }

        // ---- Service account ------------------------------------------------------------
        private async void ApplyAccount_Click(object sender, RoutedEventArgs e)
        {
            // The account name is trimmed; the password is taken exactly as typed.
            var change = new ServiceAccountChange { Account = AccountBox.Text.Trim(), Password = AccountPasswordBox.Password };
            // Asks first, because credential profile passwords must be re-entered after the
            // account changes.
            if (MessageBox.Show(this, $"Run AutoDeployKit Service as {change.Account}?\n\nCredential profiles are encrypted for the current service account and will need their passwords re-entered after the restart.",
                "Service account", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await ChangeAccountAsync(change);
        }

        private async void UseSystem_Click(object sender, RoutedEventArgs e)
        {
            // LocalSystem is sent with no password and skips the confirmation dialog.
            await ChangeAccountAsync(new ServiceAccountChange { Account = "LocalSystem" });
        }

        private async System.Threading.Tasks.Task ChangeAccountAsync(ServiceAccountChange change)
        {
            try
            {
                // The service replies with a status text, which is shown in the restart prompt.
                var status = await _svc.CallAsync<string>("serviceAccount.set", change);
                // Clears the password box once the service has accepted the change.
                AccountPasswordBox.Clear();
                change.Password = null;
                // The new account takes effect only after a restart, so the user is offered one
                // here.
                if (MessageBox.Show(this, status + "\n\nRestart AutoDeployKit Service now?", "Service account",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    await RestartAsync();
            }
            catch (Exception ex) { Ui.Error(this, ex, "Service account"); }
            finally { change.Password = null; }  // never keep the service password around after use
        }

        private async void Restart_Click(object sender, RoutedEventArgs e) => await RestartAsync();

        private async System.Threading.Tasks.Task RestartAsync()
        {
            StatusLine.Text = "Restarting AutoDeployKit Service...";
            try
            {
                // ServiceController calls block, so they run on a pool thread to keep the window
                // responsive.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    using var sc = new ServiceController("AutoDeployKitService");
                    // Stop is skipped when the service is already stopped, so this also just
                    // starts a stopped service; WaitForStatus throws after 60 seconds without the
                    // state, which lands in the catch.
                    if (sc.Status != ServiceControllerStatus.Stopped) { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60)); }
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                });
                // Waits briefly after Running before reconnecting and reloading.
                await System.Threading.Tasks.Task.Delay(1500);
                _svc.TryConnect(1500);
                StatusLine.Text = "AutoDeployKit Service restarted.";
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                // Clears the in-progress text so it doesn't linger after a failure.
                StatusLine.Text = "";
                MessageBox.Show(this, "Could not restart the service: " + ex.Message + "\n\nRun AutoDeployKit as administrator, or restart \"AutoDeployKit Service\" in services.msc.", "Restart service", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ---- Service settings ------------------------------------------------------------
        private async void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // A failed parse leaves 0, which the defaults below replace: for example "abc" or "-5"
            // in the retry interval box is saved as 30.
            int.TryParse(RetryIntervalBox.Text, out var retryMin);
            int.TryParse(RetryExpiryBox.Text, out var expiryHours);
            int.TryParse(MaxJobsBox.Text, out var maxJobs);
            int.TryParse(KeepDaysBox.Text, out var keepDays);
            try
            {
                // Every non-positive value is swapped for its default: 30 minutes, 24 hours, 4
                // jobs, 365 days.
                await _svc.CallAsync<bool>("settings.save", new ServiceSettingsDto
                {
                    DefaultRetryIntervalMinutes = retryMin <= 0 ? 30 : retryMin,
                    DefaultRetryExpiryHours = expiryHours <= 0 ? 24 : expiryHours,
                    MaxParallelJobs = maxJobs <= 0 ? 4 : maxJobs,
                    HistoryKeepDays = keepDays <= 0 ? 365 : keepDays,
                });
                // The boxes keep what was typed, not the defaults actually sent, until the next
                // reload.
                StatusLine.Text = "Saved.";
            }
            catch (Exception ex) { Ui.Error(this, ex, "Settings"); }
        }

        // ---- Importing AutoDeployKit 1.5 data --------------------------------------------
        private async void ImportMine_Click(object sender, RoutedEventArgs e)
        {
            // Reads from the current Windows user's roaming AppData folder and sends the file
            // contents, not paths, in the request.
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoDeployKit");
            try
            {
                // A missing file is sent as an empty string rather than failing the import.
                var readFile = (string f) => System.IO.File.Exists(System.IO.Path.Combine(folder, f)) ? System.IO.File.ReadAllText(System.IO.Path.Combine(folder, f)) : "";
                var result = await _svc.CallAsync<MigrateResult>("migrate.import", new MigrateImportRequest
                {
                    Source = folder + " (by " + Environment.UserName + ")",
                    LibraryJson = readFile("library.json"),
                    TargetListsJson = readFile("target-lists.json"),
                    HistoryJson = readFile("history.json"),
                });
                // At most the first 10 notes are shown.
                MessageBox.Show(this, "Imported " + result.Summary + "." + (result.Notes.Count > 0 ? "\n\n" + string.Join("\n", result.Notes.Take(10)) : "")
                    + "\n\nRestart AutoDeployKit to see imported packages and lists.", "Import 1.5 data", MessageBoxButton.OK, MessageBoxImage.Information);
                await ReloadAsync();
            }
            catch (Exception ex) { Ui.Error(this, ex, "Import 1.5 data"); }
        }

        private async void ScanAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Here the service finds and imports files by itself; an empty result means
                // nothing new was found.
                var results = await _svc.CallAsync<List<MigrateResult>>("migrate.scan");
                StatusLine.Text = results.Count == 0 ? "No new 1.5 files found (folders already imported are skipped)." : $"Imported from {results.Count} profile(s).";
                await ReloadAsync();
            }
            catch (Exception ex) { Ui.Error(this, ex, "Import 1.5 data"); }
        }

        /// <summary>
        /// Reloads every section, including the inline error texts.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
