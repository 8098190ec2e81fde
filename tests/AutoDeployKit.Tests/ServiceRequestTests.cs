/*
 * Drives the service through its request handler the way a client would. TestService builds a
 * Database on a temporary file, a JobEngine over it and a RequestHandler; Call serialises
 * arguments into a PipeRequest and blocks until the PipeResponse arrives. The tests run operations
 * by name and check both the data returned and the error codes invalid, not_found and
 * access_denied. Jobs run in the background, so SettledJob polls the database until the engine is
 * idle. Dispose clears the connection pools before deleting the folder.
 */
using System.Text.Json;
using AutoDeployKit.ServiceHost;
using AutoDeployKit.Shared;
using Microsoft.Data.Sqlite;

namespace AutoDeployKit.Tests;

/// <summary>The service as Program joins it: a Database on a temp file, Migration, JobEngine and RequestHandler.</summary>
internal sealed class TestService : IDisposable
{
    /// <summary>
    /// Both callers are identified, but only Admin is an administrator, which the default
    /// Administrators access mode needs for gated operations such as library.get.
    /// </summary>
    public static readonly CallerInfo Admin = new() { Name = @"PC\admin", Sid = "S-1-5-21-1-2-3-500", Sids = { "S-1-5-21-1-2-3-500" }, IsAdmin = true, Identified = true };
    public static readonly CallerInfo User = new() { Name = @"PC\user", Sid = "S-1-5-21-1-2-3-1001", Sids = { "S-1-5-21-1-2-3-1001" }, Identified = true };

    public readonly string Folder = Directory.CreateTempSubdirectory("adk-service-").FullName;
    public readonly Database Db;
    public readonly JobEngine Engine;
    public readonly RequestHandler Handler;

    /// <summary>
    /// EnsureCreated runs before the engine and handler are built, so both find the schema in
    /// place.
    /// </summary>
    public TestService()
    {
        Db = new Database(Path.Combine(Folder, "autodeploykit.db"));
        Db.EnsureCreated();
        Engine = new JobEngine(Db);
        Handler = new RequestHandler(Db, Engine, new Migration(Db));
    }

    /// <summary>
    /// Arguments are serialised with the protocol's JSON options using their runtime type, so every
    /// field of the passed object is sent. The async handler is waited on synchronously, and the
    /// caller defaults to Admin.
    /// </summary>
    public PipeResponse Call(string op, object? args = null, CallerInfo? caller = null) =>
        Handler.HandleAsync(new PipeRequest { Op = op, Args = args is null ? null : JsonSerializer.SerializeToElement(args, args.GetType(), PipeProtocol.Json) },
            caller ?? Admin).GetAwaiter().GetResult();

    /// <summary>
    /// When the call is refused, the test fails with the op name, code and error; otherwise Data is
    /// read back as T.
    /// </summary>
    public T Get<T>(string op, object? args = null)
    {
        var r = Call(op, args);
        Assert.True(r.Ok, $"{op}: {r.Code} {r.Error}");
        return r.Data!.Value.Deserialize<T>(PipeProtocol.Json)!;
    }

    /// <summary>
    /// Saves a library holding one MSI package and no folders; the schedules, runbooks and jobs in
    /// these tests refer to it by name.
    /// </summary>
    public void AddPackage(string name = "7-Zip") =>
        Db.SaveLibrary(new[] { new PackageEntry { Name = name, PackageType = PackageType.Msi, PackagePath = @"\\srv\share\7z.msi" } }, Array.Empty<string>());

    /// <summary>
    /// A daily schedule starting at 02:00 tomorrow, so it passes validation but never comes due
    /// during a test.
    /// </summary>
    public static ScheduleDto Schedule(string name = "Nightly", params string[] hosts) => new()
    {
        Name = name, ItemKind = JobItemKind.Package, ItemName = "7-Zip", Hosts = hosts.ToList(),
        Recurrence = ScheduleRecurrence.Daily, StartAt = DateTime.Today.AddDays(1).AddHours(2),
    };

