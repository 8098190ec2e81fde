using System.Text;

namespace AutoDeployKit.Services;

/// <summary>
/// Reads a pasted or loaded target list — a TXT list (one host per line, or separated by commas,
/// semicolons or spaces) or a CSV/spreadsheet/directory export with a host column — into a
/// <see cref="TargetImportReport"/> that says what was kept, what was dropped, and why.
/// </summary>
public static class TargetImport
{
    /// <summary>Column headings that name the host column of a CSV, in order of preference.</summary>
    private static readonly string[] HostColumns =
        ["DNSHostName", "ComputerName", "HostName", "Host", "Computer", "Name", "Target", "IPv4Address", "IPAddress", "IP", "Address"];

    /// <summary>Reads the text line by line: blank lines and # comments are ignored, every other entry is
    /// normalized, checked with <see cref="TargetName.IsValid"/> and kept, skipped as a duplicate or rejected.</summary>
    public static TargetImportReport Parse(string? text)
    {
        var report = new TargetImportReport();
        // All line endings become \n so that row numbers match the lines the user sees.
        var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // A trailing newline would add an empty last line. Dropping it keeps that line out of the
        // blank count.
        if (lines.Length > 0 && lines[^1].Length == 0) Array.Resize(ref lines, lines.Length - 1);

        // Maps each kept host, case-insensitively, to its first line for the "same as line N"
        // note.
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int column = -1;
        char delimiter = ',';
        bool first = true;

        for (int i = 0; i < lines.Length; i++)
        {
            int number = i + 1;
            // Trim does not remove U+FEFF, so a leading BOM is stripped separately.
            var line = lines[i].Trim().TrimStart('\uFEFF');
            if (line.Length == 0)
            {
                report.BlankLines++;
                report.Rows.Add(new TargetImportRow(number, "", TargetImportRowKind.Blank, ""));
                continue;
            }
            if (line.StartsWith('#'))
            {
                report.CommentLines++;
                report.Rows.Add(new TargetImportRow(number, line, TargetImportRowKind.Comment, "comment"));
                continue;
            }

            // Only the first non-blank, non-comment line is checked for headings. Later lines
            // never switch to CSV mode.
            if (first)
            {
                first = false;
                // The delimiter that gives the most cells wins. Ties keep list order, so a line
                // with none picks a comma. For example, "Name;IP" splits into 2 cells on ';' and 1
                // on the others.
                delimiter = new[] { ',', ';', '\t' }.OrderByDescending(d => SplitCsv(line, d).Count).First();
                var headings = SplitCsv(line, delimiter);
                // HostColumns order decides, not column order: with both Name and DNSHostName
                // present, DNSHostName is used.
                var heading = HostColumns.FirstOrDefault(h => headings.Contains(h, StringComparer.OrdinalIgnoreCase));
                if (heading is not null)
                {
                    column = headings.FindIndex(h => string.Equals(h, heading, StringComparison.OrdinalIgnoreCase));
                    report.Format = $"CSV, column \"{headings[column]}\"";
                    report.Rows.Add(new TargetImportRow(number, line, TargetImportRowKind.Comment, "column headings"));
                    continue;
                }
            }

            // Without a heading, the first line falls through and is read as data like any other
            // line.
            IEnumerable<string> entries;
            if (column >= 0)
            {
                var cells = SplitCsv(line, delimiter);
                // A row shorter than the heading gives an empty entry rather than an index error.
                entries = [column < cells.Count ? cells[column] : ""];
            }
            else
            {
                // Plain lists split on commas, semicolons, spaces and tabs, so one line may hold
                // several hosts.
                entries = line.Split([',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            }

            foreach (var entry in entries)
            {
                var host = Normalize(entry);
                var reason = Problem(host);
                if (reason is not null)
                    report.Rows.Add(new TargetImportRow(number, entry, TargetImportRowKind.Rejected, reason));
                else if (seen.TryGetValue(host, out var at))
                    report.Rows.Add(new TargetImportRow(number, host, TargetImportRowKind.Duplicate, $"same as line {at}"));
                else
                {
                    seen[host] = number;
                    report.Rows.Add(new TargetImportRow(number, host, TargetImportRowKind.Added,
                        host == entry ? "" : $"read as {host} (from {entry})"));
                }
            }
        }
        return report;
    }

    /// <summary>
    /// The target box's live count: how many computers the text holds, and what will not be used —
    /// duplicates, invalid entries, and hosts already in <paramref name="existing"/>.
    /// </summary>
    public static string CountText(string? text, IEnumerable<string>? existing)
    {
        var report = Parse(text);
        var have = new HashSet<string>(existing ?? [], StringComparer.OrdinalIgnoreCase);
        // Hosts already present are subtracted: 5 added with 2 already present shows "3 computers
        // (2 already added)".
        int already = report.Hosts.Count(have.Contains);
        int count = report.Added - already;
        // With nothing to report the text is empty, so the count label disappears.
        if (count == 0 && report.Duplicates == 0 && report.Rejected == 0 && already == 0) return "";

        var notes = new List<string>();
        if (already > 0) notes.Add($"{already} already added");
        if (report.Duplicates > 0) notes.Add($"{report.Duplicates} duplicate{(report.Duplicates == 1 ? "" : "s")}");
        if (report.Rejected > 0)
        {
            var bad = report.Rows.Where(r => r.Kind == TargetImportRowKind.Rejected).Select(r => r.Text).ToList();
            // Only the first three invalid entries are listed, followed by ", ..." when there are
            // more.
            notes.Add($"{bad.Count} not valid: " + string.Join(", ", bad.Take(3)) + (bad.Count > 3 ? ", ..." : ""));
        }
        return $"{count} computer{(count == 1 ? "" : "s")}" + (notes.Count > 0 ? " (" + string.Join("; ", notes) + ")" : "");
    }

    /// <summary>Drops what people paste around a host: quotes, a leading \\ and a trailing dot.</summary>
    private static string Normalize(string entry) => entry.Trim().Trim('"', '\'').Trim().TrimStart('\\').TrimEnd('.');

    /// <summary>Why a host is not usable, or null when <see cref="TargetName.IsValid"/> accepts it.</summary>
    private static string? Problem(string host)
    {
        // The checks run in order and the first that fits gives the reason, e.g. any entry with a
        // colon is reported before the length rule.
        if (TargetName.IsValid(host)) return null;
        if (host.Length == 0) return "empty";
        if (host.Any(char.IsWhiteSpace)) return "contains a space";
        if (host.Contains(':')) return "IPv6 addresses, ports and URLs are not supported";
        if (host.All(c => char.IsDigit(c) || c == '.')) return "not a valid IPv4 address";
        // 15 is the NetBIOS computer-name limit. Dotted names are not held to it.
        if (!host.Contains('.') && host.Length > 15) return "computer names have at most 15 characters";
        return "not a computer name, FQDN or IPv4 address";
    }

    /// <summary>Splits one CSV line on <paramref name="delimiter"/>, honouring double-quoted cells.</summary>
    private static List<string> SplitCsv(string line, char delimiter)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Inside quotes a doubled quote is a literal quote, e.g. "a""b" gives a"b.
            if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == delimiter && !quoted) { cells.Add(cell.ToString().Trim()); cell.Clear(); }
            else cell.Append(c);
        }
        // The last cell is always added. A line without the delimiter gives one cell, and a
        // trailing delimiter gives a final empty cell.
        cells.Add(cell.ToString().Trim());
        return cells;
    }
}
