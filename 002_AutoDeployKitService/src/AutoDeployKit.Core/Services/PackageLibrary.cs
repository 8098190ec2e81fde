using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// The on-disk container format for exported/imported libraries. The file is
/// an object with "format" and "version" so we can detect foreign files and
/// reject newer formats at parse time. Version 3 adds zero or more "folders":
/// explicit folders, including empty ones, next to the folder structure
/// implied by the packages themselves. Older libraries load with no folders
/// beyond the implied ones; version 3 files keep that explicit list.
/// </summary>
public sealed class LibraryFile
{
    public const string FormatName = "AutoDeployKit-Library";
    /// <summary>
    /// Parse rejects files that declare a higher version, so raise this whenever the written shape
    /// changes.
    /// </summary>
    public const int CurrentVersion = 3;

    public string Format { get; set; } = FormatName;
    public int    Version { get; set; } = CurrentVersion;
    /// <summary>
    /// Local time. Serialize builds a new LibraryFile on each write, so this is the time of that
    /// write.
    /// </summary>
    public DateTime ExportedAt { get; set; } = DateTime.Now;
    public List<string>        Folders { get; set; } = new();
    public List<PackageEntry>  Packages { get; set; } = new();
}

/// <summary>
/// Thrown by <see cref="PackageLibrary.Parse(string)"/> and <see cref="PackageLibrary.ReadFile(string)"/>
/// for files that are not valid AutoDeployKit libraries (unreadable file, bad JSON,
/// foreign "format", unsupported "version"). The message is user-facing.
/// </summary>
public sealed class LibraryFormatException : Exception
{
    public LibraryFormatException(string message) : base(message) { }
}

/// <summary>
/// Result of parsing a library file or file content: the packages that passed validation, plus a human-readable entry for every one that had to be dropped — surfaced to the user after import so a hand-edited file doesn't silently lose entries.
/// </summary>
public sealed class LibraryImport
{
    public List<PackageEntry> Packages { get; } = new();
    public List<string> Folders { get; } = new();
    public List<string> Problems { get; } = new();

    /// <summary>Format version the file declared.</summary>
    public int FileVersion { get; set; }
}

/// <summary>
/// Persists the ordered package library. Loads at startup (ignoring a corrupt
/// library file — the user starts empty) and saves after any change.
/// </summary>
public sealed class PackageLibrary
{
    public List<PackageEntry> Packages { get; set; } = new();
    /// <summary>Explicit folders, including ones that hold no packages.</summary>
    public List<string> Folders { get; set; } = new();

    private readonly string _path;

    public PackageLibrary(string? path = null) => _path = path ?? DefaultPath;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AutoDeployKit", "library.json");

    public string FilePath => _path;

    /// <summary>Loads the library. A corrupt <c>library.json</c> warns, keeps a copy as <c>.bad</c> and starts empty; a readable file with odd entries loads what validates and reports the rest.</summary>
    public static PackageLibrary Load(string path, out string? warning)
    {
        var lib = new PackageLibrary(path);
        warning = null;
        // A missing file is not an error. The first run starts empty with no warning.
        if (!File.Exists(lib._path)) return lib;

        try
        {
            var result = Parse(File.ReadAllText(lib._path));
            lib.Packages = result.Packages;
            lib.Folders = result.Folders.ToList();
            // Parse returns only the explicit folder list, so this adds the folders implied by
            // packages and every ancestor.
            lib.ReconcileFolders();
            if (result.Problems.Count > 0)
                warning = $"Some saved packages could not be loaded:\n{string.Join("\n", result.Problems)}";
        }
        catch (Exception ex) when (ex is LibraryFormatException or IOException or UnauthorizedAccessException)
        {
            // Preserve the bad file so the user can recover it by hand instead of losing it silently.
            try
            {
                var backup = lib._path + ".bad";
                // Overwrites any earlier .bad copy.
                File.Copy(lib._path, backup, true);
                warning = $"Your saved package library could not be read ({ex.Message}). A copy was kept as {backup} and the library starts empty.";
            }
            catch
            {
                // The backup path is left out here so the warning never names a file that was not
                // written.
                warning = $"Your saved package library could not be read ({ex.Message}).";
            }
        }
        return lib;
    }

    /// <summary>Persistence hook. When set, Save hands the library to it;
    /// otherwise Save writes the library file directly.</summary>
    public Action<PackageLibrary>? SaveHandler { get; set; }

    public void Save()
    {
        // With a handler set, nothing is written to _path here.
        if (SaveHandler is not null) { SaveHandler(this); return; }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to .tmp and then moving it over the target means a failure during the write
        // leaves the existing library.json as it was.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, Serialize(Packages, Folders));
        File.Move(tmp, _path, true);
    }

