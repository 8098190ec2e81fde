/*
 * Reads the embedded help Markdown, splits it at headings into HelpSection objects, and renders
 * those as WPF text blocks or flattens them to plain text. Parse is the shared entry point:
 * BuildView renders its sections, FindHeading locates a rendered heading through the section
 * stored in its Tag, and WhatsNewFor searches the same sections for a version heading and returns
 * its bullet lines. Inline formatting takes two steps: Inlines splits out bold and code spans, and
 * Highlight cuts each span around a search term.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace AutoDeployKit;

/// <summary>
/// Turns the shipped help file (a small, well-behaved subset of Markdown) into
/// WPF blocks, and extracts one version's worth of release notes for the
/// "what's new" dialog.  The dialog's bullets are read back out of the very
/// same file, so the popup can never drift out of step with it.
/// </summary>
public static class HelpDocument
{
    public const string MarkdownResourceName = "AutoDeployKit.Help.AutoDeployKit-Help.md";
    public const string TextResourceName = "AutoDeployKit-Help.txt";
    public const string HelpFileName = "AutoDeployKit-Help.txt";

    public static string LoadMarkdown()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(MarkdownResourceName);
        // A missing resource yields a short Markdown notice instead of null, so Parse and the
        // viewer always have text to show.
        if (stream is null) return "# Help is missing\n\nThe help file is missing from this build. Please reinstall AutoDeployKit.";
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>The same help as plain text.</summary>
    public static string LoadPlainText()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TextResourceName);
        if (stream is not null)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        // Without the plain-text resource, the Markdown is converted on the fly.
        return MarkdownToPlain(LoadMarkdown());
    }

    public static IReadOnlyList<HelpSection> Parse(string? markdown = null)
    {
        markdown ??= LoadMarkdown();
        // Normalises CRLF and lone CR to LF so the heading regex, anchored at line ends, sees each
        // line separately.
        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var sections = new List<HelpSection>();
        // Placeholder section collecting any text that comes before the first heading.
        HelpSection current = new() { Title = "Help", Level = 1 };
        var body = new List<string>();

        void Flush()
        {
            current.Markdown = string.Join("\n", body).Trim();
            // Only the first flushed section can be dropped here, when no section has been kept
            // yet and its body is empty. For "# Guide\n## Intro\ntext", the empty "Guide" section
            // is dropped and "Intro" becomes the first section.
            if (string.IsNullOrWhiteSpace(current.Markdown) && sections.Count == 0)
            {
                // Text before the first heading is the title block, not a section.
                body.Clear();
                return;
            }
            // Later headings are kept even with an empty body, since their title is non-empty.
            if (!string.IsNullOrWhiteSpace(current.Title) || !string.IsNullOrWhiteSpace(current.Markdown))
                sections.Add(current);
            body.Clear();
        }

        foreach (var line in lines)
        {
            // One to six hashes and then whitespace; the length of group 1 gives the level, so
            // "### Copy" is level 3 with title "Copy".
            var heading = Regex.Match(line, @"^(#{1,6})\s+(.*)$");
            if (heading.Success)
            {
                Flush();
                current = new HelpSection { Title = heading.Groups[2].Value.Trim(), Level = heading.Groups[1].Value.Length };
                continue;
            }
            body.Add(line);
        }
        // Flushes the last section, which has no following heading to trigger it.
        Flush();
        return sections;
    }

    /// <summary>
    /// Bullet sentences for a "what's new" popup.  Pulled from the help file;
    /// empty when the version has no note.
    /// </summary>
    public static IReadOnlyList<string> WhatsNewFor(string version, string? markdown = null)
    {
        var sections = Parse(markdown);
        var needle = version.Trim();
        // Only level 3 and deeper headings count, matched by a case-insensitive prefix, and the
        // first in document order wins; "### 2.1 Changes" matches the version " 2.1 " after
        // trimming.
        var heading = sections.FirstOrDefault(s => s.Level >= 3 &&
            s.Title.StartsWith(needle, StringComparison.OrdinalIgnoreCase));
        if (heading is null) return Array.Empty<string>();

        var bullets = new List<string>();
        foreach (var raw in heading.Markdown.Split('\n'))
        {
            var line = raw.Trim();
            // Only dash and asterisk bullets are taken; numbered lines and paragraphs are ignored.
            // "- **Faster** copy" becomes "Faster copy".
            if (line.StartsWith("- ") || line.StartsWith("* "))
                bullets.Add(InlinePlain(line[2..].Trim()));
        }
        return bullets;
    }

    /// <summary>
    /// Build the panel the viewer shows: headings, paragraphs, bullets, with an
    /// optional term highlighted.  Each heading keeps its section so the
    /// viewer can scroll to it.
    /// </summary>
    public static FrameworkElement BuildView(IEnumerable<HelpSection> sections, string? highlight = null)
    {
        var page = new StackPanel { Margin = new Thickness(18, 12, 18, 24) };
        // Brushes are frozen so every TextBlock on the page can share the same instance.
        var ink = new SolidColorBrush(Color.FromRgb(27, 42, 56));
        var headingInk = new SolidColorBrush(Color.FromRgb(11, 107, 203));
        ink.Freeze();
        headingInk.Freeze();

        foreach (var section in sections)
        {
            var heading = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                FontSize = section.Level <= 1 ? 22 : section.Level == 2 ? 17 : 14.5,
                Foreground = headingInk,
                Margin = new Thickness(0, section.Level <= 2 ? 16 : 12, 0, 6),
                TextWrapping = TextWrapping.Wrap,
                Tag = section,
            };
            foreach (var run in Inlines(section.Title, highlight)) heading.Inlines.Add(run);
            page.Children.Add(heading);
            AddBody(page, section.Markdown, highlight, ink);
        }
        return page;
    }

    /// <summary>Find a heading's <see cref="FrameworkElement"/> in a built view, to scroll to it.</summary>
    public static TextBlock? FindHeading(FrameworkElement root, HelpSection section)
    {
        // Searches depth-first through Panel children, comparing titles only, so with duplicate
        // titles the first in child order is returned; non-panel containers are not entered.
        if (root is TextBlock tb && tb.Tag is HelpSection s && s.Title == section.Title) return tb;
        if (root is Panel panel)
        {
            foreach (var child in panel.Children)
                if (child is FrameworkElement fe && FindHeading(fe, section) is { } hit) return hit;
        }
        return null;
    }

    private static void AddBody(StackPanel panel, string markdown, string? highlight, Brush ink)
    {
        // Consecutive "- " lines form one list; everything else is a paragraph split on blank lines.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var para = new List<string>();

        void FlushPara()
        {
            if (para.Count == 0) return;
            panel.Children.Add(MakeText(string.Join(" ", para.Select(l => l.Trim())), highlight, ink));
            para.Clear();
        }

        foreach (var raw in lines)
        {
            // Each line starting with "- " or "* ", after any indent, becomes its own bullet row.
            if (Regex.IsMatch(raw, @"^\s*[-*] "))
            {
                FlushPara();
                var item = new DockPanel { Margin = new Thickness(8, 1, 0, 1) };
                item.Children.Add(new TextBlock { Text = "•  ", Foreground = ink, Margin = new Thickness(0) });
                DockPanel.SetDock(item.Children[0], Dock.Left);
                var text = raw.Trim();
                // After trimming, the first two characters are the marker and its space, so the
                // rest is the item text; list rows get zero bottom margin, unlike paragraphs.
                item.Children.Add(MakeText(text[2..].Trim(), highlight, ink, 0, 0, 0, 0));
                panel.Children.Add(item);
            }
            else if (Regex.IsMatch(raw, @"^\s*\d+\.\s"))
            {
                FlushPara();
                // The looser test above allows any whitespace after the dot; this pattern splits
                // the number from the text.
                var m = Regex.Match(raw.Trim(), @"^(\d+)\.\s+(.*)$");
                var item = new DockPanel { Margin = new Thickness(8, 1, 0, 1) };
                var num = new TextBlock { Text = m.Groups[1].Value + ".  ", Foreground = ink };
                item.Children.Add(num);
                DockPanel.SetDock(num, Dock.Left);
                item.Children.Add(MakeText(m.Groups[2].Value, highlight, ink, 0, 0, 0, 0));
                panel.Children.Add(item);
            }
            else if (string.IsNullOrWhiteSpace(raw)) FlushPara();
            else para.Add(raw.Trim());
        }
        FlushPara();
    }

    private static TextBlock MakeText(string text, string? highlight, Brush ink, double l = 0, double t = 0, double r = 0, double b = 8)
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ink, FontSize = 13.5, Margin = new Thickness(l, t, r, b) };
        foreach (var run in Inlines(text, highlight)) tb.Inlines.Add(run);
        return tb;
    }

    /// <summary>
    /// A line's inline runs: **bold**, `code`, plus an optional highlighted term.
    /// </summary>
    private static IEnumerable<Inline> Inlines(string text, string? highlight)
    {
        // Split out **bold** and `code` first, then highlight inside the plain parts.
        var parts = Regex.Split(text, @"(\*\*.+?\*\*|`[^`]+`)");
        foreach (var part in parts)
        {
            // The length checks stop a lone "**" or a single backtick from being treated as a span
            // and sliced.
            bool bold = part.StartsWith("**") && part.EndsWith("**") && part.Length >= 4;
            bool code = part.StartsWith("`") && part.EndsWith("`") && part.Length >= 2;
            string value = bold ? part[2..^2] : code ? part[1..^1] : part;
            foreach (var run in Highlight(value, highlight, bold, code))
                yield return run;
        }
    }

    /// <summary>Highlight a plain value for bolding, monospace and an optional search term.</summary>
    private static IEnumerable<Inline> Highlight(string text, string? term, bool bold, bool code)
    {
        var muted = new SolidColorBrush(Color.FromRgb(90, 106, 122));
        var codeBg = new SolidColorBrush(Color.FromRgb(243, 246, 249));
        muted.Freeze(); codeBg.Freeze();
        var highlightBg = new SolidColorBrush(Color.FromRgb(255, 243, 163));
        highlightBg.Freeze();

        Run Make(string s)
        {
            var r = new Run(s);
            if (bold) r.FontWeight = FontWeights.SemiBold;
            if (code) { r.Foreground = muted; r.Background = codeBg; }
            return r;
        }

        if (string.IsNullOrWhiteSpace(term) || text.Length == 0) { yield return Make(text); }
        else
        {
            // Walks the text, cutting out each case-insensitive match: for the text "Copy files"
            // and the term "copy", it yields a highlighted "Copy" and then a plain " files".
            int start = 0;
            while (start < text.Length)
            {
                int at = text.IndexOf(term, start, StringComparison.CurrentCultureIgnoreCase);
                if (at < 0) { yield return Make(text[start..]); break; }
                if (at > start) yield return Make(text[start..at]);
                var hit = Make(text[at..(at + term.Length)]);
                hit.Background = highlightBg;
                hit.FontWeight = FontWeights.SemiBold;
                yield return hit;
                // Resumes after the match, so occurrences do not overlap.
                start = at + term.Length;
            }
        }
    }

    /// <summary>Markdown -> readable plain text.</summary>
    public static string MarkdownToPlain(string markdown)
    {
        var sb = new StringBuilder();
        foreach (var line in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var l = line;
            // Drops heading hashes and bold markers but keeps their text, removes every backtick,
            // and leaves bullet markers as they are; "## Setup" becomes "Setup".
            l = Regex.Replace(l, @"^#{1,6}\s+", "");
            l = Regex.Replace(l, @"\*\*(.+?)\*\*", "$1");
            l = l.Replace("`", "");
            sb.AppendLine(l);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Applies the same bold and backtick stripping as MarkdownToPlain to a single bullet line.
    /// </summary>
    private static string InlinePlain(string s)
    {
        s = Regex.Replace(s, @"\*\*(.+?)\*\*", "$1");
        s = s.Replace("`", "");
        return s;
    }
}

/// <summary>
/// Level is the number of hashes in the heading; Markdown holds the body text with surrounding
/// whitespace trimmed.
/// </summary>
public sealed class HelpSection
{
    public string Title { get; set; } = "";
    public int Level { get; set; }
    public string Markdown { get; set; } = "";
}
