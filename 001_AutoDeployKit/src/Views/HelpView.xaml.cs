/*
 * Shows parsed help sections as a searchable page with a clickable table of contents, and offers
 * saving, opening or copying the plain-text help. Reload parses every section into _all, then
 * ApplyFilter narrows them into _visible, rebuilds the TOC list and replaces the scroller content.
 * Selecting a TOC entry, or calling ShowSection, scrolls the built view to that section's heading,
 * which must already be in HelpScroller. The _suppressToc flag keeps list rebuilds from being
 * taken as navigation.
 */
using AutoDeployKit.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AutoDeployKit;

public partial class HelpView : UserControl
{
    /// <summary>
    /// Every parsed section, in document order; ShowSection searches this list even while a filter
    /// is active.
    /// </summary>
    private IReadOnlyList<HelpSection> _all = Array.Empty<HelpSection>();
    /// <summary>
    /// Sections that pass the current filter; only those at level 2 or deeper get a TOC entry.
    /// </summary>
    private IReadOnlyList<HelpSection> _visible = Array.Empty<HelpSection>();
    /// <summary>
    /// True only while ApplyFilter clears and refills TocList, so the selection changes this causes
    /// do not scroll.
    /// </summary>
    private bool _suppressToc;

    public HelpView()
    {
        InitializeComponent();
        // Runs on every Loaded event, so the help is parsed again each time the control re-enters
        // the visual tree.
        Loaded += (_, _) => Reload();
    }

    /// <summary>Re-reads the help text and shows it.</summary>
    public void Reload()
    {
        // Parsing comes first because RefreshAbout and ApplyFilter both work from the new _all.
        _all = HelpDocument.Parse();
        RefreshAbout();
        // Null-conditional because Reload can be called before the named search box exists; a null
        // query counts as empty.
        ApplyFilter(SearchBox?.Text);
    }

    /// <summary>Jump to the first section whose heading contains the text (case-insensitive).</summary>
    public void ShowSection(string titleContains)
    {
        // Lets callers jump to a section before the Loaded handler has run.
        if (_all.Count == 0)
            Reload();

        var s = _all.FirstOrDefault(x => x.Title.Contains(titleContains, StringComparison.CurrentCultureIgnoreCase));
        if (s == null)
            return;
        // Queued at Loaded priority so the scroll runs after the current layout pass has placed
        // the headings.
        Dispatcher.BeginInvoke(() => ScrollTo(s), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RefreshAbout()
    {
        // Guarded in case the named text block is not yet created.
        if (AboutText != null)
            AboutText.Text = VersionInfo.AboutText();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter(SearchBox.Text);
    }

    private void ApplyFilter(string? query)
    {
        // Whitespace-only input is treated as no search.
        var term = (query ?? "").Trim();
        if (term.Length == 0)
        {
            // With no search, sections up to level 3 are listed, so deeper levels never reach the
            // TOC.
            _visible = _all.Where(s => s.Level is <= 2 or 3).ToList();
            term = "";
        }
        else
        {
            _visible = _all.Where(s =>
                s.Title.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || s.Markdown.Contains(term, StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        _suppressToc = true;
        TocList.Items.Clear();
        foreach (var s in _visible.Where(s => s.Level >= 2))
        {
            var item = new ListBoxItem
            {
                Content = (s.Level > 2 ? "    " : "") + s.Title,
                Tag = s,
                Padding = new Thickness(8, 4, 8, 4),
            };
            TocList.Items.Add(item);
        }

        _suppressToc = false;
        // An empty search shows the whole document rather than only the TOC-listed sections, and
        // passes no highlight term.
        var show = term.Length == 0 ? _all : _visible;
        HelpScroller.Content = HelpDocument.BuildView(show, term.Length == 0 ? null : term);
    }

    private void TocList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressToc)
            return;
        // Ignores a cleared selection and any item without a section in its Tag.
        if (TocList.SelectedItem is not ListBoxItem { Tag: HelpSection section })
            return;
        ScrollTo(section);
    }

    private void ScrollTo(HelpSection section)
    {
        if (HelpScroller.Content is not FrameworkElement root)
            return;
        var target = HelpDocument.FindHeading(root, section);
        if (target == null)
            return;
        // Forces layout so the heading's position below is current, not stale.
        root.UpdateLayout();
        try
        {
            var pos = target.TransformToAncestor(root).Transform(new Point(0, 0));
            // Leaves 8 px above the heading, clamped at the top: a heading at y=5 gives max(0, -3)
            // = 0.
            HelpScroller.ScrollToVerticalOffset(Math.Max(0, pos.Y - 8));
        }
        catch (InvalidOperationException)
        {
            // Fallback when the visual tree is not ready yet.
            target.BringIntoView();
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = "Save AutoDeployKit help",
            FileName = HelpDocument.HelpFileName,
            DefaultExt = ".txt",
            Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*",
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog() != true)
            return;
        try
        {
            // The true argument makes the encoder write a UTF-8 byte order mark.
            File.WriteAllText(dlg.FileName, HelpDocument.LoadPlainText(), new System.Text.UTF8Encoding(true));
            MessageBox.Show(Window.GetWindow(this), "Saved:\n" + dlg.FileName, "AutoDeployKit Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not save the file:\n" + ex.Message, "AutoDeployKit Help", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Prefers a help file shipped next to the executable.
            var path = Path.Combine(AppContext.BaseDirectory, HelpDocument.HelpFileName);
            if (!File.Exists(path))
            {
                // Otherwise a copy is written to a temp subfolder, overwritten on each click, so
                // the shell has a file to open.
                var temp = Path.Combine(Path.GetTempPath(), "AutoDeployKit");
                Directory.CreateDirectory(temp);
                path = Path.Combine(temp, HelpDocument.HelpFileName);
                File.WriteAllText(path, HelpDocument.LoadPlainText(), new System.Text.UTF8Encoding(true));
            }
            // UseShellExecute hands the path to the system's default handler for .txt files.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not open the help file:\n" + ex.Message, "AutoDeployKit Help", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(HelpDocument.LoadPlainText());
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not copy to the clipboard:\n" + ex.Message, "AutoDeployKit Help", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