    /// <summary>Waits until the engine has finished its pass over the job (nothing Queued or Running).</summary>
    public JobDto SettledJob(string id)
    {
        // Polls up to 300 times, 100 ms apart, about 30 seconds in all, before giving up.
        for (var i = 0; i < 300; i++)
        {
            var job = Db.GetJob(id)!;
            // A settled status alone is not enough; the engine must also have no running work.
            if (Engine.RunningCount == 0 && job.Status is not ("Queued" or "Running")) return job;
            Thread.Sleep(100);
        }
        throw new TimeoutException("The job did not settle: " + id);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        // An IOException from a file still held open is swallowed, so a cleanup failure never
        // fails the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public class ServiceRequestTests
{
    [Fact]
    public void Hello_AnswersEveryCaller_WhileOtherOpsPassTheAccessGate()
    {
        using var s = new TestService();
        // hello returns the handler's version and whether this caller may use the other
        // operations.
        var hello = s.Get<HelloResult>("hello");
        Assert.Equal(RequestHandler.Version, hello.ServiceVersion);
        Assert.True(hello.CallerAllowed);

        // An unidentified caller still gets a successful hello, with the refusal carried inside
        // the result rather than as an error code.
        var stranger = s.Call("hello", caller: new CallerInfo { Name = "(unknown)" });
        var denied = stranger.Data!.Value.Deserialize<HelloResult>(PipeProtocol.Json)!;
        Assert.True(stranger.Ok);
        Assert.False(denied.CallerAllowed);
        Assert.Contains("could not identify", denied.DeniedReason);

        // A plain user is stopped at the access gate with access_denied.
        Assert.Equal("access_denied", s.Call("library.get", caller: TestService.User).Code);
    }

    [Fact]
    public void Status_ReportsDatabaseAccountAndCounts()
    {
        using var s = new TestService();
        var status = s.Get<ServiceStatusDto>("status");
        Assert.Equal(s.Db.FilePath, status.DatabasePath);
        // The service account is only checked off Windows, where the test expects the current user
        // name.
        if (!OperatingSystem.IsWindows()) Assert.Equal(Environment.UserName, status.ServiceAccount);
        Assert.Equal(@"PC\admin", status.CallerName);
        Assert.Equal(AccessMode.Administrators, status.AccessMode);
        Assert.Equal(0, status.Schedules);
    }

    [Fact]
    public void Library_SaveThenGet()
    {
        using var s = new TestService();
        var saved = new LibraryPayload
        {
            Packages = { new PackageEntry { Name = "Chrome", Folder = "Browsers", PackageType = PackageType.Exe, PackagePath = @"\\srv\chrome.exe", Arguments = "/silent" } },
            Folders = { "Browsers", "Empty" },
        };
        // Folders come back even when empty, in the order they were saved.
        Assert.True(s.Call("library.save", saved).Ok);

        var back = s.Get<LibraryPayload>("library.get");
        var p = Assert.Single(back.Packages);
        Assert.Equal(("Chrome", PackageType.Exe, "/silent"), (p.Name, p.PackageType, p.Arguments));
        Assert.Equal(new[] { "Browsers", "Empty" }, back.Folders);
    }

    [Fact]
    public void Lists_SaveThenGet_TrimsAndDropsDuplicateHosts()
    {
        using var s = new TestService();
        // The name is trimmed. Hosts are trimmed, blanks are dropped and duplicates are removed
        // ignoring case, with the first spelling kept.
        Assert.True(s.Call("lists.save", new List<TargetListDto> { new() { Name = " Lab ", Hosts = { "pc1", " PC1 ", "pc2", "" } } }).Ok);

        var list = Assert.Single(s.Get<List<TargetListDto>>("lists.get"));
        Assert.Equal("Lab", list.Name);
        Assert.Equal(new[] { "pc1", "pc2" }, list.Hosts);
    }

    [Fact]
    public void History_UpsertListClear()
    {
        using var s = new TestService();
        var job = new HistoryJob
        {
            Id = "job-1", PackageName = "7-Zip", PackagePath = @"\\srv\7z.msi", StartedAt = DateTime.Now.AddMinutes(-5), FinishedAt = DateTime.Now, Concurrency = 2,
            Targets = { new HistoryTarget { Target = "pc1", Status = DeploymentStatus.Installed, ExitCode = 0, FinishedAt = DateTime.Now } },
        };
        Assert.True(s.Call("history.upsert", job).Ok);
        Assert.True(s.Call("history.upsert", job).Ok); // the same id again updates, never adds
        // A job with no id is refused as invalid.
        Assert.Equal("invalid", s.Call("history.upsert", new HistoryJob()).Code);

        var listed = Assert.Single(s.Get<List<HistoryJob>>("history.list"));
        // After two upserts of the same id the list holds one job, shown as Succeeded from the
        // Deploy Now source.
        Assert.Equal(("Succeeded", "Deploy Now", DeploymentStatus.Installed), (listed.State, listed.Source, listed.Targets.Single().Status));

        Assert.True(s.Call("history.clear").Ok);
        Assert.Empty(s.Get<List<HistoryJob>>("history.list"));
    }

    [Fact]
    public void Runbook_SaveListDelete_RefusedWhileAScheduleUsesIt()
    {
        using var s = new TestService();
        s.AddPackage();
        // The save returns the runbook with its id; a reboot wait of 500 minutes comes back
        // clamped to 240.
        var rb = s.Get<RunbookDto>("runbook.save", new RunbookDto
        {
            Name = "Setup", Steps = { new() { Kind = RunbookStepKind.Package, PackageName = "7-Zip" }, new() { Kind = RunbookStepKind.Reboot, RebootWaitMinutes = 500 } },
        });
        var listed = Assert.Single(s.Get<List<RunbookDto>>("runbooks.list"));
        Assert.Equal((rb.Id, "7-Zip", 240), (listed.Id, listed.Steps[0].PackageName, listed.Steps[1].RebootWaitMinutes));

        var sc = TestService.Schedule("Uses setup", "pc1");
        (sc.ItemKind, sc.ItemName) = (JobItemKind.Runbook, "Setup");
        Assert.True(s.Call("schedule.save", sc).Ok);
        // A runbook that a schedule uses cannot be deleted, and the error names that schedule.
        var refused = s.Call("runbook.delete", new IdRequest { Id = rb.Id });
        Assert.Equal("invalid", refused.Code);
        Assert.Contains("Uses setup", refused.Error);

        // Once the schedule is gone, the same delete succeeds.
        Assert.True(s.Call("schedule.delete", new IdRequest { Id = s.Db.GetSchedules().Single().Id }).Ok);
        Assert.True(s.Call("runbook.delete", new IdRequest { Id = rb.Id }).Ok);
        Assert.Empty(s.Get<List<RunbookDto>>("runbooks.list"));
    }

    [Theory]
    [InlineData(" ", "7-Zip", "Give the runbook a name.")]
    [InlineData("Setup", null, "Add at least one step.")]
    [InlineData("Setup", "Missing", "which is not in the library")]
    public void Runbook_Refusals(string name, string? package, string error)
    {
        using var s = new TestService();
        s.AddPackage();
        var rb = new RunbookDto { Name = name };
        if (package is not null) rb.Steps.Add(new RunbookStepDto { Kind = RunbookStepKind.Package, PackageName = package });

        // A blank name, an empty step list and a package missing from the library are each refused
        // as invalid.
        var r = s.Call("runbook.save", rb);
        Assert.Equal("invalid", r.Code);
        Assert.Contains(error, r.Error);
    }

    [Fact]
    public void Schedule_SaveComputesNextRun_ListDelete()
    {
        using var s = new TestService();
        s.AddPackage();
        var sc = TestService.Schedule("Nightly", " pc1 ", "PC1");
        // For a start in the future, NextRunAt is set to the start itself. Hosts are trimmed and
        // de-duplicated ignoring case.
        var saved = s.Get<ScheduleDto>("schedule.save", sc);

        Assert.Equal(sc.StartAt, saved.NextRunAt);
        Assert.Equal(new[] { "pc1" }, saved.Hosts);
        Assert.Equal(saved.Id, Assert.Single(s.Get<List<ScheduleDto>>("schedules.list")).Id);

        Assert.True(s.Call("schedule.delete", new IdRequest { Id = saved.Id }).Ok);
        Assert.Empty(s.Get<List<ScheduleDto>>("schedules.list"));
    }

    [Theory]
    [InlineData("duplicate", "already exists")]
    [InlineData("noTargets", "Pick at least one target list")]
    [InlineData("badHost", "Not a valid hostname or IPv4 address: bad_host!")]
    [InlineData("pastOnce", "one-time run is in the past")]
    public void Schedule_Refusals(string fault, string error)
    {
        using var s = new TestService();
        s.AddPackage();
        s.Get<ScheduleDto>("schedule.save", TestService.Schedule("Taken", "pc1"));
        // A schedule named Taken is saved first, so the duplicate case differs from it only in
        // letter case. The other cases use a fresh name, so each trips only its own fault.
        var sc = fault switch
        {
            "duplicate" => TestService.Schedule("TAKEN", "pc2"),
            "noTargets" => TestService.Schedule("Other"),
            "badHost" => TestService.Schedule("Other", "pc2", "bad_host!"),
            _ => TestService.Schedule("Other", "pc2"),
        };
        // A one-time schedule whose start was a day ago.
        if (fault == "pastOnce") (sc.Recurrence, sc.StartAt) = (ScheduleRecurrence.Once, DateTime.Now.AddDays(-1));

        var r = s.Call("schedule.save", sc);
        Assert.Equal("invalid", r.Code);
        Assert.Contains(error, r.Error);
    }

    [Fact]
    public void ScheduleRunNow_MakesAJobWithItsTargets_ThenJobOps()
    {
        using var s = new TestService();
        s.AddPackage();
        // The job's targets come from the saved list Lab as well as from the schedule's own host.
        Assert.True(s.Call("lists.save", new List<TargetListDto> { new() { Name = "Lab", Hosts = { "127.0.0.1" } } }).Ok);
        var sc = TestService.Schedule("Now", "localhost");
        sc.TargetLists.Add("Lab");
        var saved = s.Get<ScheduleDto>("schedule.save", sc);

        var jobId = s.Get<string>("schedule.runNow", new IdRequest { Id = saved.Id });
        var job = s.SettledJob(jobId);
        // Neither loopback target answers, so the job settles waiting for a retry instead of
        // failing.
        Assert.Equal(("RunNow", "Now", "WaitingRetry"), (job.Source, job.Name, job.Status));
        Assert.Equal(new[] { "127.0.0.1", "localhost" }, job.Targets!.Select(t => t.Target));
        Assert.Equal(jobId, Assert.Single(s.Get<List<ScheduleDto>>("schedules.list")).LastJobId);
        Assert.Equal(jobId, Assert.Single(s.Get<List<JobDto>>("jobs.list", new JobsQuery())).Id);

        // retryNow returns how many targets it queued again, and each then shows a second attempt.
        Assert.Equal(2, s.Get<int>("job.retryNow", new IdRequest { JobId = jobId }));
        Assert.All(s.SettledJob(jobId).Targets!, t => Assert.Equal(2, t.Attempts));

        // After cancel and acknowledge, the job reads Cancelled and acknowledged, and every target
        // reads Cancelled.
        Assert.True(s.Call("job.cancel", new IdRequest { JobId = jobId }).Ok);
        Assert.True(s.Call("jobs.acknowledge", new AcknowledgeRequest { JobIds = { jobId } }).Ok);
        var done = s.Get<JobDto>("job.get", new IdRequest { JobId = jobId });
        Assert.Equal(("Cancelled", true), (done.Status, done.Acknowledged));
        Assert.All(done.Targets!, t => Assert.Equal("Cancelled", t.Status));
        Assert.Equal("not_found", s.Call("job.get", new IdRequest { JobId = "nope" }).Code);
    }

    [Fact]
    public void Settings_SaveClampsThenGet()
    {
        using var s = new TestService();
        // Out-of-range settings are clamped rather than refused: the interval is raised to 1, the
        // expiry lowered to 720 hours, the job limit lowered to 16 and the history days raised to
        // 7.
        Assert.True(s.Call("settings.save", new ServiceSettingsDto { DefaultRetryIntervalMinutes = 0, DefaultRetryExpiryHours = 100000, MaxParallelJobs = 99, HistoryKeepDays = 1 }).Ok);

        var back = s.Get<ServiceSettingsDto>("settings.get");
        Assert.Equal((1, 720, 16, 7), (back.DefaultRetryIntervalMinutes, back.DefaultRetryExpiryHours, back.MaxParallelJobs, back.HistoryKeepDays));
    }

    [Fact]
    public void MigrateImport_Of15Files_AddsOnceOnly()
    {
        using var s = new TestService();
        // Library, target lists and history arrive as JSON text in the per-user file formats.
        var import = new MigrateImportRequest
        {
            Source = "upload",
            LibraryJson = """{"format":"AutoDeployKit-Library","version":3,"folders":["Tools"],"packages":[{"name":"7-Zip","folder":"Tools","packageType":"msi","packagePath":"\\\\srv\\7z.msi"}]}""",
            TargetListsJson = """{"format":"AutoDeployKit-TargetLists","version":1,"lists":[{"name":"Lab","hosts":["pc1","pc2"]}]}""",
            HistoryJson = """{"format":"AutoDeployKit-History","version":1,"jobs":[{"id":"old-1","packageName":"7-Zip","startedAt":"2024-05-01T10:00:00","targets":[{"target":"pc1","status":"installed","finishedAt":"2024-05-01T10:05:00"}]}]}""",
        };

        var first = s.Get<MigrateResult>("migrate.import", import);
        Assert.Equal((1, 1, 1, 1), (first.Packages, first.Folders, first.TargetLists, first.HistoryJobs));
        Assert.Equal(new[] { "pc1", "pc2" }, s.Get<List<TargetListDto>>("lists.get").Single().Hosts);
        Assert.Equal("Succeeded", s.Get<JobDto>("job.get", new IdRequest { JobId = "old-1" }).Status);

        // Importing the same files again adds nothing, yet both imports are recorded in the
        // settings' migration log.
        var again = s.Get<MigrateResult>("migrate.import", import);
        Assert.Equal((0, 0, 0, 0), (again.Packages, again.Folders, again.TargetLists, again.HistoryJobs));
        Assert.Equal(2, s.Get<ServiceSettingsDto>("settings.get").MigrationLog.Count);
    }

    [Fact]
    public void AccessGet_AndAnUnknownOp()
    {
        using var s = new TestService();
        // A fresh database defaults to Administrators access with no extra entries.
        var access = s.Get<AccessSettingsDto>("access.get");
        Assert.Equal(AccessMode.Administrators, access.Mode);
        Assert.Empty(access.Entries);

        // An unknown op comes back as invalid with the op's name in the error.
        var r = s.Call("no.such.op");
        Assert.Equal(("invalid", "Unknown operation \"no.such.op\"."), (r.Code, r.Error));
    }
}
