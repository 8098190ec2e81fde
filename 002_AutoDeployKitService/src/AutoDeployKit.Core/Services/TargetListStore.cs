using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// The on-disk shape of the target lists, with "format" and "version" so foreign files are detected.
/// </summary>
public sealed class TargetListFile
{
    public const string FormatName = "AutoDeployKit-TargetLists";
    public const int CurrentVersion = 1;

    public string Format { get; set; } = "";   // a file without it is not ours; Serialize writes FormatName
    /// <summary>
    /// A file without "version" keeps this default and is read as the current version.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;
    /// <summary>
    /// Set when an instance is created, so each Serialize stamps the local time of writing.
    /// </summary>
    public DateTime ExportedAt { get; set; } = DateTime.Now;
    public List<TargetList> Lists { get; set; } = new();
}

/// <summary>
/// Persists the named target lists (%APPDATA%\AutoDeployKit\target-lists.json), sorted by name.
/// </summary>
public sealed class TargetListStore
{
    public List<TargetList> Lists { get; set; } = new();

    private readonly string _path;

    public TargetListStore(string? path = null) => _path = path ?? DefaultPath;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AutoDeployKit", "target-lists.json");

    public string FilePath => _path;

    /// <summary>Persistence hook. When set, Save hands the store to it; otherwise Save writes the file directly.</summary>
    public Action<TargetListStore>? SaveHandler { get; set; }

    /// <summary>Loads the lists. A corrupt file warns, keeps a copy as <c>.bad</c> and starts empty.</summary>
    public static TargetListStore Load(string? path, out string? warning)
    {
        var store = new TargetListStore(path);
        warning = null;
        // A missing file is not an error. The store starts empty with no warning.
        if (!File.Exists(store._path)) return store;

        try
        {
            // The unreadable file is left in place and is overwritten by the next Save.
            store.Lists = Parse(File.ReadAllText(store._path));
        }
        catch (Exception ex) when (ex is LibraryFormatException or IOException or UnauthorizedAccessException)
        {
            try
            {
                var backup = store._path + ".bad";
                // Overwrites any earlier .bad copy.
                File.Copy(store._path, backup, true);
                warning = $"Your saved target lists could not be read ({ex.Message}). A copy was kept as {backup} and the lists start empty.";
            }
            catch
            {
                // When even the copy fails, the warning leaves out the backup. The lists still
                // start empty.
                warning = $"Your saved target lists could not be read ({ex.Message}).";
            }
        }
        return store;
    }

    public void Save()
    {
        // The hook replaces the file write entirely. Nothing is written here when it is set.
        if (SaveHandler is not null) { SaveHandler(this); return; }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The text is written to .tmp and then moved over the real file, so a failed write leaves
        // the previous file intact.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, Serialize(Lists));
        File.Move(tmp, _path, true);
    }

    public TargetList? Find(string name) =>
        Lists.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Returns <paramref name="name"/> if free, otherwise "name (2)", "name (3)" … until free.</summary>
    public string UniqueName(string name)
    {
        if (Find(name) is null) return name;
        // Counts up from 2 until a name is free, e.g. with "Lab" and "Lab (2)" taken this gives
        // "Lab (3)".
        for (int i = 2; ; i++)
        {
            var candidate = $"{name} ({i})";
            if (Find(candidate) is null) return candidate;
        }
    }

    /// <summary>Adds the list, or replaces the one with the same name (case-insensitive), keeping the lists sorted by name.</summary>
    public void Upsert(TargetList list)
    {
        var index = Lists.FindIndex(l => string.Equals(l.Name, list.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) Lists[index] = list;
        else Lists.Add(list);
        // The list is re-sorted in current-culture order after every upsert, while names are
        // matched ordinally. Remove needs no re-sort.
        Lists = Lists.OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public void Remove(string name) =>
        Lists.RemoveAll(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Writes the file directly, without the .tmp step Save uses.
    /// </summary>
    public static void Export(string path, IEnumerable<TargetList> lists) => File.WriteAllText(path, Serialize(lists));

    /// <summary>Reads a target-lists file from disk; throws <see cref="LibraryFormatException"/> for anything else.</summary>
    public static List<TargetList> ReadFile(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new LibraryFormatException("The file could not be read: " + ex.Message); }
        return Parse(text);
    }

    /// <summary>The lists of a 1.5 file's text; a file that is not a target-lists file gives none and says why in <paramref name="problem"/>.</summary>
    public static List<TargetList> ParseText(string json, out string? problem)
    {
        problem = null;
        try { return Parse(json); }
        catch (LibraryFormatException ex)
        {
            problem = "target-lists.json skipped: " + ex.Message;
            return new List<TargetList>();
        }
    }

    private static List<TargetList> Parse(string text)
    {
        TargetListFile? file;
        try { file = JsonSerializer.Deserialize<TargetListFile>(text, JsonOptions); }
        catch (JsonException ex)
        { throw new LibraryFormatException("This is not a valid JSON file (" + ex.Message + ")."); }

        // A JSON literal null deserializes to a null file. The format marker is compared
        // case-insensitively.
        if (file is null || !string.Equals(file.Format, TargetListFile.FormatName, StringComparison.OrdinalIgnoreCase))
            throw new LibraryFormatException("This is not a AutoDeployKit target-lists file (missing \"format\": \"" + TargetListFile.FormatName + "\").");
        // Versions up to the current one are accepted. Only newer ones are refused.
        if (file.Version > TargetListFile.CurrentVersion)
            throw new LibraryFormatException($"This target-lists file is version {file.Version}, which is newer than this copy of AutoDeployKit understands (version {TargetListFile.CurrentVersion}).");

        // Lists without a name are dropped. Names are trimmed and a missing hosts array becomes
        // empty, on the deserialized objects themselves.
        return (file.Lists ?? new())
            .Where(l => l is not null && !string.IsNullOrWhiteSpace(l.Name))
            .Select(l => { l.Name = l.Name.Trim(); l.Hosts ??= new(); return l; })
            .ToList();
    }

    private static string Serialize(IEnumerable<TargetList> lists) =>
        JsonSerializer.Serialize(new TargetListFile { Format = TargetListFile.FormatName, Lists = lists.Select(l => l.Clone()).ToList() }, JsonOptions);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
