/*
 * Keeps the deployment history as a newest-first in-memory list, loaded from a JSON file whose
 * format tag must match and capped at MaxJobs. Add, Update and Clear all take one lock, change the
 * list, and then either hand the change to UpsertHandler or ClearHandler or rewrite the whole
 * file. On a file write, the job id is also noted in a ".pending" file. PendingJobs returns the
 * listed jobs whose ids appear there, and ClearPending deletes that file. Load does not throw on
 * an unreadable file; it returns an empty store and a warning.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// The on-disk shape of the deployment history.
/// </summary>
public sealed class HistoryFile
{
    public const string FormatName = "AutoDeployKit-History";
    public const int CurrentVersion = 1;
    /// <summary>
    /// When an insert pushes the count past this cap, the oldest jobs, at the end of the list, are
    /// dropped.
    /// </summary>
    public const int MaxJobs = 200;

    public string Format { get; set; } = FormatName;
    public int Version { get; set; } = CurrentVersion;
    public List<HistoryJob> Jobs { get; set; } = new();
}

/// <summary>
/// The deployment history: newest first, capped at MaxJobs. Writes go to the upsert/clear
/// handlers when set, otherwise to a JSON file, with changed job ids noted in a ".pending" file.
/// </summary>
public sealed class HistoryStore
{
    readonly string _path;
    readonly object _gate = new();

    /// <summary>
    /// Enums are written as camelCase strings and integer enum values are rejected on read; null
    /// properties are left out of the file.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) }
    };

    public List<HistoryJob> Jobs { get; private set; } = new();

    public HistoryStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoDeployKit", "history.json");
    }

    public string FilePath => _path;

    public static HistoryStore Load(string? path, out string? warning)
    {
        var store = new HistoryStore(path);
        warning = null;
        // A missing file is not an error: the store starts empty with no warning.
        if (!File.Exists(store._path))
            return store;

        try
        {
            store.Jobs = ParseText(File.ReadAllText(store._path), out warning);
        }
        catch (Exception ex)
        {
            // This catches read errors and JSON errors from ParseText alike.
            warning = "The deployment history could not be read (" + ex.Message + "). It starts empty.";
        }
        return store;
    }

    public static List<HistoryJob> ParseText(string json, out string? warning)
    {
        warning = null;
        var file = JsonSerializer.Deserialize<HistoryFile>(json, JsonOptions);
        // A JSON literal null deserializes to a null file; the format tag is compared
        // case-insensitively.
        if (file == null || !string.Equals(file.Format, HistoryFile.FormatName, StringComparison.OrdinalIgnoreCase))
        {
            warning = "The deployment history file was not in the expected format and was ignored.";
            return new List<HistoryJob>();
        }
        // A file with "jobs": null still yields an empty list.
        return file.Jobs ?? new List<HistoryJob>();
    }

    public Action<HistoryJob>? UpsertHandler { get; set; }

    public Action? ClearHandler { get; set; }

    /// <summary>
    /// The list is swapped in without saving, calling a handler or marking anything pending.
    /// </summary>
    public void ReplaceAll(List<HistoryJob> jobs)
    {
        lock (_gate)
        {
            Jobs = jobs;
        }
    }

    public void Add(HistoryJob job)
    {
        lock (_gate)
        {
            // Insert at 0 keeps newest first; with 200 jobs stored, a new one makes 201 and
            // Take(200) drops the oldest.
            Jobs.Insert(0, job);
            if (Jobs.Count > HistoryFile.MaxJobs)
                Jobs = Jobs.Take(HistoryFile.MaxJobs).ToList();

            if (UpsertHandler != null)
            {
                // With a handler set, no file is written and no id is marked pending; persistence
                // is left to the handler.
                UpsertHandler(job);
                return;
            }
            SaveUnlocked();
            MarkPending(job.Id);
        }
    }

    public void Update(HistoryJob job)
    {
        lock (_gate)
        {
            var index = Jobs.FindIndex(j => j.Id == job.Id);
            if (index >= 0)
                Jobs[index] = job;
            else
                Jobs.Insert(0, job);
            if (Jobs.Count > HistoryFile.MaxJobs)
                Jobs = Jobs.Take(HistoryFile.MaxJobs).ToList();

            if (UpsertHandler != null)
            {
                UpsertHandler(job);
                return;
            }
            SaveUnlocked();
            MarkPending(job.Id);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // The pending file is left as it is.
            Jobs.Clear();
            if (ClearHandler != null)
            {
                ClearHandler();
                return;
            }
            SaveUnlocked();
        }
    }

    public string PendingPath => _path + ".pending";

    void MarkPending(string? id)
    {
        if (string.IsNullOrEmpty(id)) return;
        try
        {
            var ids = ReadPendingIds();
            // The file is rewritten only when the id is new; IO and access errors are swallowed,
            // so marking cannot fail a save that already happened.
            if (ids.Add(id))
                File.WriteAllLines(PendingPath, ids);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    HashSet<string> ReadPendingIds()
    {
        if (!File.Exists(PendingPath))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Blank lines are ignored and ids match case-insensitively, as in MarkPending.
        return File.ReadAllLines(PendingPath)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public List<HistoryJob> PendingJobs()
    {
        lock (_gate)
        {
            var ids = ReadPendingIds();
            return ids.Count == 0
                ? new List<HistoryJob>()
                : Jobs.Where(j => ids.Contains(j.Id)).ToList();
        }
    }

    public void ClearPending()
    {
        try
        {
            if (File.Exists(PendingPath))
                File.Delete(PendingPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Called only from inside the lock in Add, Update and Clear, so it takes no lock of its own.
    /// </summary>
    void SaveUnlocked()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var file = new HistoryFile { Jobs = Jobs };
        var tmp = _path + ".tmp";
        // Writing to a temp file and then moving it over the target replaces history.json in one
        // step, so a failed write leaves the previous history intact; exceptions reach the caller
        // of Add, Update or Clear.
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, JsonOptions));
        File.Move(tmp, _path, true);
    }
}