    public PackageEntry? Find(string name) =>
        Packages.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds the entry, or replaces an existing entry with the same name (case-insensitive), then keeps the list sorted by name. Missing explicit folders are created.</summary>
    public void Upsert(PackageEntry entry)
    {
        // An illegal folder becomes the top level instead of throwing.
        entry.Folder = SafeFolder(entry.Folder);
        var index = Packages.FindIndex(p => string.Equals(p.Name, entry.Name, StringComparison.OrdinalIgnoreCase));
        // The replacement keeps the new entry's name casing.
        if (index >= 0) Packages[index] = entry;
        else Packages.Add(entry);
        // Builds a new list in culture-aware order for display. References to the old Packages
        // list do not see the change, and lookups stay ordinal ignore-case.
        Packages = Packages.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Runs after SafeFolder, so the path is always valid here.
        EnsureFolder(entry.Folder);
    }

    /// <summary>Adds <paramref name="path"/> and every ancestor to <see cref="Folders"/> (no-op if already present); ignored if <paramref name="path"/> is invalid.</summary>
    public void EnsureFolder(string? path)
    {
        string normalized;
        try { normalized = PackageFolder.Normalize(path); }
        catch (ArgumentException) { return; }
        // The top level is implicit and is never stored in Folders.
        if (normalized.Length == 0) return;
        foreach (var ancestor in PackageFolder.AncestorsAndSelf(normalized))
            if (!Folders.Any(f => string.Equals(f, ancestor, StringComparison.OrdinalIgnoreCase)))
                Folders.Add(ancestor);
        Folders = Folders.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Removes <paramref name="path"/> (and hence its whole subtree) from <see cref="Folders"/>. Packages that lived inside the removed subtree are moved to <paramref name="moveTo"/>
    /// (default: the top level) so nothing is lost, and that destination's ancestors become folders. Packages already
    /// outside the subtree are untouched.</summary>
    public void RemoveFolder(string? path, string moveTo = "")
    {
        var removed = PackageFolder.Normalize(path);
        if (removed.Length == 0) return;
        var destination = PackageFolder.Normalize(moveTo);
        // Drop the folder and anything nested under it.
        Folders.RemoveAll(f => string.Equals(f, removed, StringComparison.OrdinalIgnoreCase)
                            || f.StartsWith(removed + PackageFolder.Separator, StringComparison.OrdinalIgnoreCase));
        foreach (var entry in Packages)
        {
            // Compared in normalised form, so a stored "a\\b" still matches the removed "a/b".
            var folder = PackageFolder.Normalize(entry.Folder);
            if (!string.Equals(folder, removed, StringComparison.OrdinalIgnoreCase)
             && !folder.StartsWith(removed + PackageFolder.Separator, StringComparison.OrdinalIgnoreCase))
                continue;
            // Matching packages land directly in the destination. For example, a package in "a/b"
            // moves to destination, not to destination/b.
            entry.Folder = destination;
        }
        // Runs after the removal, so the destination and its ancestors are in Folders afterwards.
        // An empty destination adds nothing.
        EnsureFolder(destination);
    }

    /// <summary>Brings a freshly loaded/imported library back to a consistent state: every package's folder valid, every explicit folder and its ancestors
    /// and every folder implied by a package present in <see cref="Folders"/>. Explicit folders with an illegal name are dropped.</summary>
    public void ReconcileFolders()
    {
        // Case-insensitive, so "Tools" and "tools" collapse into one. Explicit folders are added
        // first, so their spelling wins over package-implied ones.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Folders)
        {
            try
            {
                // The try wraps the loop because AncestorsAndSelf throws lazily. An invalid folder
                // adds nothing, since Normalize fails before the first yield.
                foreach (var ancestor in PackageFolder.AncestorsAndSelf(f))
                    seen.Add(ancestor);
            }
            catch (ArgumentException)
            {
                // A hand-edited library.json shouldn't crash loading because of one bogus folder.
            }
        }
        foreach (var p in Packages)
        {
            // SafeFolder first, so the next AncestorsAndSelf cannot throw.
            p.Folder = SafeFolder(p.Folder);
            foreach (var ancestor in PackageFolder.AncestorsAndSelf(p.Folder))
                seen.Add(ancestor);
        }
        // A HashSet has no order, so the list is rebuilt in sorted form.
        Folders = seen.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public void Remove(string name) =>
        Packages.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Returns <paramref name="name"/> if free, otherwise "name (2)", "name (3)" … until free.</summary>
    public string UniqueName(string name)
    {
        if (Find(name) is null) return name;
        // No upper bound; the loop ends because the list is finite. With "App" and "app (2)"
        // taken, the result is "App (3)", since Find ignores case.
        for (int i = 2; ; i++)
        {
            var candidate = $"{name} ({i})";
            if (Find(candidate) is null) return candidate;
        }
    }

    /// <summary>
    /// Writes straight to path. Folders implied by the packages are written even when folders is
    /// null.
    /// </summary>
    public static void Export(string path, IEnumerable<PackageEntry> packages, IEnumerable<string>? folders = null) =>
        File.WriteAllText(path, Serialize(packages, folders));

    /// <summary>Reads a library file from disk (format and version checking included).</summary>
    public static LibraryImport ReadFile(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new LibraryFormatException("The file could not be read: " + ex.Message); }
        return Parse(text);
    }

    private static string Serialize(IEnumerable<PackageEntry> packages, IEnumerable<string>? folders = null)
    {
        // Works on clones, so normalising folders for output never changes the caller's entries.
        var cleaned = packages.Select(p => { var c = p.Clone(); c.Folder = SafeFolder(c.Folder); return c; }).ToList();
        var cleanFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders ?? System.Linq.Enumerable.Empty<string>())
        {
            try
            {
                foreach (var ancestor in PackageFolder.AncestorsAndSelf(folder))
                    cleanFolders.Add(ancestor);
            }
            catch (ArgumentException)
            {
                // A hand-edited/imported bad folder should not prevent backing up an otherwise valid library.
            }
        }
        foreach (var package in cleaned)
            foreach (var folder in PackageFolder.AncestorsAndSelf(package.Folder))
                cleanFolders.Add(folder);
        // Format, Version and ExportedAt come from the LibraryFile defaults.
        return JsonSerializer.Serialize(new LibraryFile
        {
            Packages = cleaned,
            Folders = cleanFolders.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList()
        }, JsonOptions);
    }

