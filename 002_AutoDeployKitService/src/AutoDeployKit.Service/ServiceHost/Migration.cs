using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoDeployKit.Models;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;
using Microsoft.Win32;

namespace AutoDeployKit.ServiceHost;

/// <summary>
/// Runs the import of 1.5 data at service start: every profile folder that still holds 1.5 JSON files gets its library,
/// target lists and history brought into the database once (folders that WasMigrated reports are skipped).
/// </summary>
public sealed class Migration
{
    /// <summary>
    /// Shared with the caller, which hands this same instance to the service container.
    /// </summary>
    private readonly Database _db;

    public Migration(Database db) => _db = db;

    /// <summary>Scans every folder under C:\Users (plus each registered profile path) for 1.5 data. Folders already
    /// migrated are skipped. Returns one result per folder that had something.</summary>
    public System.Collections.Generic.List<MigrateResult> ScanAllProfiles()
    {
        var results = new System.Collections.Generic.List<MigrateResult>();
        foreach (var folder in CandidateFolders())
        {
            try
            {
                if (!System.IO.Directory.Exists(folder)) continue;
                string library = System.IO.Path.Combine(folder, "library.json");
                string lists = System.IO.Path.Combine(folder, "target-lists.json");
                string history = System.IO.Path.Combine(folder, "history.json");
                // A folder with none of the three files is not a 1.5 profile and yields no result,
                // before any database lookup is made.
                if (!System.IO.File.Exists(library) && !System.IO.File.Exists(lists) && !System.IO.File.Exists(history)) continue;

                // A folder reported as migrated is skipped before its files are read, so its data
                // is never imported a second time.
                if (_db.WasMigrated(folder)) continue;
                var result = Import(folder,
                    System.IO.File.Exists(library) ? System.IO.File.ReadAllText(library) : null,
                    System.IO.File.Exists(lists) ? System.IO.File.ReadAllText(lists) : null,
                    System.IO.File.Exists(history) ? System.IO.File.ReadAllText(history) : null,
                    OwnerFromFolder(folder));
                results.Add(result);
            }
            catch (Exception ex)
            {
                // A failing folder only loses its own result; the loop goes on with the next
                // folder, and nothing for it is added to the results.
                ServiceLog.Warn("Migration of " + folder + " failed: " + ex.Message);
            }
        }
        return results;
    }

    /// <summary>Adds to the jobs table any job ids found in each profile's 1.5 history.json that the database does not
    /// hold yet. For databases upgraded across a schema version, which already hold the packages and lists that
    /// a second import would only duplicate. Ids already present are skipped, so nothing is counted twice.</summary>
    public int TopUpHistory(IEnumerable<string>? folders = null)
    {
        int added = 0;
        // Null means every candidate folder; an empty list scans nothing.
        foreach (var folder in folders ?? CandidateFolders())
        {
            try
            {
                string history = System.IO.Path.Combine(folder, "history.json");
                if (!System.IO.File.Exists(history)) continue;
                foreach (var job in AutoDeployKit.Services.HistoryStore.ParseText(System.IO.File.ReadAllText(history), out _))
                {
                    // The id is the only duplicate check, so a job without one cannot be matched
                    // and is dropped.
                    if (string.IsNullOrEmpty(job.Id) || _db.JobExists(job.Id)) continue;
                    // same fallback as the initial import: a job cut off before it finished reads as ended at its latest target
                    var when = job.FinishedAt ?? job.Targets.Max(t => t.FinishedAt) ?? job.StartedAt;
                    // E.g. no FinishedAt, targets done at 10:02 and 10:05 -> 10:05; no targets, or
                    // none finished -> StartedAt.
                    if (job.FinishedAt == null) job.FinishedAt = when;
                    // The owner label differs from the initial import's, so the origin of each job
                    // stays visible.
                    _db.UpsertHistoryJob(job, OwnerFromFolder(folder) + " (history.json, 2.1 upgrade)", "DeployNow");
                    added++;
                }
            }
            catch (Exception ex)
            {
                ServiceLog.Warn("History top-up from " + folder + " failed: " + ex.Message);
            }
        }
        // Only written when something was added, so a start that adds nothing leaves no entry.
        if (added > 0) _db.LogMigration("history.json top-up (2.1 upgrade)", $"{added} job(s) added");
        return added;
    }

