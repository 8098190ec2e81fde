/*
 * Keeps an ordered list of registry entries for editing in a grid. Load takes Clone() results of
 * the given entries, and Entries returns clones, so the stored objects are not handed out. Add,
 * Edit, Remove, Up, Down and Import change _entries and then call Refresh. Refresh rebuilds the
 * grid rows, restores a selection and raises Changed. Problem reports the first reason the list
 * cannot be used.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AutoDeployKit.Models;
using AutoDeployKit.Services;

namespace AutoDeployKit;

public partial class RegistryPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Grid row i always shows _entries[i]; Edit, Remove and Move rely on that index match.
    /// </summary>
    private readonly List<RegistryEntry> _entries = new();

    public RegistryPanel() => InitializeComponent();

    public event EventHandler? Changed;

    /// <summary>
    /// Builds a new list of clones on each read, so changing the result does not change the panel.
    /// </summary>
    public List<RegistryEntry> Entries => _entries.Select(e => e.Clone()).ToList();

    public void Load(IEnumerable<RegistryEntry>? entries)
    {
        _entries.Clear();
        if (entries != null)
            _entries.AddRange(entries.Select(e => e.Clone()));
        Refresh();
    }

    private void Refresh(int select = -1)
    {
        // Rows are rebuilt from scratch each time and are display-only records, not the entries
        // themselves.
        Grid.ItemsSource = _entries.Select(e => new Row(
            RegistryTools.ActionName(e.Action),
            (RegistryTools.HiveName(e.Hive).Replace(" (default user)", "")) + @"\" + e.KeyPath.Trim()
                + (e.View == RegistryView.Bit32 ? "  [32-bit]" : ""),
            e.Action == RegistryAction.DeleteKey ? "" : (e.IsDefaultValue ? "(Default)" : e.ValueName),
            e.Action == RegistryAction.SetValue ? RegistryTools.TypeName(e.ValueType) : "",
            e.Action == RegistryAction.SetValue ? RegistryTools.ShortData(e) : "")).ToList();
        // A negative or out-of-range index leaves the selection as the grid sets it after the
        // rebuild.
        if (select >= 0 && select < _entries.Count) Grid.SelectedIndex = select;
        // Changed fires on every refresh, including one caused by Load.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Null if the list is fine, otherwise why it is not.</summary>
    public string? Problem()
    {
        // An empty list is a problem; otherwise each entry is checked in order, and the first
        // failure is prefixed with its description.
        if (_entries.Count == 0)
            return "Add at least one registry entry (or import a .reg file).";
        foreach (var e in _entries)
        {
            var p = RegistryTools.Validate(e);
            if (p != null)
                return RegistryTools.Describe(e) + ": " + p;
        }
        return null;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Passing null opens the dialog on a blank entry.
        var dialog = new RegistryEntryDialog(null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            _entries.Add(dialog.Result);
            Refresh(_entries.Count - 1);
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        var i = Grid.SelectedIndex;
        if (i < 0) return;
        var dialog = new RegistryEntryDialog(_entries[i]) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            // The dialog returns a newly built entry, so a cancelled edit leaves the stored one
            // untouched.
            _entries[i] = dialog.Result;
            Refresh(i);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var i = Grid.SelectedIndex;
        if (i < 0) return;
        _entries.RemoveAt(i);
        // Removing the last of 3 rows (i = 2) selects row 1; removing the only row gives -1, so
        // nothing is selected.
        Refresh(Math.Min(i, _entries.Count - 1));
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);
    private void Move(int delta)
    {
        var i = Grid.SelectedIndex;
        var j = i + delta;
        // Up on the first row gives j = -1, and Down on the last gives j = Count, so neither moves
        // anything.
        if (i < 0 || j < 0 || j >= _entries.Count) return;
        (_entries[i], _entries[j]) = (_entries[j], _entries[i]);
        Refresh(j);
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import a .reg file",
            Filter = "Registry files (*.reg)|*.reg|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        RegistryTools.RegImportResult result;
        try
        {
            // Entries parsed from the file use the 64-bit view.
            result = RegistryTools.ParseRegFile(File.ReadAllBytes(dialog.FileName), RegistryView.Bit64);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not read the file: " + ex.Message,
                "Import .reg file", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Warnings are still shown here, so the user can see why nothing was found.
        if (result.Entries.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "No registry entries were found in that file." + WarningText(result),
                "Import .reg file", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Imported entries are appended after the existing ones, and the last one is selected.
        _entries.AddRange(result.Entries);
        Refresh(_entries.Count - 1);
        MessageBox.Show(Window.GetWindow(this),
            $"Added {result.Entries.Count} entr{(result.Entries.Count == 1 ? "y" : "ies")} from " +
            Path.GetFileName(dialog.FileName) + "." + WarningText(result) +
            "\n\nThe entries are saved inside the package; the .reg file is not needed when you deploy.",
            "Import .reg file", MessageBoxButton.OK,
            result.Warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>
    /// Lists at most 8 skipped items; with 10 warnings it shows 8 lines followed by "...".
    /// </summary>
    private static string WarningText(RegistryTools.RegImportResult r) =>
        r.Warnings.Count == 0 ? "" :
        "\n\nSkipped " + r.Warnings.Count + " item(s):\n" +
        string.Join("\n", r.Warnings.Take(8).Select(w => "  " + w)) + (r.Warnings.Count > 8 ? "\n  ..." : "");

    /// <summary>
    /// Each value holds already-formatted text for one grid column.
    /// </summary>
    private sealed record Row(string Action, string Key, string Value, string Type, string Data);
}
