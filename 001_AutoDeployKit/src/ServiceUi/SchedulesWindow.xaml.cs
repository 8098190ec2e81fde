/*
 * Lets an admin browse, edit, save, delete and immediately run schedules held by a background
 * service. ReloadAsync pulls the schedules and every lookup list from the service and rebuilds the
 * grid. Selecting a row calls Load, which copies that schedule into the form controls while
 * _loading is set. Control change handlers call UpdatePreview, which builds a draft with TryRead
 * in quiet mode and asks ScheduleMath for the next three run times. Save reads the form strictly,
 * sends it, then reloads with the saved id so the same schedule stays selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AutoDeployKit.Models;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;

namespace AutoDeployKit.ServiceUi;

/// <summary>
/// Schedules. A schedule is "this package or runbook, against these lists/PCs, with this credential,
/// at this time and on this recurrence." The editor shows the next three run times as you type, so
/// nobody has to trust a description of what "Monthly" means.
/// </summary>
public partial class SchedulesWindow : Window
{
    /// <summary>
    /// Every service request from this window goes through this one shared client instance.
    /// </summary>
    private readonly ServiceClient _svc = ServiceClient.Instance;
    /// <summary>
    /// These caches are replaced by each successful ReloadAsync and feed the grid, the item list,
    /// the list picker and the credential choices.
    /// </summary>
    private List<ScheduleDto> _schedules = [];
    private List<PackageEntry> _packages = [];
    private List<RunbookDto> _runbooks = [];
    private List<TargetListDto> _lists = [];
    private List<CredentialProfileDto> _profiles = [];
    /// <summary>
    /// Stays default-constructed until settings.get succeeds, so a new schedule made after a failed
    /// reload gets retry defaults from an empty settings object.
    /// </summary>
    private ServiceSettingsDto _settings = new();

    /// <summary>
    /// The schedule shown in the form; Id 0 means it has not been saved yet. TryRead copies its Id
    /// into every draft, and Delete and Run now need an Id above zero.
    /// </summary>
    private ScheduleDto? _editing;
    /// <summary>
    /// True while code fills the controls, so Kind_Changed and UpdatePreview ignore the change
    /// events this raises and don't act on a half-filled form.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Optional values to put in the editor before it loads, so "schedule this" from another
    /// screen lands the admin on a filled-in form to review rather than a blank one.
    /// </summary>
    public SchedulesWindow(SchedulePrefill? prefill)
    {
        InitializeComponent();
        // Filled from the still-empty profile list so that Load's cast of ItemsSource to
        // List<CredentialChoice> works even if the first reload fails.
        CredentialBox.ItemsSource = CredentialChoice.Build(_profiles);
        Loaded += async (_, _) =>
        {
            await ReloadAsync();
            if (prefill != null)
            {
                // NewSchedule first sets defaults and a fresh _editing, then the prefill overrides
                // only the fields it carries.
                NewSchedule();
                _loading = true;
                KindRunbook.IsChecked = prefill.Kind == JobItemKind.Runbook;
                KindPackage.IsChecked = prefill.Kind == JobItemKind.Package;
                // Kind_Changed returns early while _loading is set, so the item list has to be
                // refilled here by hand to match the prefilled kind.
                FillItems();
                // The item name is matched case-insensitively; if nothing matches, no item is
                // selected.
                ItemBox.SelectedItem = (ItemBox.ItemsSource as List<string>)?.FirstOrDefault(n => string.Equals(n, prefill.ItemName, StringComparison.OrdinalIgnoreCase));
                NameBox.Text = prefill.ItemName;
                if (prefill.Hosts.Count > 0)
                    HostsBox.Text = string.Join(Environment.NewLine, prefill.Hosts);
                var credentials = (List<CredentialChoice>)CredentialBox.ItemsSource;
                // Profile id is compared only in Profile mode; when no choice matches, the first
                // choice is used.
                CredentialBox.SelectedItem = credentials.FirstOrDefault(c => c.Mode == prefill.Credential &&
                    (c.Mode != CredentialMode.Profile || c.ProfileId == prefill.ProfileId)) ?? credentials[0];
                // _loading must be cleared before UpdatePreview, which does nothing while it is
                // set.
                _loading = false;
                UpdatePreview();
                // This replaces the schedule count that ReloadAsync wrote to the status line.
                if (prefill.Origin.Length > 0)
                    StatusLine.Text = prefill.Origin;
            }
        };
        // Item index is day minus one, which Load and TryRead both rely on.
        for (int d = 1; d <= 31; d++) DayOfMonthBox.Items.Add(d.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The six calls run one after another. If one fails, the error is shown and the method returns
    /// before the grid is rebuilt, but results from calls that already finished stay in their
    /// fields. select names the schedule id to reselect.
    /// </summary>
    private async Task ReloadAsync(long? select = null)
    {
        try
        {
            _schedules = await _svc.CallAsync<List<ScheduleDto>>("schedules.list", null);
            _packages = (await _svc.CallAsync<LibraryPayload>("library.get", null)).Packages;
            _runbooks = await _svc.CallAsync<List<RunbookDto>>("runbooks.list", null);
            _lists = await _svc.CallAsync<List<TargetListDto>>("lists.get", null);
            _profiles = await _svc.CallAsync<List<CredentialProfileDto>>("profiles.list", null);
            _settings = await _svc.CallAsync<ServiceSettingsDto>("settings.get", null);
        }
        catch (Exception ex) { Ui.Error(this, ex, "Schedules"); return; }

        ScheduleGrid.ItemsSource = _schedules.Select(s => new Row(s, _profiles)).ToList();
        // Rebuilt so profiles added or renamed on the service show up in the credential drop-down.
        CredentialBox.ItemsSource = CredentialChoice.Build(_profiles);
        StatusLine.Text = $"{_schedules.Count} schedule(s). Schedules run in AutoDeployKit Service on " +
            $"{_svc.Hello?.MachineName}, even when this app is closed. Times are this PC's local time.";

        // Keep the editor open on the same schedule that was just saved, and put the
        // selection back on it, so a save doesn't make the thing you edited disappear.
        long? target = select ?? _editing?.Id;
        // Setting SelectedItem fires Grid_SelectionChanged, which reloads the form from the
        // service's copy. If nothing matches and an unsaved schedule is open, none of these
        // branches runs, so the typed values stay.
        if (((List<Row>?)ScheduleGrid.ItemsSource)?.FirstOrDefault(r => r.Schedule.Id == target) is { } keep)
            ScheduleGrid.SelectedItem = keep;
        else if (_schedules.Count > 0 && _editing == null)
            ScheduleGrid.SelectedIndex = 0;
        else if (_editing == null)
            NewSchedule();
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a Row loads; the null selection that NewSchedule sets is ignored here.
        if (ScheduleGrid.SelectedItem is Row r) Load(r.Schedule);
    }

    private void New_Click(object sender, RoutedEventArgs e) => NewSchedule();

    private void NewSchedule()
    {
        // Clears the grid highlight so no old row looks like it is the one being edited.
        ScheduleGrid.SelectedItem = null;
        // Defaults to tomorrow at 02:00, weekly on tomorrow's weekday. For example, on a Tuesday
        // this gives Wednesday 02:00 with only Wednesday ticked.
        var s = new ScheduleDto
        {
            Name = "",
            StartAt = DateTime.Today.AddDays(1).AddHours(2),
            Recurrence = ScheduleRecurrence.Weekly,
            DaysOfWeek = [DateTime.Today.AddDays(1).DayOfWeek],
            RetryIntervalMinutes = _settings.DefaultRetryIntervalMinutes,
            RetryExpiryHours = _settings.DefaultRetryExpiryHours,
        };
        Load(s);
        NameBox.Focus();
    }

    private void Load(ScheduleDto s)
    {
        _loading = true;
        _editing = s;
        // An Id of 0 marks a schedule the service has not saved yet.
        EditorTitle.Text = s.Id == 0 ? "New schedule" : $"Edit \"{s.Name}\"";
        NameBox.Text = s.Name;
        KindPackage.IsChecked = s.ItemKind == JobItemKind.Package;
        KindRunbook.IsChecked = s.ItemKind == JobItemKind.Runbook;
        FillItems();
        ItemBox.SelectedItem = (ItemBox.ItemsSource as List<string>)?.FirstOrDefault(n => string.Equals(n, s.ItemName, StringComparison.OrdinalIgnoreCase));

        // Rebuilt on every load. Ticks come from the schedule's list names, compared
        // case-insensitively. A label reads like "Lab  (12 PCs, profile: Admins)", with "?" when
        // the profile id is not found.
        ListsBox.ItemsSource = _lists.Select(l => new ListChoice
        {
            Name = l.Name,
            Label = $"{l.Name}  ({l.Hosts.Count} PCs" +
                (l.CredentialProfileId is { } p ? ", profile: " + (_profiles.FirstOrDefault(x => x.Id == p)?.Name ?? "?") : "") + ")",
            IsChecked = s.TargetLists.Contains(l.Name, StringComparer.OrdinalIgnoreCase),
        }).ToList();
        HostsBox.Text = string.Join(Environment.NewLine, s.Hosts);

        // The combo box item order must match the ScheduleRecurrence values, because TryRead casts
        // the index back.
        RecurrenceBox.SelectedIndex = (int)s.Recurrence;
        StartDate.SelectedDate = s.StartAt.Date;
        TimeBox.Text = s.StartAt.ToString("HH:mm", CultureInfo.InvariantCulture);
        var days = s.DaysOfWeek.ToHashSet();
        DayMon.IsChecked = days.Contains(DayOfWeek.Monday);
        DayTue.IsChecked = days.Contains(DayOfWeek.Tuesday);
        DayWed.IsChecked = days.Contains(DayOfWeek.Wednesday);
        DayThu.IsChecked = days.Contains(DayOfWeek.Thursday);
        DayFri.IsChecked = days.Contains(DayOfWeek.Friday);
        DaySat.IsChecked = days.Contains(DayOfWeek.Saturday);
        DaySun.IsChecked = days.Contains(DayOfWeek.Sunday);
        // A DayOfMonth outside 1..31, such as 0, falls back to the start date's day. A start on
        // the 15th gives index 14.
        DayOfMonthBox.SelectedIndex = (s.DayOfMonth is >= 1 and <= 31 ? s.DayOfMonth : s.StartAt.Day) - 1;

        var credentials = (List<CredentialChoice>)CredentialBox.ItemsSource;
        CredentialBox.SelectedItem = credentials.FirstOrDefault(c =>
            c.Mode == s.CredentialMode && (c.Mode != CredentialMode.Profile || c.ProfileId == s.CredentialProfileId)) ?? credentials[0];
        RetryBox.IsChecked = s.RetryOffline;
        RetryIntervalBox.Text = s.RetryIntervalMinutes.ToString(CultureInfo.InvariantCulture);
        RetryExpiryBox.Text = s.RetryExpiryHours.ToString(CultureInfo.InvariantCulture);
        ConcurrencyBox.Text = s.Concurrency.ToString(CultureInfo.InvariantCulture);
        EnabledBox.IsChecked = s.Enabled;

        // The panels and preview update after the guard is cleared, so they see the finished form.
        _loading = false;
        UpdateRecurrencePanels();
        UpdatePreview();
    }

    private void FillItems()
    {
        // Runbooks keep the service's order; package names are sorted case-insensitively for the
        // current culture.
        ItemBox.ItemsSource = KindRunbook.IsChecked == true
            ? _runbooks.Select(r => r.Name).ToList()
            : _packages.Select(p => p.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private void Kind_Changed(object sender, RoutedEventArgs e)
    {
        // ItemBox can still be null if a radio button raises Checked while the XAML is being
        // built.
        if (_loading || ItemBox == null) return;
        FillItems();
        // Switching kind by hand selects the first item of the new list, if there is one.
        if (ItemBox.Items.Count > 0) ItemBox.SelectedIndex = 0;
    }

    private void Recurrence_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateRecurrencePanels();
        UpdatePreview();
    }

    private void UpdateRecurrencePanels()
    {
        // Checks for null for the same reason: the combo box can raise its event during
        // InitializeComponent.
        if (DaysPanel == null) return;
        // Only Weekly shows the weekday boxes and only Monthly shows the day-of-month box; other
        // recurrences show neither.
        DaysPanel.Visibility = RecurrenceBox.SelectedIndex == (int)ScheduleRecurrence.Weekly ? Visibility.Visible : Visibility.Collapsed;
        MonthPanel.Visibility = RecurrenceBox.SelectedIndex == (int)ScheduleRecurrence.Monthly ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Preview_Changed(object sender, RoutedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        if (_loading || PreviewText == null) return;
        // In quiet mode invalid host entries don't block the draft, so only a bad time blanks the
        // preview.
        var s = TryRead(out _, quiet: true);
        if (s == null) { PreviewText.Text = ""; return; }
        var next = ScheduleMath.Preview(s, DateTime.Now, 3);
        // Run times use the current culture: short weekday, short month, day and 12-hour time,
        // separated by middle dots.
        PreviewText.Text = ScheduleMath.Describe(s) + ".  " +
            (next.Count == 0 ? "No future runs (the one-time run is in the past)."
                : "Next: " + string.Join("  ·  ", next.Select(r => r.ToString("ddd MMM d h:mm tt"))));
    }

    /// <summary>
    /// Reads the form into a schedule without saving it, so the preview can be live. Returns null
    /// rather than throwing when a field is mid-edit and not yet valid.
    /// </summary>
    private ScheduleDto? TryRead(out string? problem, bool quiet = false)
    {
        problem = null;
        // Accepts "2:00" or "02:00"; the hour check rejects any value of 24 hours or more.
        if (!TimeSpan.TryParseExact(TimeBox.Text.Trim(), ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, out var time) || time.TotalHours >= 24)
        {
            problem = "Type the time as HH:mm (24-hour), for example 02:00 or 22:30.";
            return null;
        }
        // If no date is picked, today is used.
        var date = StartDate.SelectedDate ?? DateTime.Today;
        var days = new List<DayOfWeek>();
        if (DayMon.IsChecked == true) days.Add(DayOfWeek.Monday);
        if (DayTue.IsChecked == true) days.Add(DayOfWeek.Tuesday);
        if (DayWed.IsChecked == true) days.Add(DayOfWeek.Wednesday);
        if (DayThu.IsChecked == true) days.Add(DayOfWeek.Thursday);
        if (DayFri.IsChecked == true) days.Add(DayOfWeek.Friday);
        if (DaySat.IsChecked == true) days.Add(DayOfWeek.Saturday);
        if (DaySun.IsChecked == true) days.Add(DayOfWeek.Sunday);

        // Text that fails to parse becomes 0, and the initializer below turns 0 or less into a
        // default. For example, "abc" as concurrency becomes 8.
        int.TryParse(RetryIntervalBox.Text, out var retryMinutes);
        int.TryParse(RetryExpiryBox.Text, out var retryHours);
        int.TryParse(ConcurrencyBox.Text, out var concurrency);
        var credential = CredentialBox.SelectedItem as CredentialChoice;

        var hosts = TargetName.ParseList(HostsBox.Text, out var badHosts);
        // Bad hosts are reported only on a strict read such as Save, listing at most the first
        // ten.
        if (badHosts.Count > 0 && !quiet)
        {
            problem = "Not a hostname or IPv4 address: " + string.Join(", ", badHosts.Take(10));
            return null;
        }

        // With nothing selected, the item name becomes "". A SelectedIndex of -1 becomes
        // recurrence 0, and the day of month becomes 0, which Load later replaces with the start
        // date's day.
        return new ScheduleDto
        {
            Id = _editing?.Id ?? 0,
            Name = NameBox.Text.Trim(),
            Enabled = EnabledBox.IsChecked == true,
            ItemKind = KindRunbook.IsChecked == true ? JobItemKind.Runbook : JobItemKind.Package,
            ItemName = ItemBox.SelectedItem as string ?? "",
            TargetLists = (ListsBox.ItemsSource as List<ListChoice> ?? []).Where(l => l.IsChecked).Select(l => l.Name).ToList(),
            Hosts = hosts,
            CredentialMode = credential?.Mode ?? CredentialMode.TargetListDefault,
            CredentialProfileId = credential?.ProfileId,
            Recurrence = (ScheduleRecurrence)Math.Max(0, RecurrenceBox.SelectedIndex),
            StartAt = date.Date + time,
            DaysOfWeek = days,
            DayOfMonth = DayOfMonthBox.SelectedIndex + 1,
            Concurrency = concurrency <= 0 ? 8 : concurrency,
            RetryOffline = RetryBox.IsChecked == true,
            RetryIntervalMinutes = retryMinutes <= 0 ? 30 : retryMinutes,
            RetryExpiryHours = retryHours <= 0 ? 24 : retryHours,
        };
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var s = TryRead(out var problem);
        // The problem message from the strict read is shown as information, and nothing is sent.
        if (s == null) { MessageBox.Show(this, problem, "Schedule", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        try
        {
            var saved = await _svc.CallAsync<ScheduleDto>("schedule.save", s);
            // _editing is set before the reload so ReloadAsync finds and reselects the saved
            // schedule and reloads the form from it.
            _editing = saved;
            await ReloadAsync(saved.Id);
            // Written after the reload because ReloadAsync overwrites the status line.
            StatusLine.Text = $"Saved \"{saved.Name}\". Next run: {Ui.When(saved.NextRunAt)}.";
        }
        catch (Exception ex) { Ui.Error(this, ex, "Schedule"); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // With nothing saved to delete, this just resets the form to a new schedule.
        if (_editing is not { Id: > 0 } s) { NewSchedule(); return; }
        if (MessageBox.Show(this, $"Delete the schedule \"{s.Name}\"? Jobs it already ran stay in history.",
                "Schedule", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            await _svc.CallAsync<bool>("schedule.delete", new IdRequest { Id = s.Id });
            // Clearing _editing lets the reload select the first row, or open a blank form when
            // none are left.
            _editing = null;
            await ReloadAsync();
        }
        catch (Exception ex) { Ui.Error(this, ex, "Schedule"); }
    }

    /// <summary>Runs the schedule now.</summary>
    private async void RunNow_Click(object sender, RoutedEventArgs e)
    {
        // Runs the stored schedule by its id; unsaved edits in the form are not sent.
        if (_editing is not { Id: > 0 } s) { MessageBox.Show(this, "Save the schedule first, then click Run now.", "Run now", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        try
        {
            var jobId = await _svc.CallAsync<string>("schedule.runNow", new IdRequest { Id = s.Id });
            StatusLine.Text = $"Started job {jobId} for \"{s.Name}\". Follow it in Jobs.";
            // Reloads so the grid shows the service's current copy of this schedule.
            await ReloadAsync(s.Id);
        }
        catch (Exception ex) { Ui.Error(this, ex, "Run now"); }
    }

    /// <summary>
    /// With no id passed, the reload reselects the schedule in _editing, if any.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Wraps ScheduleDto with the formatted/dependent columns the grid shows.</summary>
    private sealed class Row
    {
        public Row(ScheduleDto s, List<CredentialProfileDto> profiles)
        {
            Schedule = s;
            (PillBg, PillFg, PillText) = Ui.Pill(s.LastJobStatus ?? "");
            if (s.LastJobStatus == null) PillText = s.LastRunAt == null ? "Not run yet" : "—";
            Credentials = s.CredentialMode switch
            {
                CredentialMode.ServiceAccount => "Service account",
                CredentialMode.Profile => "Profile: " + (profiles.FirstOrDefault(p => p.Id == s.CredentialProfileId)?.Name ?? "?"),
                _ => "Target list default",
            };
        }
        public ScheduleDto Schedule { get; }
        public string EnabledText => Schedule.Enabled ? "Yes" : "No";
        public string Name => Schedule.Name;
        public string What => (Schedule.ItemKind == JobItemKind.Runbook ? "Runbook: " : "") + Schedule.ItemName;
        /// <summary>
        /// Target list names come first, then individual hosts, in one comma-separated column.
        /// </summary>
        public string Targets => string.Join(", ", Schedule.TargetLists.Concat(Schedule.Hosts));
        public string When => ScheduleMath.Describe(Schedule);
        /// <summary>
        /// A disabled schedule shows "Disabled" instead of a next run time.
        /// </summary>
        public string Next => Schedule.Enabled ? Ui.When(Schedule.NextRunAt) : "Disabled";
        public Brush PillBg { get; }
        public Brush PillFg { get; }
        public string PillText { get; }
        public string Credentials { get; }
    }

    /// <summary>A target list with a check box, for the list-picker in the editor.</summary>
    private sealed class ListChoice
    {
        /// <summary>
        /// TryRead collects the Name of every entry whose IsChecked is true.
        /// </summary>
        public bool IsChecked { get; set; }
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
    }
}
