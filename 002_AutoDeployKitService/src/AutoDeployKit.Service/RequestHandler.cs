/*
 * Takes a pipe request made of an operation name and JSON arguments, checks the caller against the
 * stored access settings, and carries out the operation through the database, job engine,
 * migration importer and helper services. HandleAsync answers "hello" for any caller and rejects
 * denied operations. Everything else goes to Dispatch on a thread-pool thread. Exceptions become
 * response codes: ArgumentException gives "invalid", KeyNotFoundException gives "not_found", and
 * anything else gives a logged "error". Dispatch reads its arguments through Args or OptionalArgs,
 * validates them and makes the change, and most changing operations write an audit row naming the
 * caller. Successful results go through Ok, which serializes them into a JSON element.
 */
using System.Security.Principal;
using System.Text.Json;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;
using Microsoft.Extensions.Hosting.WindowsServices;
using AutoDeployKit.Models;
namespace AutoDeployKit.ServiceHost;

public sealed class RequestHandler
{
    private readonly Database _db;
    private readonly JobEngine _engine;
    private readonly Migration _migration;
    /// <summary>
    /// Captured in local time when the handler is constructed and reported unchanged by the
    /// "status" operation as StartedAt.
    /// </summary>
    private readonly DateTime _startedAt = DateTime.Now;

    public RequestHandler(Database db, JobEngine engine, Migration migration) { _db = db; _engine = engine; _migration = migration; }

    /// <summary>Service build version.</summary>
    public static string Version => AppVersion.Display;

    public async Task<PipeResponse> HandleAsync(PipeRequest request, CallerInfo caller)
    {
        // Test mode outside the service control manager (e.g. under Wine): a caller the transport
        // could not name is treated as a local administrator so the pipeline can be driven end-to-end.
        if (!caller.Identified && Program.TestMode && !WindowsServiceHelpers.IsWindowsService())
        {
            // The SID is the built-in Administrators group, so later admin-only checks pass for
            // this synthetic caller.
            caller = new CallerInfo { Name = "TEST-MODE (Wine)", Identified = true, IsAdmin = true, Sid = "S-1-5-32-544" };
        }

        // hello is always answered so the client can learn what it cannot do;
        // every other operation goes through the access gate
        var access = _db.GetAccess();
        // The decision is computed for every operation, including "hello" and unknown names, but
        // "hello" ignores it.
        var decision = AccessControl.Evaluate(caller, access, request.Op);

        if (request.Op == "hello")
        {
            // CallerAllowed and DeniedReason come from evaluating "library.get", not "hello", so
            // they tell the client whether it may read the library. CanManageAccess simply mirrors
            // IsAdmin.
            return Ok(new HelloResult
            {
                ServiceVersion = Version,
                BuildId = AppVersion.BuildId,
                BuildDateUtc = AppVersion.BuildDateUtc,
                MachineName = Environment.MachineName,
                CallerName = caller.Name,
                CallerIsAdmin = caller.IsAdmin,
                CallerAllowed = AccessControl.Evaluate(caller, access, "library.get").Allowed,
                CanManageAccess = caller.IsAdmin,
                AccessMode = access.Mode,
                DeniedReason = AccessControl.Evaluate(caller, access, "library.get").Reason
            });
        }

        if (!decision.Allowed)
        {
            // Denials are written to the service log only; no audit row is stored for them.
            ServiceLog.Warn($"Denied {request.Op} for {caller.Name}: {decision.Reason}");
            return new PipeResponse { Ok = false, Code = "access_denied", Error = decision.Reason };
        }

        try
        {
            // Dispatch is synchronous and some branches block, such as profile.test waiting on
            // TestAsync. Task.Run keeps that work off the caller's thread. Exceptions thrown
            // inside surface at this await and reach the catches below.
            return await Task.Run(() => Dispatch(request, caller));
        }
        catch (ArgumentException e)
        {
            // Validation messages in Dispatch are written for the user and are passed back
            // unchanged.
            return new PipeResponse { Ok = false, Code = "invalid", Error = e.Message };
        }
        catch (KeyNotFoundException e)
        {
            return new PipeResponse { Ok = false, Code = "not_found", Error = e.Message };
        }
        catch (Exception e)
        {
            // Only unexpected failures are logged. Invalid and not-found results go back silently.
            ServiceLog.Error($"{request.Op} failed", e);
            return new PipeResponse { Ok = false, Code = "error", Error = e.Message };
        }
    }

