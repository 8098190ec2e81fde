/*
 * Exercises the upgrade of the service database. A database built by hand in an older layout is
 * opened through Database, which must report an upgrade, stamp the current schema version, fill in
 * package types from each package's JSON and add per-target item count columns. A second test has
 * Migration top up history from a per-user history.json, adding only jobs whose id the database
 * does not hold yet. Each test works in its own temporary folder, and connection pools are cleared
 * before that folder is deleted so no pooled handle keeps the file open.
 */
using AutoDeployKit.ServiceHost;
using Microsoft.Data.Sqlite;

namespace AutoDeployKit.Tests;

public class DatabaseUpgradeTests
{
    [Theory]
    [InlineData("1")]
    [InlineData(null)] // an unstamped database reads as version 1
    public void Version1Database_GetsJobTargetItemColumns_AndPackageTypeBackfill(string? stamped)
    {
        // CreateTempSubdirectory gives a uniquely named folder, so the two theory cases never
        // share a database file.
        var folder = Directory.CreateTempSubdirectory("adk-upgrade-").FullName;
        try
        {
            var path = Path.Combine(folder, "autodeploykit.db");
            // The old schema is written on a raw connection that is disposed before Database opens
            // the file. Its job_targets table has no item count columns, so the upgrade has to add
            // them.
            using (var c = new SqliteConnection("Data Source=" + path))
            {
                c.Open();
                Database.Exec(c, "CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT)");
                // In the null case this row is left out and the meta table stays empty.
                if (stamped is not null) Database.Exec(c, "INSERT INTO meta VALUES('schema_version', $v)", ("$v", stamped));
                Database.Exec(c, "CREATE TABLE packages(name TEXT PRIMARY KEY COLLATE NOCASE, folder TEXT NOT NULL DEFAULT '', package_type TEXT, package_path TEXT, json TEXT NOT NULL, updated_at TEXT)");
                // The package_type column stays NULL and only the JSON carries the type, in lower
                // camel case. The upgrade must fill the column from the JSON, because
                // PackageTypeOf is expected to return "PowerShell".
                Database.Exec(c, "INSERT INTO packages(name, json) VALUES('Tools', $j)", ("$j", """{"name":"Tools","packageType":"powerShell","packagePath":"\\\\srv\\tools.ps1"}"""));
                Database.Exec(c, @"CREATE TABLE job_targets(job_id TEXT NOT NULL, target TEXT NOT NULL COLLATE NOCASE, ord INTEGER NOT NULL DEFAULT 0,
  status TEXT NOT NULL, exit_code INTEGER NULL, message TEXT NOT NULL DEFAULT '', attempts INTEGER NOT NULL DEFAULT 0,
  next_retry_at TEXT, started_at TEXT, finished_at TEXT, log_path TEXT NOT NULL DEFAULT '', local_log TEXT,
  steps TEXT NOT NULL DEFAULT '', credential_profile_id INTEGER NULL, credential_label TEXT NOT NULL DEFAULT '', PRIMARY KEY(job_id, target))");
            }

            var db = new Database(path);
            // This returns false because the file already existed. UpgradedFromOlderSchema is what
            // shows that the upgrade actually ran.
            Assert.False(db.EnsureCreated());
            Assert.True(db.UpgradedFromOlderSchema);
            Assert.Equal(Database.SchemaVersion, db.SchemaVersionInDb());
            Assert.Equal("PowerShell", db.PackageTypeOf("Tools"));

            // Writing item counts shows the new columns exist: 3, 1 and 0 must come back unchanged
            // through GetJob.
            db.UpsertHistoryJob(new HistoryJob
            {
                Id = "j1", PackageName = "Tools", StartedAt = DateTime.Now, FinishedAt = DateTime.Now,
                Targets = { new HistoryTarget { Target = "pc1", Status = DeploymentStatus.Installed, ItemsDone = 3, ItemsSkipped = 1, ItemsFailed = 0 } },
            }, "test");
            var t = db.GetJob("j1")!.Targets!.Single();
            Assert.Equal((3, 1, 0), (t.ItemsDone, t.ItemsSkipped, t.ItemsFailed));

            // A second open of the file, now current, must not report another upgrade.
            var reopened = new Database(path);
            reopened.EnsureCreated();
            Assert.False(reopened.UpgradedFromOlderSchema);
        }
        finally
        {
            // Pooled SQLite connections keep the file open; clearing them first lets the folder
            // delete succeed.
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void UpgradeTopUp_AddsOnlyHistoryJobsNotYetInTheDatabase()
    {
        using var s = new TestService();
        // The history file sits in a profile path under the service folder, and the user folder's
        // name later shows up in RequestedBy.
        var profile = Directory.CreateDirectory(Path.Combine(s.Folder, "Users", "ann", "AppData", "Roaming", "AutoDeployKit")).FullName;
        File.WriteAllText(Path.Combine(profile, "history.json"), """
            {"format":"AutoDeployKit-History","version":1,"jobs":[
              {"id":"a","packageName":"7-Zip","startedAt":"2024-05-01T10:00:00","targets":[{"target":"pc1","status":"installed","finishedAt":"2024-05-01T10:05:00"}]},
              {"id":"b","packageName":"7-Zip","startedAt":"2024-05-02T10:00:00","finishedAt":"2024-05-02T10:09:00","targets":[{"target":"pc2","status":"failed"}]}]}
            """);
        // Job "a" is already in the database, so of the two jobs in the file only "b" is new.
        s.Db.UpsertHistoryJob(new HistoryJob { Id = "a", PackageName = "7-Zip", StartedAt = DateTime.Now }, "app");

        var migration = new Migration(s.Db);
        // The first pass adds only b. The second finds nothing new and adds zero, so repeating the
        // top-up is harmless.
        Assert.Equal(1, migration.TopUpHistory(new[] { profile }));
        Assert.Equal(0, migration.TopUpHistory(new[] { profile }));
        var b = s.Db.GetJob("b")!;
        // B's status comes out Failed, matching its failed target. RequestedBy records the user
        // folder, the source file and the upgrade that imported it.
        Assert.Equal(("Failed", @"ann (history.json, 2.1 upgrade)"), (b.Status, b.RequestedBy));
    }
}