    /// <summary>One folder: every section that may be present is optional, so a missing target list or a broken history
    /// file never stops the rest. Returns what was imported; problems are reported back, not thrown.</summary>
    public MigrateResult Import(string source, string? libraryJson, string? listsJson, string? historyJson, string owner)
    {
        var r = new MigrateResult();

        // --- packages and folders ---
        System.Collections.Generic.List<PackageEntry> packages = [];
        System.Collections.Generic.List<string> folders = [];
        if (!string.IsNullOrWhiteSpace(libraryJson))
        {
            try
            {
                var imp = PackageLibrary.Parse(libraryJson);
                packages = imp.Packages;
                folders = imp.Folders;
                // Parse problems become notes; the packages that did parse are still merged.
                r.Notes.AddRange(imp.Problems);
            }
            catch (Exception ex) { r.Notes.Add("library.json skipped: " + ex.Message); }
        }

        // --- target lists ---
        System.Collections.Generic.List<TargetList> lists = [];
        if (!string.IsNullOrWhiteSpace(listsJson))
        {
            try { lists = TargetListStore.ParseText(listsJson, out var problem); if (problem != null) r.Notes.Add(problem); }
            catch (Exception ex) { r.Notes.Add("target-lists.json skipped: " + ex.Message); }
        }

        (r.Packages, r.Folders, r.TargetLists) = _db.MergeLibraryAndLists(packages, folders, lists);

        // --- history (duplicate ids are skipped) ---
        if (!string.IsNullOrWhiteSpace(historyJson))
        {
            try
            {
                foreach (var job in AutoDeployKit.Services.HistoryStore.ParseText(historyJson, out _))
                {
                    // Skipping ids already present makes a repeated import add no job twice.
                    if (string.IsNullOrEmpty(job.Id) || _db.JobExists(job.Id)) continue;
                    var when = job.FinishedAt ?? job.Targets.Max(t => t.FinishedAt) ?? job.StartedAt;
                    if (job.FinishedAt == null) job.FinishedAt = when;
                    _db.UpsertHistoryJob(job, owner + " (imported from 1.5)", "DeployNow");
                    r.HistoryJobs++;
                }
            }
            catch (Exception ex) { r.Notes.Add("history.json skipped: " + ex.Message); }
        }

        // Logged even when every section was empty or skipped, so the folder still gets an entry.
        _db.LogMigration(source, r.Summary + (r.Notes.Count > 0 ? $" ({r.Notes.Count} note(s))" : ""));
        ServiceLog.Info("Imported 1.5 data from " + source + ": " + r.Summary);
        return r;
    }

    /// <summary>C:\Users\name\AppData\Roaming\AutoDeployKit -> name.</summary>
    private static string OwnerFromFolder(string folder)
    {
        // Three levels up from <profile>\AppData\Roaming\AutoDeployKit is the profile folder. A
        // shallower path gives a null parent, which throws and yields "unknown".
        try { return new DirectoryInfo(folder).Parent!.Parent!.Parent!.Name; }
        catch { return "unknown"; }
    }

    /// <summary>Every folder that may hold a 1.5 profile: each registered profile (HKLM ProfileList) plus everything
    /// under C:\Users.</summary>
    private static System.Collections.Generic.IEnumerable<string> CandidateFolders()
    {
        // Case-insensitive, so a registry path and the directory-walk entry for the same profile
        // count once.
        var roots = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (key != null) foreach (var sid in key.GetSubKeyNames())
            {
                using var sub = key.OpenSubKey(sid);
                if (sub?.GetValue("ProfileImagePath") is string path)
                    roots.Add(Environment.ExpandEnvironmentVariables(path));
            }
        }
        catch { /* registry unavailable: fall through to the directory walk */ }

        try
        {
            // Users folder on the system drive; C:\ when no root can be read.
            var usersRoot = System.IO.Path.Combine(System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Users");
            if (System.IO.Directory.Exists(usersRoot))
                foreach (var dir in System.IO.Directory.GetDirectories(usersRoot)) roots.Add(dir);
        }
        catch { }

        // Paths are built without checking they exist; each caller checks for the files itself.
        return roots.Select(p => System.IO.Path.Combine(p, "AppData", "Roaming", "AutoDeployKit"));
    }
}
