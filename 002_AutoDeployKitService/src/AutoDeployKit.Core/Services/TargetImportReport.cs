namespace AutoDeployKit.Services;

/// <summary>
/// How each row of a target-list file fared in the import.
/// </summary>
public enum TargetImportRowKind
{
    /// <summary>Blank line.</summary>
    Blank,
    /// <summary>Opens with a comment marker.</summary>
    Comment,
    /// <summary>A usable host, kept (possibly normalized — see the row's Detail).</summary>
    Added,
    /// <summary>Same host as an earlier kept one.</summary>
    Duplicate,
    /// <summary>Not a usable host — see the row's Detail for the reason.</summary>
    Rejected,
}

/// <summary>
/// One line of a target-list file as the import saw it.
/// </summary>
/// <param name="Line">1-based line number in the file, for the report.</param>
/// <param name="Text">The line's text as recorded by the import.</param>
/// <param name="Kind">How it fared.</param>
/// <param name="Detail">What happened to it — a normalization for a kept host, the reason for a rejected one.</param>
public sealed record TargetImportRow(int Line, string Text, TargetImportRowKind Kind, string Detail);

/// <summary>
/// What importing a target-list file saw — what was kept, what was thrown away, and why.
/// </summary>
public sealed class TargetImportReport
{
    /// <summary>Label for the format the file was read as.</summary>
    public string Format { get; set; } = "TXT list";
    /// <summary>The verdict for every imported line, in order; the per-row Detail carries the reason.</summary>
    public List<TargetImportRow> Rows { get; } = [];
    /// <summary>The texts of the rows that were kept as hosts.</summary>
    public List<string> Hosts => Rows.Where(r => r.Kind == TargetImportRowKind.Added).Select(r => r.Text).ToList();
    /// <summary>Hosts that will be added.</summary>
    public int Added => Rows.Count(r => r.Kind == TargetImportRowKind.Added);
    /// <summary>Hosts skipped because an earlier host normalized to the same value.</summary>
    public int Duplicates => Rows.Count(r => r.Kind == TargetImportRowKind.Duplicate);
    /// <summary>Lines that look like hosts but failed validation.</summary>
    public int Rejected => Rows.Count(r => r.Kind == TargetImportRowKind.Rejected);
    /// <summary>Lines with no content at all.</summary>
    public int BlankLines { get; set; }
    /// <summary>Lines that are comments.</summary>
    public int CommentLines { get; set; }

    /// <summary>One sentence summing up the import — counts only, no file name.</summary>
    public string Summary =>
        $"{Format}: {Added} to add, {Duplicates} skipped as duplicate{(Duplicates == 1 ? "" : "s")}, {Rejected} rejected as invalid" +
        (CommentLines + BlankLines > 0 ? $" ({CommentLines} comment and {BlankLines} blank line{(CommentLines + BlankLines == 1 ? "" : "s")} ignored)." : ".");
}
