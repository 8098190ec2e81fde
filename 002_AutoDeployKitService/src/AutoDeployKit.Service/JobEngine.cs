using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoDeployKit.Models;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;
using Microsoft.Extensions.Hosting;

namespace AutoDeployKit.ServiceHost;

/// <summary>
/// The background engine: turns due schedules into jobs and runs jobs.
///
/// Everything the engine does is queue-shaped. A schedule (or "run now") creates
/// a job with one target row per host and a snapshot of the package or runbook
/// exactly as it was at that moment. From then on the
/// *database* is the source of truth: a target's state (Pending, Running,
/// WaitingRetry, Succeeded, Failed, Offline, Skipped) lives there, so the UI can
/// be closed, the PC restarted, or the service stopped without losing anything.
/// On start-up the engine requeues whatever was Running when it last died and
/// resumes the job.
/// </summary>
public sealed class JobEngine : BackgroundService
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// One DeploymentService instance is shared by all jobs and targets at the same time.
    /// </summary>
    private static readonly DeploymentService Engine = new();

    /// <summary>WinRM/WMI errors that mean "the machine is down", not "install failed".</summary>
    private static readonly System.Text.RegularExpressions.Regex NetworkErrors = new(
        @"\(error (53|64|67|121|1222|1231|1232|1722|1726)\)|RPC server is unavailable|network path was not found",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private readonly Database _db;
    private CancellationToken _stopping;

    /// <summary>jobId -> its cancellation source. A job is added here while it runs.</summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new();

    /// <summary>Caps how many jobs run at once; jobs queue up behind it.</summary>
    private SemaphoreSlim _jobSlots = new(4);

    private DateTime _lastPrune = DateTime.MinValue;

    public JobEngine(Database db) => _db = db;

    /// <summary>
    /// This count includes jobs that are still waiting for a job slot.
    /// </summary>
    public int RunningCount => _running.Count;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stopping = stoppingToken;
        // The job limit is read once here and clamped to 1..16, so a setting of 0 gives 1 and 50
        // gives 16. A change to "jobs.maxParallel" takes effect only when the service restarts.
        // Jobs started before this point use the field's default of 4.
        _jobSlots = new SemaphoreSlim(Math.Clamp(_db.GetIntSetting("jobs.maxParallel", 4), 1, 16));

        try
        {
            // This runs before JobsToResume. Targets left Running by a previous process are put
            // back into a runnable state first, so the resumed jobs pick them up again.
            _db.RecoverInterruptedTargets();

            // An enabled schedule without a next run time gets one, so an
            // imported schedule starts instead of sitting forever.
            foreach (var s in _db.GetSchedules().Where(s => s.Enabled && s.NextRunAt == null))
                _db.SetScheduleNext(s.Id, ScheduleMath.NextAfter(s, DateTime.Now));

            // Jobs that were running (or queued) when the engine last stopped.
            foreach (var id in _db.JobsToResume())
                StartJob(id);
        }
        catch (Exception ex) { ServiceLog.Error("Scheduler start-up failed", ex); }

        ServiceLog.Info("Scheduler started.");
        while (!stoppingToken.IsCancellationRequested)
        {
            try { Tick(DateTime.Now); }
            catch (Exception ex) { ServiceLog.Error("Scheduler tick failed", ex); }

            try { await Task.Delay(TickInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        // Service stopping: running jobs are told to stop.
        foreach (var cts in _running.Values) cts.Cancel();
        ServiceLog.Info("Scheduler stopped.");
    }

    // ---------------------------------------------------------------- ticking

    /// <summary>One scheduler pass: start due schedules, retry due targets, prune history.</summary>
    public void Tick(DateTime now)
    {
        foreach (var s in _db.DueSchedules(now))
        {
            // The next run time is computed before the overlap check, so a skipped occurrence
            // still moves the schedule forward.
            var next = ScheduleMath.NextAfter(s, now);

            // A schedule never has two copies of itself running (hourly over a
            // two-hour outage is one job, not twenty).
            if (s.LastJobId != null && _running.ContainsKey(s.LastJobId))
            {
                ServiceLog.Warn($"Schedule \"{s.Name}\": the previous run is still going, so this run was skipped.");
                _db.SetScheduleNext(s.Id, next);
                continue;
            }

            try
            {
                var id = CreateJob(s, "Schedule", "Scheduler");
                _db.MarkScheduleRan(s.Id, now, next, id);
                ServiceLog.Info($"Schedule \"{s.Name}\" started job {id}. Next run: {(next == null ? "none" : next.Value.ToString("g"))}.");
                StartJob(id);
            }
            catch (Exception ex)
            {
                ServiceLog.Error($"Schedule \"{s.Name}\" could not start", ex);
                // The schedule advances even when the job cannot be created, and its previous
                // LastJobId is kept. A broken schedule is therefore logged once per occurrence,
                // not on every 20-second tick.
                _db.MarkScheduleRan(s.Id, now, next, s.LastJobId ?? "");
            }
        }

        // Jobs with offline targets whose retry time has come.
        foreach (var jobId in _db.JobsWithDueRetries(now))
            if (!_running.ContainsKey(jobId)) StartJob(jobId);

        // _lastPrune is kept only in memory and starts at MinValue. The first tick after every
        // service start prunes immediately, then at most once every 12 hours.
        if (now - _lastPrune > TimeSpan.FromHours(12))
        {
            _lastPrune = now;
            var removed = _db.PruneHistory(_db.GetIntSetting("history.keepDays", 365));
            if (removed > 0) ServiceLog.Info($"Removed {removed} finished job(s) older than the history keep period.");
        }
    }

    // -------------------------------------------------------------- job start

    /// <summary>
    /// Build a job from a schedule and store it.
    /// The package or runbook is frozen into the job row at this point, so editing
    /// it later does not change what a job that has already started is doing.
    /// </summary>
    public string CreateJob(ScheduleDto s, string source, string requestedBy)
    {
        var snapshot = new JobSnapshot();
        var packagePath = "";

        if (s.ItemKind == JobItemKind.Package)
        {
            snapshot.Package = _db.FindPackage(s.ItemName)
                ?? throw new ArgumentException($"The package \"{s.ItemName}\" no longer exists.");
            packagePath = snapshot.Package.Summary;
        }
        else
        {
            var rb = _db.FindRunbook(s.ItemName)
                ?? throw new ArgumentException($"The runbook \"{s.ItemName}\" no longer exists.");
            if (rb.Steps.Count == 0) throw new ArgumentException($"The runbook \"{rb.Name}\" has no steps.");
            snapshot.Runbook = rb;

            foreach (var step in rb.Steps.Where(x => x.Kind == RunbookStepKind.Package))
            {
                var p = _db.FindPackage(step.PackageName ?? "")
                    ?? throw new ArgumentException($"Runbook \"{rb.Name}\" uses the package \"{step.PackageName}\", which no longer exists.");
                snapshot.RunbookPackages[p.Name] = p;
            }
        }

        var profiles = _db.GetProfiles().ToDictionary(p => p.Id);

        // ---- resolve the target list
        var targets = new List<JobTargetRecord>();
        // Host names are deduplicated case-insensitively, and the first occurrence wins. Lists are
        // added before directly typed hosts. A host that is both in a list and typed in keeps the
        // list's profile: with "PC1" in a list and "pc1" typed in, one target "PC1" is created.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string host, long? listProfile)
        {
            host = host.Trim();
            // Blank or whitespace-only entries are dropped after trimming.
            if (host.Length == 0 || !seen.Add(host)) return;

            // How this host will be authenticated, decided now and recorded, so
            // the audit trail says exactly which identity was used.
            var pid = s.CredentialMode switch
            {
                CredentialMode.ServiceAccount => null,
                CredentialMode.Profile => s.CredentialProfileId,
                _ => listProfile,
            };

            targets.Add(new JobTargetRecord
            {
                Target = host,
                CredentialProfileId = pid,
                CredentialLabel = ProfileLabel(pid, profiles),
            });
        }

        var allLists = _db.GetTargetLists();
        foreach (var name in s.TargetLists)
        {
            var list = allLists.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (list == null) { ServiceLog.Warn($"Schedule \"{s.Name}\": target list \"{name}\" no longer exists."); continue; }
            foreach (var t in list.Hosts)
                Add(t, list.CredentialProfileId);
        }
        foreach (var t in s.Hosts)
            Add(t, null);

        // This is checked after deduplication and after missing lists have been skipped.
        if (targets.Count == 0) throw new ArgumentException("The job has no targets (the target lists are empty or missing).");

        // A profile mode that points at nothing would fail every single target,
        // so refuse up front.
        if (s.CredentialMode == CredentialMode.Profile &&
            (s.CredentialProfileId == null || !profiles.ContainsKey(s.CredentialProfileId.Value)))
            throw new ArgumentException("Pick a credential profile for this job.");

        var now = DateTime.Now;
        var job = new JobRecord
        {
            Id = $"{now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}",
            Source = source,
            ScheduleId = s.Id > 0 ? s.Id : null,
            Name = s.Name,
            ItemKind = s.ItemKind,
            ItemName = s.ItemName,
            PackagePath = packagePath,
            CreatedAt = now,
            Concurrency = Math.Clamp(s.Concurrency, 1, 32),
            CredentialMode = s.CredentialMode,
            CredentialProfileId = s.CredentialMode == CredentialMode.Profile ? s.CredentialProfileId : null,
            CredentialLabel = s.CredentialMode switch
            {
                CredentialMode.ServiceAccount => "Service account",
                CredentialMode.Profile => ProfileLabel(s.CredentialProfileId, profiles),
                _ => "Target list default",
            },
            RequestedBy = requestedBy,
            RetryOffline = s.RetryOffline,
            RetryIntervalMinutes = Math.Clamp(s.RetryIntervalMinutes, 1, 1440),
            RetryExpiresAt = s.RetryOffline ? now.AddHours(Math.Clamp(s.RetryExpiryHours, 1, 720)) : null,
            Snapshot = snapshot,
        };

        _db.CreateJob(job, targets);
        return job.Id;
    }

    /// <summary>Run a job in the background, if it is not already running.</summary>
    public void StartJob(string jobId)
    {
        // The source is linked to the service's stopping token, so stopping the service also
        // cancels each job. If TryAdd fails, the job is already running; the extra source is
        // disposed and no second run starts.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
        if (!_running.TryAdd(jobId, cts)) { cts.Dispose(); return; }

        _ = Task.Run(async () =>
        {
            try { await RunJobAsync(jobId, cts.Token); }
            catch (Exception ex) { ServiceLog.Error($"Job {jobId} failed", ex); }
            finally { _running.TryRemove(jobId, out _); cts.Dispose(); }
        });
    }

    /// <summary>User asked to cancel. Finished targets stay Succeeded.</summary>
    public void Cancel(string jobId)
    {
        _db.CancelJob(jobId);
        if (_running.TryGetValue(jobId, out var cts)) cts.Cancel();
    }

    // ---------------------------------------------------------------- running

    private async Task RunJobAsync(string jobId, CancellationToken ct)
    {
        // If the job is cancelled while queued here, the exception is thrown before the try. No
        // slot is released because none was taken, and StartJob logs the cancellation as an error.
        await _jobSlots.WaitAsync(ct);
        try
        {
            var job = _db.GetJobRecord(jobId);
            if (job == null || job.Status == "Cancelled") return;

            var now = DateTime.Now;
            // A WaitingRetry target with no NextRetryAt counts as due now. Targets whose retry
            // time is still ahead stay for a later pass.
            var todo = _db.GetJobTargetRecords(jobId).Where(t =>
                t.Status == "Pending" || (t.Status == "WaitingRetry" && (t.NextRetryAt ?? now) <= now)).ToList();
            // The job status is still recomputed when nothing is left to run, so a job resumed
            // with only finished targets settles to its final state.
            if (todo.Count == 0) { _db.RecomputeJobStatus(jobId); return; }

            _db.SetJobStatus(jobId, "Running", started: true);
            ServiceLog.Info($"Job {jobId} \"{job.Name}\": {todo.Count} target(s), {job.Concurrency} at a time, credentials: {job.CredentialLabel}.");

            // One target per concurrency slot. Every target gets its own
            // credential, resolved from the profile recorded in the target row.
            using var gate = new SemaphoreSlim(Math.Clamp(job.Concurrency, 1, 32));
            // ToList starts every target task at once, and the gate admits Concurrency of them at
            // a time. If the job is cancelled while a task waits at the gate, that target is never
            // run and keeps its stored state.
            var tasks = todo.Select(async t =>
            {
                await gate.WaitAsync(ct);
                // RunTarget blocks on network calls and waits, so it runs on the thread pool
                // rather than holding up the job loop.
                try { await Task.Run(() => RunTarget(job, t, ct)); }
                finally { gate.Release(); }
            }).ToList();

            // Cancellation is swallowed so the job status below is still recomputed from the
            // target rows.
            try { await Task.WhenAll(tasks); }
            catch (OperationCanceledException) { }

            var status = _db.RecomputeJobStatus(jobId);
            ServiceLog.Info($"Job {jobId} \"{job.Name}\": {status}.");
        }
        finally
        {
            _jobSlots.Release();
        }
    }

    /// <summary>Install the job's package (or run its runbook) on one target.</summary>
    private void RunTarget(JobRecord job, JobTargetRecord target, CancellationToken ct)
    {
        var host = target.Target;
        // Attempts comes from the stored row, so the attempt count continues across service
        // restarts and retries.
        var attempt = target.Attempts + 1;
        _db.SetTargetRunning(job.Id, host, attempt);

        RemoteCredential? credential = null;
        try
        {
            // A broken profile is the operator's fault and retrying will not
            // fix it - fail the target instead of going offline.
            if (target.CredentialProfileId is long pid)
            {
                var secret = _db.GetProfileSecret(pid);
                if (secret == null) { Fail(job, host, "The credential profile for this target was deleted."); return; }
                if (!CredentialVault.CanDecrypt(secret.Value.Secret, secret.Value.ProtectedBy, out var why))
                { Fail(job, host, $"Credential profile \"{secret.Value.Name}\" cannot be used: {why}"); return; }

                credential = CredentialVault.Open(secret.Value.UserName, secret.Value.Secret);
            }

            // Reachability first: unreachable vs access denied.
            var readiness = TargetTester.TestAsync(host, null, false, ct).GetAwaiter().GetResult();
            if (readiness.Overall == TargetReadyStatus.Unreachable)
            {
                HandleOffline(job, host, attempt, readiness.Message);
                return;
            }

            if (job.ItemKind == JobItemKind.Package)
            {
                var package = job.Snapshot.Package!;

                var result = Deploy(package, host, credential, ct);

                // The whole install failed because the machine stopped answering.
                if (IsNetworkFailure(result))
                {
                    HandleOffline(job, host, attempt, result.Message);
                    return;
                }

                var msg = result.IsSuccess && result.ItemsDone is null ? result.StatusText : result.Message;
                // Service jobs never answer questions (see Deploy), so a Prompt reboot would never
                // be asked. The message tells the operator instead.
                if (result.Status == DeploymentStatus.InstalledRebootRequired && package.RebootOption == RebootOption.Prompt)
                    msg = "Installed - reboot required (service jobs never ask; schedule a reboot or use a runbook reboot step).";

                // Local account: say what to do, instead of the bare access-denied text.
                if (credential != null && !result.IsSuccess &&
                    AccessHints.IsAccessDeniedText(result.Message) && AccessHints.LooksLikeLocalAccount(credential.UserName, host))
                    msg = AccessHints.ForAccessDenied(credential.UserName, host);

                _db.SetTargetResult(job.Id, host, result.Status.ToString(),
                    result.ExitCode, msg, null, result.LogFilePath, result.LocalLogCopyPath, null, true,
                    result.ItemsDone, result.ItemsSkipped, result.ItemsFailed);
            }
            else
            {
                var offline = RunRunbook(job, host, credential, ct);
                // RunRunbook writes its own final result. Only an offline outcome is handled here.
                if (offline != null) HandleOffline(job, host, attempt, offline);
            }
        }
        catch (OperationCanceledException)
        {
            _db.SetTargetResult(job.Id, host, "Cancelled", null, "Cancelled.", null, null, null, null, true);
        }
        catch (Exception ex)
        {
            Fail(job, host, ex.Message);
        }
        finally
        {
            credential?.Dispose();
        }
    }

    private void Fail(JobRecord job, string host, string message) =>
        _db.SetTargetResult(job.Id, host, "Failed", null, message, null, null, null, null, true);

    /// <summary>
    /// The host did not respond. Decide between "Offline" for good and another
    /// try. Erroring the whole job for that would defeat the point of it.
    /// </summary>
    private void HandleOffline(JobRecord job, string host, int attempt, string why)
    {
        var now = DateTime.Now;
        // Worked example: a 30-minute interval with an expiry at 14:00, and a host found offline
        // at 13:40. The next try would be at 14:10, after the window, so the target goes Offline
        // now instead of waiting for a retry that could not run.
        var nextRetry = now.AddMinutes(Math.Max(1, job.RetryIntervalMinutes));
        // A null expiry means retries continue with no end.
        var stillInWindow = job.RetryOffline && (job.RetryExpiresAt == null || nextRetry <= job.RetryExpiresAt);

        if (stillInWindow)
        {
            _db.SetTargetResult(job.Id, host, "WaitingRetry", null,
                $"Offline (attempt {attempt}): {why} Retrying every {job.RetryIntervalMinutes} min until {job.RetryExpiresAt:g}.",
                nextRetry, null, null, null, finished: false);
            return;
        }

        var reason = job.RetryOffline
            ? $"Offline: {why} The retry window ended after {attempt} attempt(s)."
            : "Offline: " + why;
        _db.SetTargetResult(job.Id, host, "Offline", null, reason, null, null, null, null, true);
    }

    // ------------------------------------------------------- one package run

    /// <summary>Install one package on one host.</summary>
    private static DeploymentResult Deploy(PackageEntry p, string host, RemoteCredential? credential, CancellationToken ct)
    {
        var request = new DeploymentRequest
        {
            Target = host,
            PackageType = p.PackageType,
            PackagePath = p.PackagePath,
            TransformPath = p.TransformPath,
            PatchPath = p.PatchPath,
            Arguments = p.Arguments,
            RebootOption = p.RebootOption,
            TimeoutMinutes = p.TimeoutMinutes,
            SkipIfInstalled = p.SkipIfInstalled,
            InstallCheck = p.InstallCheck,
            PackageName = p.IsDirectType ? p.Name : null,
            DestinationPath = p.DestinationPath,
            Recursive = p.Recursive,
            OverwritePolicy = p.OverwritePolicy,
            RegistryEntries = p.RegistryEntries.Select(e => e.Clone()).ToList(),
            LogFilePath = LogPathHelper.DefaultLogPath(p.LogBaseName, DateTime.Now),
            Credential = credential,
        };

        // questionHandler always returns false: never ask.
        return Engine.Deploy(request, _ => false, cancellationToken: ct);
    }

    /// <summary>
    /// True when the whole install failed because the machine stopped
    /// answering - as opposed to one item failing while the host is
    /// still reachable.
    /// </summary>
    public static bool IsNetworkFailure(DeploymentResult r) =>
        r.Status == DeploymentStatus.ConnectionFailed && NetworkErrors.IsMatch(r.Message ?? "");

    // -------------------------------------------------------- one runbook run

    /// <summary>
    /// Run a runbook's steps in order on one host. Returns a message when the
    /// host went offline (so the target can be retried), or null when the
    /// runbook finished either way.
    /// </summary>
    private string? RunRunbook(JobRecord job, string host, RemoteCredential? credential, CancellationToken ct)
    {
        var rb = job.Snapshot.Runbook!;
        int? exitCode = null;
        string? logFile = null, localCopy = null;
        var lines = new List<string>();
        var anyFailed = false;
        int? stoppedAt = null;

        for (var i = 0; i < rb.Steps.Count; i++)
        {
            // Cancellation is checked only between steps; a step already running finishes or is
            // cancelled through its own token.
            ct.ThrowIfCancellationRequested();
            var step = rb.Steps[i];
            var stepLabel = step.Kind == RunbookStepKind.Reboot ? "Reboot and wait" : (step.PackageName ?? "?");

            // After a stop-on-error failure, the remaining steps are still listed as "not run" so
            // the step log shows the whole runbook.
            if (stoppedAt != null)
            {
                lines.Add($"{i + 1}. {stepLabel}: not run");
                continue;
            }

            bool ok;
            if (step.Kind == RunbookStepKind.Package)
            {
                if (!job.Snapshot.RunbookPackages.TryGetValue(step.PackageName ?? "", out var package))
                {
                    ok = false;
                    lines.Add($"{i + 1}. {stepLabel}: failed - package not found");
                }
                else
                {
                    // Boot time before a forced-reboot install, to detect the restart.
                    var bootBefore = package.RebootOption == RebootOption.Force ? LastBoot(host, credential) : null;

                    var result = Deploy(package, host, credential, ct);
                    // Only a network failure on the first step makes the target retryable. Later
                    // steps have already changed the host, so a network failure there counts as a
                    // failed step.
                    if (i == 0 && IsNetworkFailure(result)) return result.Message;   // nothing done yet: retry later

                    ok = result.IsSuccess;
                    logFile = result.LogFilePath;
                    // The log copy and exit code keep the last non-null value across steps.
                    localCopy = result.LocalLogCopyPath ?? localCopy;
                    exitCode = result.ExitCode ?? exitCode;

                    lines.Add($"{i + 1}. {package.Name}: {result.StatusText}" + (ok ? (result.ItemsDone is null ? "" : " - " + result.Message) : " - " + result.Message));

                    if (ok && result.Status == DeploymentStatus.InstalledRebooting)
                    {
                        var restart = WaitForRestart(host, credential, bootBefore, step.RebootWaitMinutes, ct);
                        lines.Add("   restart: " + restart.message);
                        ok = restart.back;
                    }
                }
            }
            else
            {
                var reboot = RebootAndWait(host, credential, step.RebootWaitMinutes, ct);
                ok = reboot.back;
                lines.Add($"{i + 1}. Reboot and wait: {reboot.message}");
            }

            if (!ok)
            {
                anyFailed = true;
                // stoppedAt is 1-based, matching the numbers in the step lines.
                if (step.StopOnError) stoppedAt = i + 1;
            }

            // Progress is saved after every step with finished false, so the UI shows the step log
            // while the runbook is still running.
            _db.SetTargetResult(job.Id, host, "Running", exitCode,
                $"Step {i + 1} of {rb.Steps.Count} done.", null, logFile, localCopy, string.Join("\n", lines), false);
        }

        var message = anyFailed
            ? (stoppedAt != null
                ? $"Stopped at step {stoppedAt} (stop on error). {lines.FirstOrDefault(l => l.StartsWith($"{stoppedAt}.")) ?? ""}"
                : "Finished, but one or more steps failed (continue on error).")
            : $"All {rb.Steps.Count} step(s) succeeded.";

        _db.SetTargetResult(job.Id, host, anyFailed ? "Failed" : "Succeeded", exitCode,
            message, null, logFile, localCopy, string.Join("\n", lines), true);
        return null;
    }

    /// <summary>
    /// Restart a host over WMI and wait for it to come back. Used by a
    /// runbook's reboot step.
    /// </summary>
    private (bool back, string message) RebootAndWait(string host, RemoteCredential? credential, int waitMinutes, CancellationToken ct)
    {
        if (TargetName.IsLocal(host))
            return (false, "skipped - AutoDeployKit will not restart the PC it runs on");

        // The boot time is read before the restart, so WaitForRestart can require a newer one.
        var bootBefore = LastBoot(host, credential);
        try
        {
            var scope = Scope(host, credential);
            scope.Connect();
            using var process = new System.Management.ManagementClass(scope, new System.Management.ManagementPath("Win32_Process"), null);
            using var inParams = process.GetMethodParameters("Create");
            // /f closes running programs and /t 0 restarts immediately, so the host does not wait
            // for a logged-on user.
            inParams["CommandLine"] = "shutdown.exe /r /f /t 0 /c \"AutoDeployKit runbook: restart step\"";
            inParams["CurrentDirectory"] = @"C:\Windows\System32";
            using var outParams = process.InvokeMethod("Create", inParams, null);
            // Win32_Process.Create returns 0 when the process was started.
            if (Convert.ToUInt32(outParams["ReturnValue"]) != 0)
                return (false, $"failed - could not start shutdown.exe (WMI return code {outParams["ReturnValue"]})");
        }
        catch (Exception ex)
        {
            return (false, "failed - " + (AccessHints.IsAccessDeniedText(ex.Message)
                ? AccessHints.ForAccessDenied(credential?.UserName, host)
                : ex.Message));
        }

        return WaitForRestart(host, credential, bootBefore, waitMinutes, ct);
    }

    /// <summary>
    /// Wait until the host is back online after a reboot. "Back" means it
    /// answered, is no longer claiming the old boot time, and is accepting
    /// connections again (the restart may not be done installing services yet).
    /// </summary>
    private static (bool back, string message) WaitForRestart(string host, RemoteCredential? credential,
        DateTime? bootBefore, int waitMinutes, CancellationToken ct)
    {
        var started = DateTime.Now;
        var limit = started.AddMinutes(Math.Clamp(waitMinutes, 1, 240));

        var wentDown = false;
        // This wait ends early on cancellation, and the loop's check then throws.
        ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(20));   // give shutdown.exe time to take effect

        while (DateTime.Now < limit)
        {
            ct.ThrowIfCancellationRequested();

            // The host counts as up only when both ports accept connections. Either port closed is
            // treated as being down.
            if (!(PortOpen(host, 445) && PortOpen(host, 135))) { wentDown = true; }
            else
            {
                var boot = LastBoot(host, credential);
                // When the old boot time is known, a strictly later boot time is required. When it
                // is unknown, the host must first have been seen down. A host that restarts
                // entirely within the first 20 seconds is then never seen down, and the wait runs
                // until the limit.
                if ((bootBefore == null ? wentDown : boot != null && bootBefore != null && boot > bootBefore))
                {
                    ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(30));   // let services settle
                    return (true, $"back online after {(int)(DateTime.Now - started).TotalMinutes} min");
                }
            }
            ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(15));
        }

        return (false, $"failed - not back within {waitMinutes} min");
    }

    private static DateTime? LastBoot(string host, RemoteCredential? credential)
    {
        try
        {
            var scope = Scope(host, credential);
            scope.Connect();
            using var q = new System.Management.ManagementObjectSearcher(scope,
                new System.Management.ObjectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem"));
            using var results = q.Get();
            foreach (System.Management.ManagementObject o in results)
                using (o)
                    return System.Management.ManagementDateTimeConverter.ToDateTime(o["LastBootUpTime"].ToString());
        }
        catch { /* unreachable right now - callers poll, so just say "unknown" */ }
        return null;
    }

    private static System.Management.ManagementScope Scope(string host, RemoteCredential? credential)
    {
        var options = new System.Management.ConnectionOptions
        {
            Impersonation = System.Management.ImpersonationLevel.Impersonate,
            Authentication = System.Management.AuthenticationLevel.PacketPrivacy,
            EnablePrivileges = true,
            Timeout = TimeSpan.FromSeconds(20),
        };
        // Credentials are set only for remote hosts. WMI does not accept explicit credentials on a
        // local connection, and the local connection uses the service's identity.
        var local = TargetName.IsLocal(host);
        if (!local && credential != null && !credential.IsEmpty)
        {
            options.Username = credential.UserName;
            options.SecurePassword = credential.Password;
        }
        return new System.Management.ManagementScope(@"\\" + (local ? "." : host) + @"\root\cimv2", options);
    }

    private static bool PortOpen(string host, int port)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            // Each probe is capped at 2 seconds, and a probe that has not finished counts as
            // closed.
            return client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(2)) && client.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// A null ID or a profile that no longer exists is labelled as the service account.
    /// </summary>
    private static string ProfileLabel(long? id, Dictionary<long, CredentialProfileDto> profiles) =>
        id != null && profiles.TryGetValue(id.Value, out var p) ? $"Profile: {p.Name} ({p.UserName})" : "Service account";
}
