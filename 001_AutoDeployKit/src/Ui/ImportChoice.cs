namespace AutoDeployKit;

/// <summary>What to do with an imported package whose name is already in the library, in the order the import dialog lists them.</summary>
internal enum DuplicatePolicy
{
    /// <summary>Ask for each one while merging.</summary>
    Ask,
    /// <summary>Keep the library's package and drop the imported one.</summary>
    Skip,
    /// <summary>Keep both: the imported one gets a numbered name.</summary>
    Rename,
}

/// <summary>The answer of the import dialog: replace the library or merge into it, and the duplicate rule for a merge.</summary>
internal sealed record ImportChoice(bool Replace, DuplicatePolicy Duplicates);
