namespace AutoDeployKit.Models;

/// <summary>
/// One reusable package.
/// </summary>
public sealed class PackageEntry
{
    public string Name { get; set; } = "";

    /// <summary>Grouping label.</summary>
    public string Folder { get; set; } = "";

    public string? Description { get; set; }

    /// <summary>The package file, or the source of a copy.</summary>
    public string PackagePath { get; set; } = "";

    public PackageType PackageType { get; set; } = PackageType.Msi;

    public string Arguments { get; set; } = "";

    public RebootOption RebootOption { get; set; }

    public int TimeoutMinutes { get; set; } = 60;

    // ---- FileCopy ------------------------------------------------------

    /// <summary>Target folder for the copy.</summary>
    public string DestinationPath { get; set; } = "";

    public bool Recursive { get; set; } = true;

    public OverwritePolicy OverwritePolicy { get; set; }

    // ---- Registry ------------------------------------------------------

    public List<RegistryEntry> RegistryEntries { get; set; } = [];

    // MSI transform (`.mst`) and patch (`.msp`); optional.
    public string? TransformPath { get; set; }
    /// <summary>
    /// Used only when PackageType is Msi. SourcePaths skips it for every other type.
    /// </summary>
    public string? PatchPath { get; set; }

    /// <summary>When set, skip the deployment if the install check already matches.</summary>
    public bool SkipIfInstalled { get; set; }
    /// <summary>Optional check configured by the administrator (MSI product code, file or registry detection).</summary>
    public InstallCheck? InstallCheck { get; set; }

    /// <summary>
    /// Whether the content deploys as-is rather than being installed: a copied folder or a
    /// registry set.
    /// </summary>
    public bool IsDirectType =>
        PackageType is PackageType.FileCopy or PackageType.Registry;

    /// <summary>Base name used to derive log file names; the package file name, else the package name.</summary>
    public string LogBaseName =>
        IsDirectType ? Name : Path.GetFileName(PackagePath);

    /// <summary>One-line description of what the package does.</summary>
    public string Summary => PackageType switch
    {
        PackageType.FileCopy => $"{PackagePath}  ->  {DestinationPath}",
        PackageType.Registry => RegistryEntries.Count == 1 ? "1 registry entry" : $"{RegistryEntries.Count} registry entries",
        _ => PackagePath,
    };

    /// <summary>
    /// This is a deep copy. Registry entries are cloned one by one and InstallCheck is rebuilt, so
    /// editing the copy never changes the original. A null Folder becomes "". A new property has to
    /// be added here too, or clones lose it.
    /// </summary>
    public PackageEntry Clone()
    {
        return new PackageEntry
        {
            Name = Name,
            Folder = Folder ?? "",
            Description = Description,
            PackageType = PackageType,
            PackagePath = PackagePath,
            TransformPath = TransformPath,
            PatchPath = PatchPath,
            Arguments = Arguments,
            RebootOption = RebootOption,
            TimeoutMinutes = TimeoutMinutes,
            DestinationPath = DestinationPath,
            Recursive = Recursive,
            OverwritePolicy = OverwritePolicy,
            RegistryEntries = RegistryEntries.Select(e => e.Clone()).ToList(),
            SkipIfInstalled = SkipIfInstalled,
            InstallCheck = InstallCheck == null ? null : new InstallCheck
            {
                Type = InstallCheck.Type,
                ProductCode = InstallCheck.ProductCode,
                FilePath = InstallCheck.FilePath,
                MinVersion = InstallCheck.MinVersion,
                RegistryKey = InstallCheck.RegistryKey,
                RegistryValueName = InstallCheck.RegistryValueName,
                RegistryExpectedValue = InstallCheck.RegistryExpectedValue,
            },
        };
    }

    /// <summary>Paths that have to be uploaded for this package: the package file plus any MSI overlays.</summary>
    public IEnumerable<string> SourcePaths()
    {
        // A blank PackagePath yields nothing, so for a package with no file the sequence can be
        // empty.
        if (!string.IsNullOrWhiteSpace(PackagePath))
            yield return PackagePath;
        // The transform and patch are uploaded only for Msi packages. For other types their stored
        // paths are ignored here even when set.
        if (PackageType == PackageType.Msi)
        {
            if (!string.IsNullOrWhiteSpace(TransformPath)) yield return TransformPath;
            if (!string.IsNullOrWhiteSpace(PatchPath)) yield return PatchPath;
        }
    }
}