    private PipeResponse Dispatch(PipeRequest r, CallerInfo caller)
    {
        // The caller's display name is the actor recorded in every audit row and schedule save
        // below.
        var by = caller.Name;
        switch (r.Op)
        {
            case "library.get":
            {
                var (packages, folders) = _db.GetLibrary();
                return Ok(new LibraryPayload { Packages = packages, Folders = folders });
            }
            case "library.save":
            {
                var p = Args<LibraryPayload>(r);
                _db.SaveLibrary(p.Packages, p.Folders);
                // The audit detail counts packages only; folders are saved but not counted.
                _db.Audit(by, "library.save", $"{p.Packages.Count} package(s)");
                return Ok(true);
            }

            case "history.list":
                // The limit falls back to 500 when arguments are absent, are not a JSON object, or
                // carry no Limit.
                return Ok(_db.GetHistory(OptionalArgs<HistoryQuery>(r)?.Limit ?? 500));

            case "runbook.save":
            {
                var rb = Args<RunbookDto>(r);
                if (string.IsNullOrWhiteSpace(rb.Name)) throw new ArgumentException("Give the runbook a name.");
                if (rb.Steps.Count == 0) throw new ArgumentException("Add at least one step.");
                // Only package steps are checked against the library; steps of other kinds are
                // saved without a lookup.
                foreach (var s in rb.Steps.Where(s => s.Kind == RunbookStepKind.Package))
                {
                    if (_db.FindPackage(s.PackageName ?? "") is null)
                        throw new ArgumentException($"Step uses the package \"{s.PackageName}\", which is not in the library.");
                }
                // The trimmed name is compared case-insensitively with stored names. Excluding the
                // same Id lets an existing runbook be saved again under its own name.
                var existing = _db.GetRunbooks().FirstOrDefault(x => string.Equals(x.Name, rb.Name.Trim(), StringComparison.OrdinalIgnoreCase) && x.Id != rb.Id);
                if (existing is not null) throw new ArgumentException($"A runbook named \"{existing.Name}\" already exists.");
                var id = _db.SaveRunbook(rb);
                _db.Audit(by, "runbook.save", rb.Name);
                // The runbook is read back from the database so the client gets the stored form,
                // including its assigned id.
                return Ok(_db.GetRunbooks().First(x => x.Id == id));
            }
            case "runbook.delete":
            {
                var id = Args<IdRequest>(r).Id;
                var rb = _db.GetRunbooks().FirstOrDefault(x => x.Id == id) ?? throw new KeyNotFoundException("The runbook was not found.");
                // Schedules refer to runbooks by name, compared case-insensitively. A runbook
                // named by any schedule is refused deletion, and the error lists those schedules.
                var usedBy = _db.GetSchedules().Where(s => s.ItemKind == JobItemKind.Runbook && string.Equals(s.ItemName, rb.Name, StringComparison.OrdinalIgnoreCase)).Select(s => s.Name).ToList();
                if (usedBy.Count > 0) throw new ArgumentException("The runbook is used by schedule(s): " + string.Join(", ", usedBy) + ". Change or delete them first.");
                _db.DeleteRunbook(id);
                _db.Audit(by, "runbook.delete", rb.Name);
                return Ok(true);
            }
            case "runbooks.list":
                return Ok(_db.GetRunbooks());

            case "profiles.list":
            {
                var list = _db.GetProfiles();
                foreach (var p in list)
                {
                    var secret = _db.GetProfileSecret(p.Id);
                    // "Missing." stays as the reason only when no secret is stored. When a secret
                    // exists, CanDecrypt overwrites why through its out parameter.
                    var why = "Missing.";
                    p.CanDecrypt = secret is not null && CredentialVault.CanDecrypt(secret.Value.Secret, secret.Value.ProtectedBy, out why);
                    // Problem is cleared for decryptable profiles, so clients can read a non-null
                    // Problem as "unusable".
                    p.Problem = p.CanDecrypt ? null : why;
                }
                return Ok(list);
            }
            case "profile.save":
            {
                var p = Args<CredentialProfileSave>(r);
                if (string.IsNullOrWhiteSpace(p.Name)) throw new ArgumentException("Give the profile a name.");
                if (string.IsNullOrWhiteSpace(p.UserName)) throw new ArgumentException("Type the user name (DOMAIN\\user, user@domain or HOSTNAME\\user).");
                // A password is required only for a new profile (Id 0). An edit with an empty
                // password leaves encrypted null below, and the audit then omits "password
                // updated".
                if (p.Id == 0 && string.IsNullOrEmpty(p.Password)) throw new ArgumentException("Type the password.");
                var existing = _db.GetProfiles().FirstOrDefault(x => string.Equals(x.Name, p.Name.Trim(), StringComparison.OrdinalIgnoreCase) && x.Id != p.Id);
                if (existing is not null) throw new ArgumentException($"A profile named \"{existing.Name}\" already exists.");
                byte[]? encrypted = string.IsNullOrEmpty(p.Password) ? null : CredentialVault.Protect(p.Password!);
                // Cleared before p is handed to SaveProfile and to the audit text, so neither
                // receives the plain password.
                p.Password = null; // never keep it past this point
                var id = _db.SaveProfile(p, encrypted, CredentialVault.ProtectedBy);
                _db.Audit(by, "profile.save", $"{p.Name} ({p.UserName}){(encrypted is not null ? ", password updated" : "")}");
                return Ok(id);
            }
            case "profile.delete":
            {
                var id = Args<IdRequest>(r).Id;
                _db.DeleteProfile(id);
                _db.Audit(by, "profile.delete", id.ToString());
                return Ok(true);
            }
            case "profile.test":
            {
                var req = Args<ProfileTestRequest>(r);
                // The host is validated before any stored secret is decrypted.
                if (!TargetName.IsValid(req.Host)) throw new ArgumentException("Type a valid hostname or IPv4 address.");
                RemoteCredential? cred = null;
                var asWho = "service account";
                // The finally disposes the opened credential whether the test succeeds or throws.
                try
                {
                    // An Id of zero or less tests with the service's own account: cred stays null
                    // and asWho keeps "service account".
                    if (req.Id > 0)
                    {
                        var secret = _db.GetProfileSecret(req.Id) ?? throw new KeyNotFoundException("The profile was not found.");
                        if (!CredentialVault.CanDecrypt(secret.Secret, secret.ProtectedBy, out var why)) throw new ArgumentException(why);
                        cred = CredentialVault.Open(secret.UserName, secret.Secret);
                        asWho = secret.UserName;
                    }
                    // Blocking here is acceptable because Dispatch already runs on a thread-pool
                    // thread.
                    var result = TargetTester.TestAsync(req.Host.Trim(), cred, includeCredentialCheck: true, CancellationToken.None).GetAwaiter().GetResult();
                    // The access hint is appended unless the message already names
                    // LocalAccountTokenFilterPolicy, and the identity used is always appended. For
                    // example, "Access denied. <hint> (tested as service account)".
                    return Ok(new ProfileTestResult
                    {
                        Host = req.Host.Trim(), Overall = result.OverallText, Share = result.ShareText, Wmi = result.WmiText,
                        Message = result.Message + (result.AccessHint is not null && !result.Message.Contains("LocalAccountTokenFilterPolicy") ? " " + result.AccessHint : "") + $" (tested as {asWho})"
                    });
                }
                finally { cred?.Dispose(); }
            }

            case "jobs.list":
            {
                var q = OptionalArgs<JobsQuery>(r) ?? new JobsQuery();
                return Ok(_db.GetJobs(q.Limit, q.FailedOnly));
            }
            case "job.get":
                return Ok(_db.GetJob(Args<IdRequest>(r).JobId ?? "") ?? throw new KeyNotFoundException("The job was not found."));
            case "jobs.acknowledge":
            {
                // Acknowledging jobs writes no audit row, unlike cancel.
                _db.Acknowledge(Args<AcknowledgeRequest>(r).JobIds);
                return Ok(true);
            }
            case "job.cancel":
            {
                var id = Args<IdRequest>(r).JobId ?? "";
                _engine.Cancel(id);
                _db.Audit(by, "job.cancel", id);
                return Ok(true);
            }
            case "job.retryNow":
            {
                var id = Args<IdRequest>(r).JobId ?? "";
                // RetryNow returns a count. The engine is started only when it is positive, and
                // the client receives that count.
                var started = _db.RetryNow(id);
                if (started > 0) _engine.StartJob(id);
                return Ok(started);
            }

            case "schedules.list":
                return Ok(_db.GetSchedules());
            case "schedule.save":
            {
                var s = Args<ScheduleDto>(r);
                ValidateSchedule(s);
                // NextRunAt is recomputed from now on every save, and disabled schedules store
                // null. An enabled schedule with no next run is treated as a one-time run whose
                // time has passed.
                s.NextRunAt = s.Enabled ? ScheduleMath.NextAfter(s, DateTime.Now) : null;
                if (s.Enabled && s.NextRunAt is null)
                    throw new ArgumentException("That one-time run is in the past. Pick a future time, or save it and click Run now.");
                // The assigned id is written back so the stored row can be re-read and returned.
                s.Id = _db.SaveSchedule(s, by);
                _db.Audit(by, "schedule.save", s.Name);
                return Ok(_db.GetSchedule(s.Id));
            }
            case "schedule.delete":
            {
                var id = Args<IdRequest>(r).Id;
                _db.DeleteSchedule(id);
                _db.Audit(by, "schedule.delete", id.ToString());
                return Ok(true);
            }
            case "schedule.runNow":
            {
                var sc = _db.GetSchedule(Args<IdRequest>(r).Id) ?? throw new KeyNotFoundException("The schedule was not found.");
                // The job is created first so its id can be recorded against the schedule before
                // it starts. Passing the existing NextRunAt leaves the schedule's regular timing
                // unchanged.
                var jobId = _engine.CreateJob(sc, "RunNow", by);
                _db.MarkScheduleRan(sc.Id, DateTime.Now, sc.NextRunAt, jobId);
                _engine.StartJob(jobId);
                _db.Audit(by, "schedule.runNow", $"{sc.Name} -> {jobId}");
                return Ok(jobId);
            }

            case "serviceAccount.get":
                return Ok(ServiceAccountManager.Get(WindowsServiceHelpers.IsWindowsService()));
            case "serviceAccount.set":
            {
                var change = Args<ServiceAccountChange>(r);
                // If Change throws, no audit row is written. The password is cleared afterwards,
                // and only the account name reaches the audit.
                var message = ServiceAccountManager.Change(change);
                change.Password = null;
                _db.Audit(by, "serviceAccount.set", change.Account);
                return Ok(message);
            }

            case "migrate.scan":
                return Ok(_migration.ScanAllProfiles());
            case "migrate.import":
            {
                var m = Args<MigrateImportRequest>(r);
                // A blank Source is replaced by "app upload by" plus the caller's name. Import
                // receives the caller separately as well.
                return Ok(_migration.Import(string.IsNullOrWhiteSpace(m.Source) ? "app upload by " + by : m.Source!, m.LibraryJson, m.TargetListsJson, m.HistoryJson, by));
            }

            case "lists.get":
                return Ok(_db.GetTargetLists());
            case "lists.save":
            {
                var lists = Args<List<TargetListDto>>(r);
                _db.SaveTargetLists(lists);
                _db.Audit(by, "lists.save", $"{lists.Count} list(s)");
                return Ok(true);
            }

            case "history.upsert":
            {
                var job = Args<HistoryJob>(r);
                if (string.IsNullOrWhiteSpace(job.Id)) throw new ArgumentException("The job has no id.");
                // Client-reported jobs are stored with the caller and the kind "DeployNow"; no
                // audit row is written.
                _db.UpsertHistoryJob(job, by, "DeployNow");
                return Ok(true);
            }
            case "history.clear":
                _db.ClearFinishedHistory();
                _db.Audit(by, "history.clear", "");
                return Ok(true);

            case "settings.get":
                // These numbers are the fallbacks passed to GetIntSetting for each key, the same
                // keys settings.save writes.
                return Ok(new ServiceSettingsDto
                {
                    DefaultRetryIntervalMinutes = _db.GetIntSetting("retry.intervalMinutes", 30),
                    DefaultRetryExpiryHours = _db.GetIntSetting("retry.expiryHours", 24),
                    MaxParallelJobs = _db.GetIntSetting("jobs.maxParallel", 4),
                    HistoryKeepDays = _db.GetIntSetting("history.keepDays", 365),
                    MigrationLog = _db.GetMigrationLog()
                });
            case "settings.save":
            {
                var s = Args<ServiceSettingsDto>(r);
                // Each value is clamped before storing: retry interval 1 to 1440 minutes, expiry 1
                // to 720 hours, parallel jobs 1 to 16, history 7 to 3650 days. For example,
                // MaxParallelJobs 0 is stored as "1" and 40 as "16".
                _db.SetSetting("retry.intervalMinutes", Math.Clamp(s.DefaultRetryIntervalMinutes, 1, 24 * 60).ToString());
                _db.SetSetting("retry.expiryHours", Math.Clamp(s.DefaultRetryExpiryHours, 1, 24 * 30).ToString());
                _db.SetSetting("jobs.maxParallel", Math.Clamp(s.MaxParallelJobs, 1, 16).ToString());
                _db.SetSetting("history.keepDays", Math.Clamp(s.HistoryKeepDays, 7, 3650).ToString());
                _db.Audit(by, "settings.save", "");
                return Ok(true);
            }

            case "status":
            {
                var (running, waiting, failed) = _db.Counts();
                var (schedules, runbooks, profiles, next) = _db.Totals();
                // WindowsIdentity exists only on Windows and is disposed at the end of this block.
                // Elsewhere the account falls back to Environment.UserName.
                using var identity = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent() : null;
                // RunningJobs takes the larger of the database count and the engine's live count,
                // so a job counted by only one source is still shown.
                return Ok(new ServiceStatusDto
                {
                    ServiceVersion = Version,
                    BuildId = AppVersion.BuildId,
                    BuildDateUtc = AppVersion.BuildDateUtc,
                    MachineName = Environment.MachineName,
                    ServiceAccount = identity?.Name ?? Environment.UserName,
                    RunningAsWindowsService = WindowsServiceHelpers.IsWindowsService(),
                    DatabasePath = _db.FilePath,
                    StartedAt = _startedAt,
                    RunningJobs = Math.Max(running, _engine.RunningCount),
                    TargetsWaitingRetry = waiting,
                    FailedJobsUnacknowledged = failed,
                    NextScheduleName = next?.Name,
                    NextScheduleAt = next?.NextRunAt,
                    Schedules = schedules,
                    Runbooks = runbooks,
                    CredentialProfiles = profiles,
                    AccessMode = _db.GetAccess().Mode,
                    CallerName = caller.Name,
                    CallerIsAdmin = caller.IsAdmin
                });
            }

            case "access.get":
                return Ok(_db.GetAccess());
            case "access.resolve":
                return Ok(AccessControl.Resolve(Args<NameRequest>(r).Name));
            case "access.set":
            {
                var a = Args<AccessSettingsDto>(r);
                // Every entry is checked before anything is saved, so one malformed SID rejects
                // the whole change as "invalid".
                foreach (var entry in a.Entries)
                    _ = new SecurityIdentifier(entry.Sid); // throws ArgumentException on a bad SID
                _db.SaveAccess(a);
                _db.Audit(by, "access.set", $"{a.Mode}, {a.Entries.Count} entr(ies)");
                ServiceLog.Info($"Access mode set to {a.Mode} with {a.Entries.Count} entr(ies) by {by}.");
                // The settings are read back so the client sees exactly what was stored.
                return Ok(_db.GetAccess());
            }

            default:
                // Unknown names still passed through AccessControl.Evaluate first; only the names
                // handled above do anything.
                return new PipeResponse { Ok = false, Code = "invalid", Error = $"Unknown operation \"{r.Op}\"." };
        }
    }

