/*
 * Runs one-off package deployments from a WPF window: the user picks a package, builds a host
 * list, can probe the hosts, then deploys to them in parallel and watches per-host results in a
 * grid. Hosts live in _targets and grid rows in _rows, and rows are matched to hosts by
 * case-insensitive name. Test targets fills each row's ReadyStatus, which Deploy uses to skip
 * Unreachable hosts and Remove unreachable uses to prune the list. RunAsync builds or reuses rows
 * and a HistoryJob, then starts one RunOneAsync per host behind a SemaphoreSlim sized by the
 * concurrency box. Each finished host raises JobUpdated with a copy of the job, and Retry reruns
 * only failed rows under the same job.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AutoDeployKit.Models;
using AutoDeployKit.Services;
using AutoDeployKit.ServiceUi;
using AutoDeployKit.Shared;

namespace AutoDeployKit;

/// <summary>
/// One-off deployment window. It works on its own copy of the target list, so the package's target
/// list and the other open packages are never changed. Targets get live DNS/Ping/port results and
/// per-target Ready / Warning / Unreachable classification before anything is installed.
/// </summary>
public partial class DeployWindow : Window
{
    /// <summary>
    /// One service instance is shared by every concurrent per-host deploy that RunOneAsync starts
    /// on the thread pool.
    /// </summary>
    private readonly DeploymentService _service = new();
    private readonly PackageLibrary _library;
    private readonly TargetListStore _lists;
    /// <summary>
    /// Host names bound to TargetListBox; AddText keeps them unique ignoring case.
    /// </summary>
    private readonly ObservableCollection<string> _targets = new();
    /// <summary>
    /// Grid rows, rebuilt by each test and each fresh deploy; a retry updates them in place.
    /// </summary>
    private readonly ObservableCollection<TargetRow> _rows = new();
    private readonly Func<string, bool> _confirmReboot;
    private readonly Func<PackageEntry, string> _logPathFor;
    /// <summary>
    /// Replaced at the start of every test or run; Cancel and Close cancel whichever one is
    /// current.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Deploy credential kept after a run so retries can reuse the field; it is disposed when
    /// replaced and when the window closes.
    /// </summary>
    private RemoteCredential? _credential;
    /// <summary>
    /// Changed only through SetBusy; it blocks re-entry into a test or run and stops UpdateSummary
    /// from overwriting progress text.
    /// </summary>
    private bool _busy;

    /// <summary>Fires when a job starts, after each computer finishes and when the job finishes, so the caller can record it.</summary>
    public event EventHandler<HistoryJob>? JobUpdated;

    /// <summary>The job (if any) the user started here.</summary>
    public HistoryJob? CompletedJob { get; private set; }

    public DeployWindow(PackageLibrary library, TargetListStore lists, PackageEntry? selected,
                        Func<string, bool> confirmReboot, Func<PackageEntry, string> logPathFor)
    {
        InitializeComponent();
        _library = library;
        _lists = lists;
        _confirmReboot = confirmReboot;
        _logPathFor = logPathFor;

        // The package list is sorted by name with current-culture rules, ignoring case.
        PackageBox.ItemsSource = library.Packages.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (selected != null)
        {
            // The incoming package is matched by name ignoring case, so a different instance with
            // the same name is still selected; with no match, the next step falls back to the
            // first package.
            PackageBox.SelectedItem = library.Packages.FirstOrDefault(p => string.Equals(p.Name, selected.Name, StringComparison.OrdinalIgnoreCase));
        }

        if (PackageBox.SelectedItem == null && PackageBox.Items.Count > 0)
        {
            PackageBox.SelectedIndex = 0;
        }

        TargetListBox.ItemsSource = _targets;
        LoadScheduleCredentialChoices();

        // The providers are lambdas, so AddBox always reads the current lists and targets, not a
        // copy taken at construction.
        AddBox.ListsProvider = () => _lists.Lists;
        AddBox.ExistingProvider = () => _targets;
        // Hosts picked in AddBox are joined one per line and validated like typed text, but the
        // box text is left alone.
        AddBox.HostsChosen += hosts => AddText(string.Join('\n', hosts), clearBox: false);
        AddBox.InnerBox.KeyDown += AddBox_KeyDown;

        _targets.CollectionChanged += (_, _) => AddBox.UpdateState();

        // A window-level preview handler makes F1 open help wherever focus is.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1)
            {
                HelpTopicWindow.Open(this, "Import formats");
                e.Handled = true;
            }
        };

        ResultGrid.ItemsSource = _rows;
        // Only the deploy credential is disposed here; a test credential is disposed when its test
        // ends.
        Closed += (_, _) => _credential?.Dispose();
    }

    /// <summary>The profile entries plus "use the AutoDeployKit Service account" for scheduling the carry-over.</summary>
    private void LoadScheduleCredentialChoices()
    {
        // The service account entry comes first, so the SelectedIndex of 0 set below makes it the
        // default.
        var choices = new List<CredentialChoice>
        {
            new() { Mode = CredentialMode.ServiceAccount, Label = "AutoDeployKit Service account" }
        };

        if (ServiceClient.Instance.IsConnected)
        {
            try
            {
                var profiles = ServiceClient.Instance.Call<List<CredentialProfileDto>>("profiles.list", null, 3000);
                // Only Profile-mode entries are kept from the built list, because the service
                // account entry is already present.
                choices.AddRange(CredentialChoice.Build(profiles).Where(c => c.Mode == CredentialMode.Profile));
            }
            catch
            {
                // No profiles - keep the service account choice.
            }
        }

        ScheduleCredBox.ItemsSource = choices;
        ScheduleCredBox.SelectedIndex = 0;
        // Without a service connection the box is disabled and offers only the service account.
        ScheduleCredBox.IsEnabled = ServiceClient.Instance.IsConnected;
    }

    private void ScheduleLater_Click(object sender, RoutedEventArgs e)
    {
        // Scheduling stops here when Ui.RequireService returns false.
        if (!Ui.RequireService(this, "Schedules")) return;
        if (SelectedPackage == null)
        {
            MessageBox.Show(this, "Choose a package first.", "Schedule for later", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The added targets plus any hosts still in the box that are not in the list yet.
        var pending = AddBox.Hosts.Where(h => !_targets.Contains(h, StringComparer.OrdinalIgnoreCase));
        // Example: targets A and B with "b" and "C" still in the box give A, B, C, because "b"
        // matches B ignoring case.
        var hosts = _targets.Concat(pending).ToList();

        // With nothing selected, the schedule uses the service account and no profile id.
        var choice = ScheduleCredBox.SelectedItem as CredentialChoice;
        var prefill = new SchedulePrefill
        {
            Kind = JobItemKind.Package,
            ItemName = SelectedPackage.Name,
            Hosts = hosts,
            Credential = choice?.Mode ?? CredentialMode.ServiceAccount,
            ProfileId = choice?.ProfileId,
            Origin = $"Carried over from Deploy Now: {SelectedPackage.Name}, {hosts.Count} target(s). Choose when it runs, then Save."
        };

        // The schedule window is modal, and this window reads nothing back from it.
        var window = new SchedulesWindow(prefill) { Owner = this };
        window.ShowDialog();
    }

    private PackageEntry? SelectedPackage => PackageBox.SelectedItem as PackageEntry;

    private void AddOne_Click(object sender, RoutedEventArgs e) => AddText(AddBox.Text, clearBox: true);

    private void AddBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            AddText(AddBox.Text, clearBox: true);
            e.Handled = true;
        }
        else if (e.Key == Key.F1)
        {
            HelpTopicWindow.Open(this, "Import formats");
            e.Handled = true;
        }
    }

    private void AddText(string text, bool clearBox)
    {
        // ParseList returns the valid names and reports the rejected ones through invalid.
        var valid = TargetName.ParseList(text, out var invalid);
        var added = 0;
        foreach (var host in valid)
        {
            // Duplicates are skipped ignoring case, including repeats inside the same text,
            // because earlier names are already in _targets.
            if (_targets.Any(t => string.Equals(t, host, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            _targets.Add(host);
            added++;
        }

        if (invalid.Count > 0)
        {
            // At most 20 rejected entries are listed, so a large paste cannot produce an oversized
            // dialog.
            MessageBox.Show(this,
                (added > 0 ? $"Added {added}. " : "") + "Not added (not a computer name, FQDN or IPv4 address):\n\n" +
                string.Join("\n", invalid.Take(20)) + "\n\nThey are still in the box so you can fix them. Press F1 for the accepted formats.",
                "Targets", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // The box is cleared only when every entry was accepted; otherwise it keeps just the
        // rejected entries, one per line. When clearBox is false, the box is not touched.
        if (clearBox && invalid.Count == 0)
        {
            AddBox.Clear();
        }
        else if (clearBox)
        {
            AddBox.Text = string.Join("\r\n", invalid);
        }

        UpdateSummary();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing items changes SelectedItems during the
        // loop. Grid rows for removed hosts stay until the next test or deploy.
        foreach (var item in TargetListBox.SelectedItems.Cast<string>().ToList())
        {
            _targets.Remove(item);
        }

        UpdateSummary();
    }

    private async void TestTargets_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        if (_targets.Count == 0)
        {
            MessageBox.Show(this, "Add at least one target computer.", "Test targets", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Here an empty or out-of-range value quietly becomes 4, while RunAsync rejects the same
        // input with a message.
        if (!int.TryParse(CapBox.Text.Trim(), out var requested) || requested is < 1 or > 64)
        {
            requested = 4;
        }

        // Keep the test modest: the requested concurrency or 16, whichever is lower. The deploy itself
        // still uses the full requested concurrency.
        var cap = Math.Clamp(requested, 1, 16);

        RemoteCredential? cred = null;
        var includeCred = IncludeCredBox.IsChecked == true;
        // Cancelling the credential dialog stops the test before any rows are cleared.
        if (includeCred)
        {
            var dlg = new CredentialWindow(_targets.ToList()) { Owner = this };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            cred = dlg.GetCredential();
        }

        // Rows are rebuilt from the current targets, so the results of an earlier deploy vanish
        // from the grid.
        _rows.Clear();
        foreach (var target in _targets)
        {
            _rows.Add(new TargetRow(target) { Status = "Testing" });
        }

        _cts = new CancellationTokenSource();
        SetBusy(true, testing: true);
        SummaryText.Text = "Testing targets (no deployment)...";

        // The gate lives until the method returns, and that happens only after every test task has
        // completed.
        using var gate = new SemaphoreSlim(cap);
        var ct = _cts.Token;
        // All tasks start at once, and each one waits on the gate for a slot.
        var tasks = _rows.Select(row => TestOneAsync(row, cred, includeCred, gate, ct)).ToList();

        try
        {
            // TestOneAsync handles its own cancellation and errors, so this catch is only a
            // backstop.
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException)
        {
            // Each row shows its own cancelled state.
        }
        finally
        {
            // Credential connections do not outlive the test.
            cred?.Dispose();
            SetBusy(false);
        }

        // Cancelled rows keep a null ReadyStatus, so they fall in none of the three counts but are
        // still part of the total.
        var ready = _rows.Count(r => r.ReadyStatus == TargetReadyStatus.Ready);
        var warning = _rows.Count(r => r.ReadyStatus == TargetReadyStatus.Warning);
        var unreachable = _rows.Count(r => r.ReadyStatus == TargetReadyStatus.Unreachable);
        SummaryText.Text = $"Test finished: {ready} ready, {warning} warning, {unreachable} unreachable, {_rows.Count} total. " +
            "Ping failure with 445/135 open is Warning, not Unreachable.";
        RemoveUnreachableButton.IsEnabled = unreachable > 0;
    }

    /// <summary>Tests one computer: waits for the gate, then checks DNS/Ping/ports.</summary>
    private static async Task TestOneAsync(TargetRow row, RemoteCredential? cred, bool includeCred,
                                           SemaphoreSlim gate, CancellationToken ct)
    {
        try
        {
            // Cancellation while waiting returns before the try/finally, so Release is called only
            // by tasks that actually took a slot.
            await gate.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            row.Status = "Cancelled";
            row.Message = "Cancelled.";
            return;
        }

        // The dispatcher is captured before the ConfigureAwait(false) await, because the rest of
        // the method may run on a pool thread and bound rows must be updated on the UI thread.
        var dispatcher = Application.Current.Dispatcher;
        try
        {
            try
            {
                var result = await TargetTester.TestAsync(row.Target, cred, includeCred, ct).ConfigureAwait(false);
                await dispatcher.InvokeAsync(() => row.ApplyTest(result));
            }
            catch (OperationCanceledException)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    row.Status = "Cancelled";
                    row.Message = "Cancelled.";
                });
            }
            catch (Exception ex)
            {
                // Any other failure is recorded as Unreachable with ReadyStatus set, so Remove
                // unreachable and the deploy skip option both pick the host up.
                await dispatcher.InvokeAsync(() =>
                {
                    row.Status = "Unreachable";
                    row.ReadyStatus = TargetReadyStatus.Unreachable;
                    row.Message = ex.Message;
                });
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private void RemoveUnreachable_Click(object sender, RoutedEventArgs e)
    {
        // Hosts are collected first so both collections can be changed inside the loop.
        var unreachable = _rows.Where(r => r.ReadyStatus == TargetReadyStatus.Unreachable).Select(r => r.Target).ToList();
        if (unreachable.Count == 0)
        {
            MessageBox.Show(this, "There are no Unreachable computers to remove. Run Test targets first.", "Remove unreachable", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        foreach (var host in unreachable)
        {
            // Each host is removed from both the target list and the grid, matching names ignoring
            // case.
            var match = _targets.FirstOrDefault(t => string.Equals(t, host, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                _targets.Remove(match);
            }

            var row = _rows.FirstOrDefault(r => string.Equals(r.Target, host, StringComparison.OrdinalIgnoreCase));
            if (row != null)
            {
                _rows.Remove(row);
            }
        }

        UpdateSummary();
    }

    private async void Deploy_Click(object sender, RoutedEventArgs e)
    {
        var hosts = _targets.ToList();
        // Skipping applies only when the box is checked and the grid holds Unreachable rows. Rows
        // created by a deploy have a null ReadyStatus, so after a deploy nothing is skipped until
        // the targets are tested again.
        var skipKnownDown = SkipUnreachableBox.IsChecked == true && _rows.Any(r => r.ReadyStatus == TargetReadyStatus.Unreachable);
        var skippedUnreachable = new List<string>();
        if (skipKnownDown)
        {
            var down = _rows.Where(r => r.ReadyStatus == TargetReadyStatus.Unreachable).Select(r => r.Target)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Example: targets A, B, C with B Unreachable give hosts A and C, and B is listed as
            // skipped.
            skippedUnreachable = hosts.Where(h => down.Contains(h)).ToList();
            hosts = hosts.Where(h => !down.Contains(h)).ToList();
        }

        // When every host was skipped the run is refused; an empty list with nothing skipped
        // reaches RunAsync, which shows its own message.
        if (hosts.Count == 0 && skippedUnreachable.Count > 0)
        {
            MessageBox.Show(this, "Every computer in the list was marked Unreachable by Test targets. Clear the skip option or remove them, then try again.", "Deploy Now", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RunAsync(hosts, replaceRows: true, skippedUnreachable);
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Only rows that count as failed are rerun, and replaceRows false keeps the existing job
        // and the other rows.
        var hosts = _rows.Where(r => r.IsFailed).Select(r => r.Target).ToList();
        if (hosts.Count == 0)
        {
            return;
        }

        await RunAsync(hosts, replaceRows: false, skippedUnreachable: null);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancellation stops hosts still waiting for a slot; hosts already in Deploy see it only
        // through the token.
        _cts?.Cancel();
        CancelButton.IsEnabled = false;
        SummaryText.Text = "Cancelling remaining computers (an install already running on a target may continue)...";
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            if (MessageBox.Show(this, "A deployment or test is still running. Cancel and close?", "Deploy Now",
                                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            _cts?.Cancel();
        }

        // DialogResult is true only if a job was started here; setting it also closes a window
        // opened with ShowDialog.
        DialogResult = CompletedJob != null;
    }

    private async Task RunAsync(IReadOnlyList<string> hosts, bool replaceRows,
                                IReadOnlyList<string>? skippedUnreachable = null)
    {
        if (_busy)
        {
            return;
        }

        var package = SelectedPackage;
        if (package == null)
        {
            MessageBox.Show(this, "Choose a package.", "Deploy Now", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (hosts.Count == 0)
        {
            MessageBox.Show(this, "Add at least one target computer.", "Deploy Now", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Unlike the test path, invalid concurrency is refused here and focus goes to the box.
        if (!int.TryParse(CapBox.Text.Trim(), out var cap) || cap is < 1 or > 64)
        {
            MessageBox.Show(this, "Concurrency must be a number between 1 and 64.", "Deploy Now", MessageBoxButton.OK, MessageBoxImage.Information);
            CapBox.Focus();
            return;
        }

        // A credential is requested for every run, retries included, and cancelling the dialog
        // leaves rows and job untouched.
        var dlg = new CredentialWindow(hosts) { Owner = this };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // The previous credential is disposed before the new one replaces it.
        _credential?.Dispose();
        _credential = dlg.GetCredential();

        if (replaceRows)
        {
            _rows.Clear();
            foreach (var host in hosts)
            {
                _rows.Add(new TargetRow(host));
            }

            // Computers skipped because Test targets marked them Unreachable are recorded as skipped,
            // not as failed, so a retry does not pick them up.
            foreach (var skipped in skippedUnreachable ?? Array.Empty<string>())
            {
                var row = new TargetRow(skipped);
                row.MarkSkippedUnreachable();
                _rows.Add(row);
            }
        }
        else
        {
            // Retry: keep successful rows, reset the failed ones.
            foreach (var host in hosts)
            {
                // A failed host that no longer has a row gets a new one, so every host passed in
                // has a row to run.
                var existing = _rows.FirstOrDefault(r => string.Equals(r.Target, host, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = new TargetRow(host);
                    _rows.Add(existing);
                }

                // Reset clears ResultStatus, which also clears FinishedAt through its setter.
                existing.Reset();
            }
        }

        // A fresh deploy always creates a new job; a retry reuses CompletedJob so history keeps
        // the same Id, and creates a job only if none exists yet.
        var job = (replaceRows ? null : CompletedJob) ?? new HistoryJob
        {
            Id = Guid.NewGuid().ToString("N"),
            StartedAt = DateTime.Now,
            PackageName = package.Name,
            PackagePath = package.Summary,
            Concurrency = cap
        };

        // New jobs get their fields filled here; a retry of an existing job keeps its original
        // StartedAt and its targets until the first row finishes.
        if (replaceRows || CompletedJob == null)
        {
            job.StartedAt = DateTime.Now;
            job.FinishedAt = null;
            job.PackageName = package.Name;
            job.PackagePath = package.Summary;
            job.Concurrency = cap;
            job.Targets = _rows.Select(r => r.ToHistory()).ToList();
            CompletedJob = job;
        }

        _cts = new CancellationTokenSource();
        SetBusy(true);
        // The start of the run is published as a copy before any host begins.
        JobUpdated?.Invoke(this, Snapshot(job));

        using var gate = new SemaphoreSlim(cap);
        var ct = _cts.Token;
        // Only rows named in hosts are run, so skipped and earlier successful rows are left alone.
        // ToList starts every RunOneAsync at once, and each one sets its row to Queued before its
        // first await.
        var tasks = _rows.Where(r => hosts.Any(h => string.Equals(h, r.Target, StringComparison.OrdinalIgnoreCase)))
                         .Select(row => RunOneAsync(row, package, gate, job, ct))
                         .ToList();

        try
        {
            // Each RunOneAsync settles its own row, so execution normally reaches the final
            // bookkeeping below.
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException)
        {
            // Individual tasks settle their own rows.
        }

        job.FinishedAt = DateTime.Now;
        job.Targets = _rows.Select(r => r.ToHistory()).ToList();
        CompletedJob = job;
        JobUpdated?.Invoke(this, Snapshot(job));

        SetBusy(false);
        UpdateSummary();
        // Rows whose results map to Reboot required count as succeeded, and the skipped count
        // comes from the status text.
        var failed = _rows.Count(r => r.IsFailed);
        var skippedCount = _rows.Count(r => r.Status == "Skipped");
        var ok = _rows.Count(r => r.IsSuccess);
        SummaryText.Text = $"Finished: {ok} succeeded, {skippedCount} skipped, {failed} failed, {_rows.Count} total.";
        // Retry stays enabled only when at least one row failed.
        RetryButton.IsEnabled = failed > 0;
    }

    private async Task RunOneAsync(TargetRow row, PackageEntry package, SemaphoreSlim gate, HistoryJob job, CancellationToken ct)
    {
        row.Status = "Queued";
        row.Message = "";
        row.ExitCode = null;

        // Progress is created on the UI thread, so phase reports arrive there; any phase other
        // than the three listed keeps the current status text.
        var progress = new Progress<DeploymentPhase>(phase => row.Status = phase switch
        {
            DeploymentPhase.Connecting => "Connecting",
            DeploymentPhase.Copying => "Copying",
            DeploymentPhase.Installing => "Installing",
            _ => row.Status
        });

        try
        {
            // RunOneAsync has no ConfigureAwait(false), so its continuations return to the UI
            // thread, which is why rows and _rows are updated directly here, unlike in
            // TestOneAsync. A cancelled wait returns without releasing a slot it never took.
            await gate.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            row.Status = "Failed";
            row.ResultStatus = DeploymentStatus.Cancelled;
            row.Message = "Cancelled before it started.";
            return;
        }

        try
        {
            // This covers cancellation that arrives after the slot was granted but before the
            // deploy starts.
            if (ct.IsCancellationRequested)
            {
                row.Status = "Failed";
                row.ResultStatus = DeploymentStatus.Cancelled;
                row.Message = "Cancelled before it started.";
                return;
            }

            var request = new DeploymentRequest
            {
                Target = row.Target,
                PackageType = package.PackageType,
                PackagePath = package.PackagePath,
                PackageName = package.IsDirectType ? package.Name : null,
                DestinationPath = package.DestinationPath,
                Recursive = package.Recursive,
                OverwritePolicy = package.OverwritePolicy,
                RegistryEntries = package.RegistryEntries.Select(r => r.Clone()).ToList(),
                TransformPath = package.TransformPath,
                PatchPath = package.PatchPath,
                Arguments = package.Arguments,
                RebootOption = package.RebootOption,
                TimeoutMinutes = package.TimeoutMinutes,
                SkipIfInstalled = package.SkipIfInstalled,
                InstallCheck = package.InstallCheck,
                LogFilePath = _logPathFor(package),
                Credential = _credential
            };

            // Deploy is synchronous, so it runs on the thread pool; passing ct to Task.Run also
            // keeps it from starting if cancellation has already been requested.
            var result = await Task.Run(() => _service.Deploy(request, _confirmReboot, null, ct, progress), ct);
            ApplyResult(row, result);
        }
        catch (OperationCanceledException)
        {
            row.Status = "Failed";
            row.ResultStatus = DeploymentStatus.Cancelled;
            row.Message = "Cancelled.";
        }
        catch (Exception ex)
        {
            row.Status = "Failed";
            row.ResultStatus = DeploymentStatus.Failed;
            row.Message = ex.Message;
        }
        finally
        {
            gate.Release();
            // After every host, whatever the outcome, the job is republished with the state of all
            // rows, so the caller sees progress one host at a time.
            job.Targets = _rows.Select(r => r.ToHistory()).ToList();
            JobUpdated?.Invoke(this, Snapshot(job));
        }
    }

    private static void ApplyResult(TargetRow row, DeploymentResult result)
    {
        row.ResultStatus = result.Status;
        row.ExitCode = result.ExitCode;
        row.LogFilePath = result.LogFilePath;
        row.LocalLogCopyPath = result.LocalLogCopyPath;
        row.ItemsDone = result.ItemsDone;
        row.ItemsSkipped = result.ItemsSkipped;
        row.ItemsFailed = result.ItemsFailed;
        // Example: StatusText "Installed" with an empty message gives "Installed"; with message
        // "x" it gives "Installed — x".
        row.Message = string.IsNullOrWhiteSpace(result.Message) ? result.StatusText : result.StatusText + " — " + result.Message;
        // Both reboot outcomes show as Reboot required; Cancelled and every unlisted status show
        // as Failed.
        row.Status = result.Status switch
        {
            DeploymentStatus.Installed => "Success",
            DeploymentStatus.Skipped => "Skipped",
            DeploymentStatus.InstalledRebootRequired or DeploymentStatus.InstalledRebooting => "Reboot required",
            DeploymentStatus.Cancelled => "Failed",
            _ => "Failed"
        };
    }

    /// <summary>Copies the job so the caller can persist a consistent point-in-time view.</summary>
    private static HistoryJob Snapshot(HistoryJob job) => new()
    {
        Id = job.Id,
        StartedAt = job.StartedAt,
        FinishedAt = job.FinishedAt,
        PackageName = job.PackageName,
        PackagePath = job.PackagePath,
        Concurrency = job.Concurrency,
        Targets = job.Targets.Select(t => new HistoryTarget
        {
            Target = t.Target,
            Status = t.Status,
            ExitCode = t.ExitCode,
            Message = t.Message,
            LogFilePath = t.LogFilePath,
            LocalLogCopyPath = t.LocalLogCopyPath,
            ItemsDone = t.ItemsDone,
            ItemsSkipped = t.ItemsSkipped,
            ItemsFailed = t.ItemsFailed,
            FinishedAt = t.FinishedAt
        }).ToList()
    };

    private void SetBusy(bool busy, bool testing = false)
    {
        _busy = busy;
        DeployButton.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
        // The testing flag only changes the Cancel button's caption.
        CancelButton.Content = testing && busy ? "Cancel test" : "Cancel remaining";
        // Retry and Remove unreachable are enabled again only when the grid has rows they can act
        // on.
        RetryButton.IsEnabled = !busy && _rows.Any(r => r.IsFailed);
        PackageBox.IsEnabled = !busy;
        CapBox.IsEnabled = !busy;
        AddBox.IsEnabled = !busy;
        TestTargetsButton.IsEnabled = !busy;
        RemoveUnreachableButton.IsEnabled = !busy && _rows.Any(r => r.ReadyStatus == TargetReadyStatus.Unreachable);
        IncludeCredBox.IsEnabled = !busy;
        SkipUnreachableBox.IsEnabled = !busy;
    }

    private void UpdateSummary()
    {
        if (_busy)
        {
            return;
        }

        // Called after edits to the target list and at the end of a run; RunAsync then replaces
        // this text with its finished line.
        SummaryText.Text = _targets.Count == 0 ? "Add targets, then click Deploy." : $"{_targets.Count} computer(s) ready.";
    }

    /// <summary>One row in the live results grid.</summary>
    private sealed class TargetRow : INotifyPropertyChanged
    {
        private int? _exit;
        private DeploymentStatus? _result;
        private string _status = "Queued";
        private string _message = "";
        /// <summary>
        /// The dash placeholders stay until a target test fills in the probe columns.
        /// </summary>
        private string _dns = "—";
        private string _ping = "—";
        private string _t445 = "—";
        private string _t135 = "—";

        public TargetRow(string target) => Target = target;

        public string Target { get; }
        public DeploymentStatus? ResultStatus
        {
            get => _result;
            // Any non-null result stamps FinishedAt with the local time, and null clears it.
            set { _result = value; FinishedAt = value == null ? null : DateTime.Now; }
        }

        public DateTime? FinishedAt { get; private set; }
        /// <summary>
        /// Set only by the test path; rows created by a deploy leave it null.
        /// </summary>
        public TargetReadyStatus? ReadyStatus { get; set; }
        public string? LogFilePath { get; set; }
        public string? LocalLogCopyPath { get; set; }

        public string DnsText { get => _dns; set { _dns = value; OnChanged(nameof(DnsText)); } }
        public string PingText { get => _ping; set { _ping = value; OnChanged(nameof(PingText)); } }
        public string Tcp445Text { get => _t445; set { _t445 = value; OnChanged(nameof(Tcp445Text)); } }
        public string Tcp135Text { get => _t135; set { _t135 = value; OnChanged(nameof(Tcp135Text)); } }

        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                OnChanged(nameof(Status));
                // The pill brushes are computed from Status, so they are notified along with it.
                OnChanged(nameof(PillBackground));
                OnChanged(nameof(PillForeground));
            }
        }

        public int? ItemsDone { get; set; }
        public int? ItemsSkipped { get; set; }
        public int? ItemsFailed { get; set; }

        public int? ExitCode
        {
            get => _exit;
            set { _exit = value; OnChanged(nameof(ExitCode)); }
        }

        public string Message
        {
            get => _message;
            set { _message = value; OnChanged(nameof(Message)); }
        }

        // Testing keeps the progress colour.
        public Brush PillBackground => Status switch
        {
            "Success" or "Ready" => PillBrushes.SuccessBg,
            "Warning" or "Reboot required" => PillBrushes.RebootBg,
            "Failed" or "Unreachable" => PillBrushes.FailedBg,
            "Skipped" or "Queued" or "Cancelled" => PillBrushes.MutedBg,
            "Copying" or "Testing" or "Connecting" or "Installing" => PillBrushes.ProgressBg,
            _ => PillBrushes.MutedBg
        };

        /// <summary>
        /// Both pill brushes use the same status groups, so background and foreground always come
        /// from one group; unknown text falls back to the muted pair.
        /// </summary>
        public Brush PillForeground => Status switch
        {
            "Success" or "Ready" => PillBrushes.SuccessFg,
            "Warning" or "Reboot required" => PillBrushes.RebootFg,
            "Failed" or "Unreachable" => PillBrushes.FailedFg,
            "Skipped" or "Queued" or "Cancelled" => PillBrushes.MutedFg,
            "Copying" or "Testing" or "Connecting" or "Installing" => PillBrushes.ProgressFg,
            _ => PillBrushes.MutedFg
        };

        /// <summary>
        /// True when ResultStatus falls from Failed through Queued in the enum's declared order, or
        /// when the status text is Failed. A cancelled row has Status "Failed", so it counts as
        /// failed either way.
        /// </summary>
        public bool IsFailed => ResultStatus is >= DeploymentStatus.Failed and <= DeploymentStatus.Queued
                                || Status == "Failed";

        /// <summary>
        /// Both reboot outcomes count as success next to a plain install.
        /// </summary>
        public bool IsSuccess => ResultStatus is DeploymentStatus.Installed
                                 or DeploymentStatus.InstalledRebootRequired or DeploymentStatus.InstalledRebooting;

        public void Reset()
        {
            // Reset clears the previous outcome so a retry starts from Queued with a blank
            // message.
            Status = "Queued";
            ExitCode = null;
            ItemsFailed = ItemsSkipped = ItemsDone = null;
            Message = "";
            ResultStatus = null;
        }

        public void ApplyTest(TargetTestResult result)
        {
            // The status text comes from the test result, so the pill colour follows its overall
            // text, such as Ready, Warning or Unreachable.
            ReadyStatus = result.Overall;
            Status = result.OverallText;
            DnsText = result.DnsText;
            PingText = result.PingText;
            Tcp445Text = result.Tcp445Text;
            Tcp135Text = result.Tcp135Text;
            Message = result.Message;
        }

        public void MarkSkippedUnreachable()
        {
            Status = "Skipped";
            // Setting ResultStatus to Skipped also stamps FinishedAt, so the history shows when
            // the host was skipped.
            ResultStatus = DeploymentStatus.Skipped;
            Message = "Skipped — marked unreachable by Test targets.";
        }

        /// <summary>
        /// With no ResultStatus, Queued text records Queued and any other text records Failed; for
        /// example, a row still Installing when a snapshot is taken is stored as Failed. A null
        /// LogFilePath becomes an empty string.
        /// </summary>
        public HistoryTarget ToHistory() => new()
        {
            Target = Target,
            Status = ResultStatus ?? (Status == "Queued" ? DeploymentStatus.Queued : DeploymentStatus.Failed),
            ExitCode = ExitCode,
            Message = Message,
            LogFilePath = LogFilePath ?? "",
            LocalLogCopyPath = LocalLogCopyPath,
            ItemsDone = ItemsDone,
            ItemsSkipped = ItemsSkipped,
            ItemsFailed = ItemsFailed,
            FinishedAt = FinishedAt
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Every caller passes the property name explicitly, so the CallerMemberName default is
        /// never used.
        /// </summary>
        private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
