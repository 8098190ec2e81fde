/*
 * Dialog for one deployment job: a header line built from the job's fields, and a grid with one
 * Row per target. From the grid the user can open the local copy of a selected target's log, or
 * copy the header and all target results as text. The job is kept in _job, so Copy lists every
 * target whatever the grid shows.
 */
using AutoDeployKit.Models;
using System.Linq;
using System.Diagnostics;
using System.Windows;

namespace AutoDeployKit;

public partial class HistoryDetailWindow : Window
{
    private readonly HistoryJob _job;

    public HistoryDetailWindow(HistoryJob job, string status)
    {
        InitializeComponent();
        _job = job;
        // An empty Source is shown as "Deploy Now".
        TitleText.Text = (string.IsNullOrEmpty(job.Source) ? "Deploy Now" : job.Source) + "  -  " + job.PackageName;
        // The package path segment is added only when set, and the job ID always comes last.
        SubText.Text = $"Started {job.StartedAt:yyyy-MM-dd HH:mm}  |  {status}  |  {job.Targets.Count} target(s)"
                       + (string.IsNullOrEmpty(job.PackagePath) ? "" : "  |  " + job.PackagePath)
                       + "  |  ID " + job.Id;

        // Rows are built once, so later changes to the job's targets are not reflected in the
        // grid.
        Grid.ItemsSource = job.Targets.Select(t => new Row(t)).ToList();
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Row row)
        {
            MessageBox.Show(this, "Select a target first.", "Open log");
            return;
        }

        // Only a log copied to this PC can be opened; the path on the target is only shown as
        // text.
        var p = row.Item.LocalLogCopyPath;
        if (string.IsNullOrWhiteSpace(p) || !System.IO.File.Exists(p))
        {
            MessageBox.Show(this,
                "There is no log copy on this PC for that target." +
                (string.IsNullOrWhiteSpace(row.Item.LogFilePath) ? "" : "\n\nThe log on the target is: " + row.Item.LogFilePath),
                "Open log", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); }
        catch (System.Exception ex) { MessageBox.Show(this, ex.Message, "Open log", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var sb = new System.Text.StringBuilder();
        // The embedded newlines put the header on two lines followed by a blank line.
        sb.AppendLine(TitleText.Text + "\n" + SubText.Text + "\n");
        foreach (var t in _job.Targets)
            sb.AppendLine($"{t.Target}\t{t.StatusText}\t{t.Message}");
        try { System.Windows.Clipboard.SetText(sb.ToString()); }
        catch (System.Exception ex) { MessageBox.Show(this, "Could not copy to the clipboard:\n" + ex.Message, "Copy", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Read-only wrapper that exposes a target's fields as properties for grid binding and keeps
    /// the target for OpenLog.
    /// </summary>
    private sealed class Row
    {
        public Row(HistoryTarget item) { Item = item; }
        public HistoryTarget Item { get; }
        public string Target => Item.Target;
        public string StatusText => Item.StatusText;
        public int? ExitCode => Item.ExitCode;
        public string Message => Item.Message;
        /// <summary>
        /// Empty when ItemsDone is unset; otherwise missing skipped or failed counts show as 0,
        /// e.g. 5 done with both unset reads "5 done, 0 skipped/unchanged, 0 failed".
        /// </summary>
        public string Counts => Item.ItemsDone.HasValue ? $"{Item.ItemsDone} done, {Item.ItemsSkipped ?? 0} skipped/unchanged, {Item.ItemsFailed ?? 0} failed" : "";
    }
}