    /// <summary>
    /// Besides throwing on bad input, this method changes s in place: it normalises Hosts and may
    /// fill DaysOfWeek. schedule.save then stores the changed object.
    /// </summary>
    private void ValidateSchedule(ScheduleDto s)
    {
        if (string.IsNullOrWhiteSpace(s.Name)) throw new ArgumentException("Give the schedule a name.");
        // The duplicate-name rule matches runbooks: trimmed, case-insensitive, ignoring the
        // schedule's own Id.
        var dup = _db.GetSchedules().FirstOrDefault(x => string.Equals(x.Name, s.Name.Trim(), StringComparison.OrdinalIgnoreCase) && x.Id != s.Id);
        if (dup is not null) throw new ArgumentException($"A schedule named \"{dup.Name}\" already exists.");
        if (s.ItemKind == JobItemKind.Package && _db.FindPackage(s.ItemName) is null) throw new ArgumentException("Pick a package from the library.");
        if (s.ItemKind == JobItemKind.Runbook && _db.FindRunbook(s.ItemName) is null) throw new ArgumentException("Pick a runbook.");
        // Hosts are trimmed, empty entries dropped and case-insensitive duplicates removed,
        // keeping the first spelling. For example, [" pc1 ", "PC1", ""] becomes ["pc1"].
        s.Hosts = s.Hosts.Select(h => h.Trim()).Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var bad = s.Hosts.Where(h => !TargetName.IsValid(h)).ToList();
        if (bad.Count > 0) throw new ArgumentException("Not a valid hostname or IPv4 address: " + string.Join(", ", bad));
        // This runs after host cleanup, so a list holding only blanks counts as empty.
        if (s.TargetLists.Count == 0 && s.Hosts.Count == 0) throw new ArgumentException("Pick at least one target list or type a computer name.");
        if (s.CredentialMode == CredentialMode.Profile && s.CredentialProfileId is null) throw new ArgumentException("Pick a credential profile.");
        // A weekly schedule with no days chosen defaults to the weekday of its StartAt.
        if (s.Recurrence == ScheduleRecurrence.Weekly && s.DaysOfWeek.Count == 0) s.DaysOfWeek = new() { s.StartAt.DayOfWeek };
    }

    // -------------------- helpers --------------------

    private static T Args<T>(PipeRequest r)
    {
        // A missing argument, a JSON null, and a value that deserializes to null all give the same
        // "invalid" response.
        if (r.Args is not { } a || a.ValueKind == JsonValueKind.Null) throw new ArgumentException("Missing request data.");
        return JsonSerializer.Deserialize<T>(a, PipeProtocol.Json) ?? throw new ArgumentException("Missing request data.");
    }

    private static T? OptionalArgs<T>(PipeRequest r) where T : class
    {
        // Missing or non-object arguments, such as an array or number, yield null so callers can
        // use defaults. Malformed JSON inside an object still throws and surfaces as "error".
        if (r.Args is not { } a || a.ValueKind != JsonValueKind.Object) return null;
        return JsonSerializer.Deserialize<T>(a, PipeProtocol.Json);
    }

    /// <summary>
    /// Serializing by the runtime type keeps every property of the actual object. A null result
    /// gives Ok true with no Data.
    /// </summary>
    private static PipeResponse Ok(object? data) => new() { Ok = true, Data = data is null ? null : JsonSerializer.SerializeToElement(data, data.GetType(), PipeProtocol.Json) };
}
