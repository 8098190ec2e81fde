/*
 * Polls the service every ten seconds for the job list and the schedules, then rebuilds three
 * grids: upcoming schedules, jobs, and the targets of the selected job. The selected job's id is
 * kept in a field across refreshes, and the retry-now and cancel buttons act on it. A busy flag
 * stops a timer tick or button click from starting a reload while another is still awaiting the
 * service. The nested row classes turn the DTOs into display strings and status pill brushes for
 * the grids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;

namespace AutoDeployKit.ServiceUi;

/// <summary>
/// Live automation-queue viewer. Talks to the service:
/// shows running jobs, the target queue waiting for retry, and failures - and
/// can retry-now or cancel.
/// </summary>
public partial class JobsWindow : Window
{
    private readonly ServiceClient _svc = ServiceClient.Instance;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Id of the job whose targets are shown. Retry and cancel act on it, and it is cleared when
    /// the job list comes back empty.
    /// </summary>
    private string? _selectedId;
    /// <summary>
    /// Set for the whole of ReloadAsync, so a reload asked for while one is in flight is skipped,
    /// not queued.
    /// </summary>
    private bool _busy;

    public JobsWindow(bool failedOnly = false)
    {
        InitializeComponent();
        FailedOnlyBox.IsChecked = failedOnly;
        _timer.Tick += async (_, _) => await ReloadAsync();
        // The timer starts only after the first load finishes, so the first tick comes ten seconds
        // after the initial data.
        Loaded += async (_, _) => { await ReloadAsync(); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    private async Task ReloadAsync()
    {
        // A skipped call returns at once, so callers such as RetryNow_Click may see no refresh if
        // a timer reload is still running.
        if (_busy) return;
        _busy = true;
        try
        {
            var jobs = await _svc.CallAsync<List<JobDto>>("jobs.list",
                new JobsQuery { Limit = 300, FailedOnly = FailedOnlyBox.IsChecked == true });
            var schedules = await _svc.CallAsync<List<ScheduleDto>>("schedules.list");

            // Counted before the unfinished-only filter below, which would drop every Failed job
            // and make this zero.
            var unreadFailures = jobs.Count(j => j.Status == "Failed" && !j.Acknowledged);

            // By default only unfinished work - "Queued", "Running", or
            // "WaitingRetry" jobs.
            if (FailedOnlyBox.IsChecked != true && FinishedBox.IsChecked != true)
                jobs = jobs.Where(j => j.Status is "Queued" or "Running" or "WaitingRetry").ToList();

            // Upcoming (scheduled)
            UpcomingGrid.ItemsSource = schedules
                .Where(s => s.Enabled && s.NextRunAt != null)
                .OrderBy(s => s.NextRunAt)
                .Select(s => new UpcomingRow(s))
                .ToList();

            // Jobs (preserve the selection across refreshes)
            var keep = _selectedId;
            // A new ItemsSource resets the selection. The handler ignores the null selection, so
            // _selectedId survives in keep.
            JobGrid.ItemsSource = jobs.Select(j => new JobRow(j)).ToList();
            // Matched by Id because every refresh builds new JobRow objects, so the old row
            // instance can never match.
            var pick = (JobGrid.ItemsSource as List<JobRow>)?.FirstOrDefault(r => r.Job.Id == keep);
            // Reselecting the kept row raises SelectionChanged, but the handler returns early
            // because the id is unchanged and targets are loaded.
            if (pick != null) JobGrid.SelectedItem = pick;
            else if (jobs.Count > 0) JobGrid.SelectedIndex = 0;

            StatusLine.Text =
                (FailedOnlyBox.IsChecked == true || FinishedBox.IsChecked == true ? "" : "Live queue: ") +
                $"{jobs.Count} job(s) shown, {jobs.Count(j => j.Status is "Running" or "Queued")} running, " +
                $"{jobs.Sum(j => j.Waiting)} target(s) waiting for retry, {unreadFailures} unread failed job(s). " +
                (FailedOnlyBox.IsChecked == true || FinishedBox.IsChecked == true ? "" : "Nothing running or waiting? Tick \"Include finished jobs\" or open All Deployments. ") +
                "Refreshes every 10 seconds.";

            // With nothing listed, the selection is cleared so retry and cancel do nothing.
            if (jobs.Count == 0) { TargetGrid.ItemsSource = null; _selectedId = null; }
            // Needed because SelectionChanged skips reloading for an unchanged job, so target
            // statuses would otherwise go stale.
            if (_selectedId != null) await LoadTargetsAsync(_selectedId);
        }
        catch (Exception ex) { StatusLine.Text = ex.Message; }
        finally { _busy = false; }
    }

    private async void JobGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (JobGrid.SelectedItem is not JobRow row) return;
        // Skips the service call when the same job is reselected and its targets are already
        // shown.
        if (_selectedId == row.Job.Id && TargetGrid.ItemsSource != null) return;
        _selectedId = row.Job.Id;
        await LoadTargetsAsync(row.Job.Id);
    }

    private async Task LoadTargetsAsync(string id)
    {
        try
        {
            var job = await _svc.CallAsync<JobDto>("job.get", new IdRequest { JobId = id });
            // A job with null Targets shows an empty grid instead of throwing.
            TargetGrid.ItemsSource = (job.Targets ?? new List<JobTargetDto>()).Select(t => new TargetRow(t)).ToList();
        }
        catch (Exception ex) { StatusLine.Text = ex.Message; }
    }

    private async void RetryNow_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedId == null) return;
        try
        {
            // The service returns how many targets it moved; zero means none were waiting for
            // retry.
            var moved = await _svc.CallAsync<int>("job.retryNow", new IdRequest { JobId = _selectedId });
            StatusLine.Text = moved == 0
                ? "This job has no targets waiting for retry."
                : $"Retrying {moved} offline target(s) now.";
            await ReloadAsync();
        }
        catch (Exception ex) { Ui.Error(this, ex, "AutoDeployKit Service"); }
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedId == null) return;
        // Any answer but Yes leaves the job untouched.
        if (MessageBox.Show(this, "Cancel this job? Targets that are installing now are stopped from waiting; pending and offline targets are cancelled.", "Cancel job", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _svc.CallAsync<bool>("job.cancel", new IdRequest { JobId = _selectedId });
            await ReloadAsync();
        }
        catch (Exception ex) { Ui.Error(this, ex, "AutoDeployKit Service"); }
    }

    private async void Ack_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Sends an AcknowledgeRequest with no fields set, then reloads so the unread count and
            // the "Failed (new)" pills follow the service's state.
            await _svc.CallAsync<bool>("jobs.acknowledge", new AcknowledgeRequest());
            await ReloadAsync();
        }
        catch (Exception ex) { Ui.Error(this, ex, "AutoDeployKit Service"); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void History_Click(object sender, RoutedEventArgs e)
    {
        // Only an owning MainWindow can switch to the history view; in every case this window
        // closes first.
        if (Owner is MainWindow main)
        {
            Close();
            main.ShowAllDeployments();
        }
        else Close();
    }

    // ---------------------------------------------------------------- view rows

    private sealed class UpcomingRow
    {
        public UpcomingRow(ScheduleDto s) => Schedule = s;
        public ScheduleDto Schedule { get; }
        public string Next => Ui.When(Schedule.NextRunAt);
        public string What => (Schedule.ItemKind == JobItemKind.Runbook ? "Runbook: " : "") + Schedule.ItemName;
        public string Repeats => Schedule.Recurrence.ToString();
    }

    private sealed class JobRow
    {
        public JobRow(JobDto j)
        {
            Job = j;
            (PillBg, PillFg, PillText) = Ui.Pill(j.Status);
            // Only the text changes for unacknowledged failures; the brushes still come from the
            // plain "Failed" status.
            if (j.Status == "Failed" && !j.Acknowledged) PillText = "Failed (new)";
        }
        public JobDto Job { get; }
        public string Created => Job.CreatedAt.ToString("MM/dd h:mm tt");
        public string What => (Job.ItemKind == JobItemKind.Runbook ? "Runbook: " : "") + Job.ItemName;
        public string Source => Job.Source switch { "DeployNow" => "Deploy Now", "RunNow" => "Run now", _ => Job.Source };
        /// <summary>
        /// Example: Succeeded 3, Failed 1, Waiting 2, Total 8 gives "3 / 1 / 2  of 8".
        /// </summary>
        public string Counts => $"{Job.Succeeded} / {Job.Failed} / {Job.Waiting}  of {Job.Total}";
        public Brush? PillBg { get; }
        public Brush? PillFg { get; }
        public string PillText { get; }
    }

    private sealed class TargetRow
    {
        public TargetRow(JobTargetDto t)
        {
            Target = t;
            (PillBg, PillFg, PillText) = Ui.Pill(t.Status);
        }
        public JobTargetDto Target { get; }
        /// <summary>
        /// Empty when no retry is scheduled for the target.
        /// </summary>
        public string NextRetry => Target.NextRetryAt.HasValue ? Target.NextRetryAt.Value.ToString("MM/dd h:mm tt") : "";
        /// <summary>
        /// Steps are added on a new line only when they hold non-whitespace text; otherwise the
        /// bare message is shown.
        /// </summary>
        public string Details => string.IsNullOrWhiteSpace(Target.Steps) ? Target.Message : Target.Message + "\n" + Target.Steps;
        public Brush? PillBg { get; }
        public Brush? PillFg { get; }
        public string PillText { get; }
    }
}
