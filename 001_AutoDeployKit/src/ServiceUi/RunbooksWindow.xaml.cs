/*
 * A WPF window for editing runbooks. It lists runbooks fetched from the service and loads the
 * selected one into name and description boxes and an observable step collection bound to a grid.
 * The operator can add, reorder, remove and edit steps, then save or delete through service calls.
 * Each list refresh goes through ReloadAsync, which refetches runbooks and package names and
 * reselects a runbook; the resulting selection change calls Load, which replaces all editor state.
 * StepRow wraps each step for two-way binding and builds a fresh DTO on save, and SchedulePrefill
 * carries a saved runbook's name into the schedule window.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AutoDeployKit.Models;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;

namespace AutoDeployKit.ServiceUi;

/// <summary>
/// Operator editor for runbooks: ordered package/reboot steps with per-step error handling.
/// The schedule window is where a saved runbook gets scheduled.
/// </summary>
public partial class RunbooksWindow : Window
{
    private readonly ServiceClient _svc = ServiceClient.Instance;
    private List<RunbookDto> _books = new();
    /// <summary>
    /// Runbook shown in the editor; Id 0 marks an unsaved one. Save sends this Id, and after a save
    /// it holds the returned copy.
    /// </summary>
    private RunbookDto? _editing;
    /// <summary>
    /// The grid binds to this one instance, so Load clears and refills it rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<StepRow> _steps = new();

    public RunbooksWindow()
    {
        InitializeComponent();

        // Right-click a runbook in the list offers Schedule, which works on the saved runbook.
        var menu = new ContextMenu();
        var schedule = new MenuItem { Header = "Schedule..." };
        // The menu reuses Schedule_Click, which reads _editing rather than the list selection.
        schedule.Click += (_, _) => Schedule_Click(this, new RoutedEventArgs());
        menu.Items.Add(schedule);
        BookList.ContextMenu = menu;
        // Runs before the menu opens. It walks up from the clicked element to its ListBoxItem and
        // selects it, so SelectionChanged loads that runbook into _editing before Schedule reads
        // it. A click on empty space selects nothing.
        BookList.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Right-click selects the row under the pointer first.
            for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
                if (d is ListBoxItem item) { item.IsSelected = true; break; }
        };
        StepsGrid.ItemsSource = _steps;
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>Select the runbook with this id after the list refreshes; with no id, keep the
    /// current one selected (so a name change is picked up), else the first one, else start fresh.</summary>
    private async Task ReloadAsync(long? select = null)
    {
        try
        {
            // Both fetches share one try. If either fails, an error is shown and the list and
            // editor are left as they were.
            _books = await _svc.CallAsync<List<RunbookDto>>("runbooks.list");
            var library = await _svc.CallAsync<LibraryPayload>("library.get");
            // What an operator can assemble from: library packages.
            PackagePicker.ItemsSource = library.Packages.Select(p => p.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Picks the first package only when none is selected, so Add package works without an
            // explicit choice.
            if (PackagePicker.Items.Count > 0 && PackagePicker.SelectedIndex < 0)
                PackagePicker.SelectedIndex = 0;
        }
        catch (Exception ex) { Ui.Error(this, ex, "Runbooks"); return; }

        BookList.ItemsSource = _books.Select(b => new BookItem(b)).ToList();
        // An explicit id wins over the edited one. After a delete, _editing is null, no item
        // matches, and the first runbook is selected, or a blank one if the list is empty.
        var target = select ?? _editing?.Id;
        var item = (BookList.ItemsSource as List<BookItem>)?.FirstOrDefault(b => b.Book.Id == target);
        // Setting the selection raises SelectionChanged, which calls Load and overwrites any
        // unsaved edits.
        if (item != null) BookList.SelectedItem = item;
        else if (_books.Count > 0) BookList.SelectedIndex = 0;
        else NewBook();
    }

    private void BookList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as the one NewBook sets, is ignored, so the editor keeps what
        // Load last put there.
        if (BookList.SelectedItem is BookItem item) Load(item.Book);
    }

    private void Load(RunbookDto rb)
    {
        _editing = rb;
        NameBox.Text = rb.Name;
        DescriptionBox.Text = rb.Description;
        _steps.Clear();
        foreach (var s in rb.Steps) _steps.Add(new StepRow(s));
        Renumber();
        // Id 0 is treated as a new, unsaved runbook.
        StatusLine.Text = rb.Id == 0
            ? "New runbook: add steps, then Save runbook."
            : $"\"{rb.Name}\": {rb.Steps.Count} step(s). Last changed {rb.UpdatedAt:g}.";
    }

    private void New_Click(object sender, RoutedEventArgs e) => NewBook();

    private void NewBook()
    {
        // Clearing the selection first makes the resulting SelectionChanged a no-op before the
        // blank runbook loads.
        BookList.SelectedItem = null;
        Load(new RunbookDto { Name = "", Description = "" });
        NameBox.Focus();
    }

    // ---------- steps ----------

    private void AddPackage_Click(object sender, RoutedEventArgs e)
    {
        // SelectedItem is null when the library has no packages.
        if (PackagePicker.SelectedItem is not string pkg)
        {
            MessageBox.Show(this, "Add packages to the library first.", "Runbook", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _steps.Add(new StepRow(new RunbookStepDto { Kind = RunbookStepKind.Package, PackageName = pkg, StopOnError = true }));
        Renumber();
        StepsGrid.SelectedIndex = _steps.Count - 1;
    }

    private void AddReboot_Click(object sender, RoutedEventArgs e)
    {
        // The 15-minute default matches the fallback in ToDto.
        _steps.Add(new StepRow(new RunbookStepDto { Kind = RunbookStepKind.Reboot, RebootWaitMinutes = 15, StopOnError = true }));
        Renumber();
        StepsGrid.SelectedIndex = _steps.Count - 1;
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);

    private void Move(int delta)
    {
        int i = StepsGrid.SelectedIndex, j = i + delta;
        // With no selection, i is -1. With 3 steps and the last one selected, Down gives j = 3,
        // which is out of range and ignored.
        if (i < 0 || j < 0 || j >= _steps.Count) return;
        // Move keeps the same row objects, so the edits in them survive, and the selection then
        // follows the moved row.
        _steps.Move(i, j);
        Renumber();
        StepsGrid.SelectedIndex = j;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        int i = StepsGrid.SelectedIndex;
        if (i < 0) return;
        _steps.RemoveAt(i);
        Renumber();
    }

    /// <summary>
    /// Step numbers are 1-based and recomputed after every change to the collection.
    /// </summary>
    private void Renumber() { for (int i = 0; i < _steps.Count; i++) _steps[i].Number = i + 1; }

    // ---------- save / delete ----------

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commit the grid's pending row edit into its step row before reading the steps.
        StepsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        // Steps are rebuilt from the row fields through ToDto, not taken from the DTOs as loaded.
        var dto = new RunbookDto
        {
            Id = _editing?.Id ?? 0,
            Name = NameBox.Text.Trim(),
            Description = DescriptionBox.Text.Trim(),
            Steps = _steps.Select(s => s.ToDto()).ToList(),
        };
        try
        {
            var saved = await _svc.CallAsync<RunbookDto>("runbook.save", dto);
            // Set before the reload, so _editing still holds the returned Id even if the reload
            // fails.
            _editing = saved;
            await ReloadAsync(saved.Id);
            // Written after the reload because Load, triggered through the selection change,
            // overwrites StatusLine.
            StatusLine.Text = $"Saved \"{saved.Name}\" ({saved.Steps.Count} step(s)).";
        }
        catch (Exception ex) { Ui.Error(this, ex, "Runbook"); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        var book = _editing;
        // An unsaved runbook has nothing to delete on the service, so the editor is simply reset.
        if (book is null || book.Id <= 0) { NewBook(); return; }
        if (MessageBox.Show(this, "Delete the runbook \"" + book.Name + "\"?", "Runbook", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The bool result is ignored; success means no exception was thrown.
            await _svc.CallAsync<bool>("runbook.delete", new IdRequest { Id = book.Id });
            _editing = null;
            await ReloadAsync();
        }
        catch (Exception ex) { Ui.Error(this, ex, "Runbook"); }
    }

    private void Schedule_Click(object sender, RoutedEventArgs e)
    {
        // Only a saved runbook (Id > 0) can be scheduled, and it is passed by name.
        if (_editing is not { Id: > 0 } book)
        {
            MessageBox.Show(this, "Save the runbook first.", "Runbook", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new SchedulesWindow(new SchedulePrefill { Kind = JobItemKind.Runbook, ItemName = book.Name }) { Owner = this }.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>List item: name plus step count.</summary>
    private sealed class BookItem(RunbookDto b)
    {
        public RunbookDto Book { get; } = b;
        public string Label => $"{Book.Name}   ({Book.Steps.Count} steps)";
    }

    /// <summary>One editable row: a thin INotifyPropertyChanged wrapper over the step DTO so the
    /// grid's checkbox and text cells two-way bind straight onto it.</summary>
    private sealed class StepRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Edited values live in these fields while Step keeps the values it was loaded with; ToDto
        /// reads the fields.
        /// </summary>
        private int _number;
        private bool _stop;
        private string _wait;

        public StepRow(RunbookStepDto s)
        {
            Step = s;
            _stop = s.StopOnError;
            // Non-reboot steps start with empty wait text. Invariant culture keeps the digits
            // parseable by ToDto.
            _wait = s.Kind == RunbookStepKind.Reboot ? s.RebootWaitMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        public RunbookStepDto Step { get; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises a change so the number column refreshes after Renumber.
        /// </summary>
        public int Number { get => _number; set { _number = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Number))); } }

        // Read-only display columns.
        public string Kind => Step.Kind == RunbookStepKind.Reboot ? "Reboot and wait" : "Install package";
        /// <summary>
        /// The reboot detail text is fixed display text and is not built from the step's data.
        /// </summary>
        public string Detail => Step.Kind == RunbookStepKind.Reboot ? "Restart the target, wait until it is back (new boot time, ports 445/135 open)" : Step.PackageName ?? "";
        /// <summary>Bound to a CheckBox cell: a real toggle, two-way.</summary>
        public bool StopOnError { get => _stop; set { _stop = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StopOnError))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OnErrorText))); } }
        /// <summary>Read-only text mirror of <see cref="StopOnError"/> for the non-edit cell view.</summary>
        public string OnErrorText => _stop ? "Stop this target" : "Continue with next step";
        /// <summary>Reboot-and-wait only: how long to wait. A plain two-way bind.</summary>
        public string WaitText { get => _wait; set { if (Step.Kind == RunbookStepKind.Reboot) _wait = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WaitText))); } }

        /// <summary>
        /// Wait parsing: "30" gives 30, while "", "abc", "0" and "-5" all give 15. Package steps,
        /// whose wait text stays empty, therefore also carry 15.
        /// </summary>
        public RunbookStepDto ToDto() => new()
        {
            Kind = Step.Kind,
            PackageName = Step.PackageName,
            StopOnError = _stop,
            RebootWaitMinutes = int.TryParse(_wait, out var w) && w > 0 ? w : 15,
        };
    }
}

/// <summary>Values a schedule window can open prefilled with.</summary>
public sealed class SchedulePrefill
{
    public JobItemKind Kind { get; init; }
    public string ItemName { get; init; } = "";
    public long? ProfileId { get; init; }
    public IReadOnlyList<string> Hosts { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The runbook window sets only Kind and ItemName, so the other properties keep these defaults.
    /// </summary>
    public CredentialMode Credential { get; init; } = CredentialMode.ServiceAccount;
    /// <summary>Context line.</summary>
    public string Origin { get; init; } = "";
}