    /// <summary>Normalised form of a folder chain, or "" if the chain has an illegal name (a hand-edited library.json shouldn't crash the whole save/backup because of one bogus folder).</summary>
    private static string SafeFolder(string? path)
    {
        try { return PackageFolder.Normalize(path); }
        catch (ArgumentException) { return ""; }
    }

    /// <summary>
    /// Parses a library file, validating every entry: type allow-list via the
    /// JSON enum converter, non-empty name, packagePath, destination template
    /// for file copies, timeout range 1-1440, installCheck params per type,
    /// registry entries. Invalid entries are dropped with a user-facing problem string.
    /// Throws <see cref="LibraryFormatException"/> for files that are not
    /// libraries at all (bad JSON, foreign format, unsupported version).
    /// </summary>
    public static LibraryImport Parse(string text)
    {
        JsonDocument doc;
        // Trailing commas and comments are accepted so hand-edited files still parse.
        try { doc = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
        catch (JsonException ex)
        { throw new LibraryFormatException("This is not a valid JSON file (" + ex.Message + ")."); }

        // Disposes the document even when validation throws. Deserialized entries do not depend on
        // it.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new LibraryFormatException(
                    "This is not a AutoDeployKit library file (the JSON does not start with an object).");

            // Both the property name and its value are matched ignoring case.
            if (!TryGetProperty(root, "format", out var formatProp) || formatProp.ValueKind != JsonValueKind.String ||
                !string.Equals(formatProp.GetString(), LibraryFile.FormatName, StringComparison.OrdinalIgnoreCase))
                throw new LibraryFormatException("This is not a AutoDeployKit library file (missing \"format\": \"" + LibraryFile.FormatName + "\").");

            // Must be a JSON number that fits an int; a quoted "3" is rejected.
            if (!TryGetProperty(root, "version", out var versionProp) || versionProp.ValueKind != JsonValueKind.Number ||
                !versionProp.TryGetInt32(out var version))
                throw new LibraryFormatException("The library file has no valid \"version\" number.");
            if (version > LibraryFile.CurrentVersion)
                throw new LibraryFormatException($"This library file is version {version}, which is newer than this copy of AutoDeployKit understands (version {LibraryFile.CurrentVersion}). Update AutoDeployKit and try again.");
            // Versions 1 to CurrentVersion load. Older files simply have no "folders".
            if (version < 1)
                throw new LibraryFormatException($"The library file has an unsupported version ({version}).");

            if (!TryGetProperty(root, "packages", out var packagesProp) || packagesProp.ValueKind != JsonValueKind.Array)
                throw new LibraryFormatException("The library file has no \"packages\" list.");

            var result = new LibraryImport { FileVersion = version };
            // A missing or non-array "folders" is not an error. Non-string items are skipped
            // without a problem entry, while illegal names are reported.
            if (TryGetProperty(root, "folders", out var foldersProp) && foldersProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var f in foldersProp.EnumerateArray())
                {
                    if (f.ValueKind != JsonValueKind.String) continue;
                    try
                    {
                        var normalized = PackageFolder.Normalize(f.GetString());
                        // Among names differing only in case, the first spelling in the file is
                        // kept.
                        if (normalized.Length > 0 && !result.Folders.Any(x => string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase)))
                            result.Folders.Add(normalized);
                    }
                    catch (ArgumentException ex) { result.Problems.Add("Folder \"" + f.GetString() + "\": skipped - " + ex.Message); }
                }
            }

            int index = 0;
            foreach (var element in packagesProp.EnumerateArray())
            {
                // Counts from 1 to match how a user numbers entries.
                index++;
                var label = "Entry " + index;
                PackageEntry? entry;
                // The enum converter disallows integers, so an unknown type name or a numeric type
                // value fails here as a JsonException.
                try { entry = element.Deserialize<PackageEntry>(JsonOptions); }
                catch (JsonException ex)
                { result.Problems.Add(label + ": skipped - invalid value at " + ex.Path + " (check the spelling of names and types)."); continue; }

                // A JSON null element deserialises to null.
                if (entry is null) { result.Problems.Add(label + ": skipped - empty entry."); continue; }

                var validationError = ValidateEntry(entry);
                // Once the entry has a name, messages use it instead of the position.
                if (entry.Name.Trim().Length > 0) label = "\"" + entry.Name.Trim() + "\"";
                if (validationError is not null)
                { result.Problems.Add(label + ": skipped - " + validationError); continue; }

                entry.Name = entry.Name.Trim();
                // An illegal folder is silently moved to the top level, not reported.
                entry.Folder = SafeFolder(entry.Folder);
                // Checked after trimming, so " App" and "app" clash. The first one in the file
                // wins.
                if (result.Packages.Any(p => string.Equals(p.Name, entry.Name, StringComparison.OrdinalIgnoreCase)))
                { result.Problems.Add(label + ": skipped - the name appears more than once in the file."); continue; }

                result.Packages.Add(entry);
            }
            return result;
        }
    }

    private static bool TryGetProperty(JsonElement obj, string name, out JsonElement value)
    {
        // Linear and case-insensitive. If a property name repeats, the first match wins.
        foreach (var p in obj.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            { value = p.Value; return true; }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Writes camel-case names, reads any case, and omits null properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
    };

    /// <summary>Rules for one imported entry; returns the problem, or null when the entry is valid.</summary>
    private static string? ValidateEntry(PackageEntry e)
    {
        if (string.IsNullOrWhiteSpace(e.Name)) return "it has no name.";
        // Registry packages return before the packagePath, timeout and installCheck rules, which
        // do not apply to them.
        if (e.PackageType == PackageType.Registry)
        {
            if (e.RegistryEntries is null || e.RegistryEntries.Count == 0)
                return "it is a Registry package with no registryEntries.";
            foreach (var r in e.RegistryEntries)
            {
                var rErr = RegistryTools.Validate(r);
                if (rErr is not null) return $"registry entry \"{RegistryTools.Describe(r)}\" is not valid: {rErr}";
            }
            return null;
        }
        if (string.IsNullOrWhiteSpace(e.PackagePath))
            return e.PackageType == PackageType.FileCopy
                ? "it is a File Copy package with no packagePath (the source)."
                : "it has no packagePath.";
        // File copies return here, so timeout and installCheck are not checked for them.
        if (e.PackageType == PackageType.FileCopy)
        {
            var templateError = TargetPathExpander.ValidateTemplate(e.DestinationPath ?? "");
            if (templateError is not null) return "destinationPath is not valid: " + templateError;
            return null;
        }
        // 1 to 1440 minutes, that is, at most one day.
        if (e.TimeoutMinutes is < 1 or > 1440) return "timeoutMinutes must be between 1 and 1440.";
        if (e.SkipIfInstalled)
        {
            var check = e.InstallCheck;
            if (check is null) return "skipIfInstalled is true but installCheck is missing.";
            // Other check types, or these types with their field filled in, pass.
            switch (check.Type)
            {
                case InstallCheckType.MsiProductCode when string.IsNullOrWhiteSpace(check.ProductCode):
                    return "installCheck needs a productCode.";
                case InstallCheckType.FileExists when !LogPathHelper.IsValidTargetPath(check.FilePath ?? ""):
                    return "installCheck needs a full filePath on the target (like C:\\Program Files\\App\\app.exe).";
                case InstallCheckType.RegistryValue when string.IsNullOrWhiteSpace(check.RegistryKey):
                    return "installCheck needs a registryKey.";
            }
        }
        return null;
    }
}
