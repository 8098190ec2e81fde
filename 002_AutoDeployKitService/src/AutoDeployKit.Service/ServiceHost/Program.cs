/*
 * Main starts the service process. It reads the command-line flags, fixes the data location, then
 * opens the database and runs the 1.5 import or the history top-up before any listener exists. It
 * then registers the database, migration, job engine, request handler and pipe server with the
 * generic host and blocks in Run until shutdown. It returns 2 when the database cannot be opened,
 * 1 when the host fails, and 0 on a normal stop.
 */
using System;
using System.Linq;
using System.Security.Principal;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace AutoDeployKit.ServiceHost;

public static class Program
{
    /// <summary>--test-mode: logs to the console and falls back to a plain current-user pipe when the pipe ACL cannot be
    /// applied. Tests only.</summary>
    public static bool TestMode { get; private set; }

    public static int Main(string[] args)
    {
        // This must be set before the host starts, because PipeServer.Create reads it to decide
        // whether to fall back to an unsecured pipe.
        TestMode = args.Contains("--test-mode", StringComparer.OrdinalIgnoreCase);
        ServiceLog.EchoToConsole = args.Contains("--console", StringComparer.OrdinalIgnoreCase) || TestMode;

        int dataIndex = Array.FindIndex(args, a => a.Equals("--data", StringComparison.OrdinalIgnoreCase));
        // The value after "--data" becomes the data root. A trailing "--data" with nothing after
        // it is ignored.
        if (dataIndex >= 0 && dataIndex + 1 < args.Length) DataPaths.Override(args[dataIndex + 1]);

        // Paths are settled, including any override, before logging starts, so the log folder
        // follows the chosen data root.
        DataPaths.Ensure();
        ServiceLog.Init(DataPaths.LogFolder);
        ServiceLog.Info($"AutoDeployKit Service {RequestHandler.Version} starting as {(OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName)}{(WindowsServiceHelpers.IsWindowsService() ? " (Windows service)" : " (console)")}{(TestMode ? " [test mode]" : "")}.");

        // --- database + one-time 1.5 import before anything listens, so the first client sees the imported data ---
        var db = new Database(DataPaths.DatabasePath);
        bool created;
        try { created = db.EnsureCreated(); }
        catch (Exception ex)
        {
            ServiceLog.Error("Cannot open the database " + DataPaths.DatabasePath, ex);
            // This exit code is kept apart from the host failure (1) so a database problem can be
            // told apart.
            return 2;
        }
        ServiceLog.Info("Database: " + DataPaths.DatabasePath + (created ? " (new)" : "") + ".");

        var migration = new Migration(db);
        // The scan runs for a new database or when the marker setting is missing. Folders that
        // were already imported are still skipped inside ScanAllProfiles through WasMigrated.
        if (created || db.GetSetting("migration.initialScan") == null)
        {
            try
            {
                var imported = migration.ScanAllProfiles();
                ServiceLog.Info(imported.Count > 0
                    ? $"Imported AutoDeployKit 1.5 data from {imported.Count} profile(s)."
                    : "No AutoDeployKit 1.5 files found to import.");
            }
            catch (Exception ex) { ServiceLog.Error("1.5 migration scan failed", ex); }
            // The marker is written even when the scan threw, so a failed scan is not repeated on
            // the next start.
            db.SetSetting("migration.initialScan", Database.Now());
        }

        // --- a database crossed a schema version: add the 1.5 history jobs it does not hold yet ---
        if (db.UpgradedFromOlderSchema)
        {
            ServiceLog.Info($"Database upgraded to schema {Database.SchemaVersion} for AutoDeployKit {RequestHandler.Version}.");
            try
            {
                // This runs only on a schema upgrade, where a full re-import would duplicate
                // packages and lists.
                int topUp = migration.TopUpHistory();
                ServiceLog.Info(topUp > 0
                    ? $"history.json: added {topUp} job(s) that were not in the database yet."
                    : "history.json: every job is already in the database.");
            }
            catch (Exception ex) { ServiceLog.Error("history.json top-up failed", ex); }
        }

        // --- host (starts the pipe listener and the job engine through DI) ---
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = Array.Empty<string>(),
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceAccountManager.ServiceName);
        // Clearing the providers keeps framework messages out of any default sinks. Service
        // messages go through ServiceLog only.
        builder.Logging.ClearProviders(); // our own log file instead
        // The already-opened database and migration objects are registered as instances, so every
        // DI consumer shares them.
        builder.Services.AddSingleton(db);
        builder.Services.AddSingleton(migration);
        builder.Services.AddSingleton<JobEngine>();
        // The hosted service resolves the same singleton, so anything injecting JobEngine gets the
        // running instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<JobEngine>());

        builder.Services.AddSingleton<RequestHandler>();
        // Hosted services start in registration order, so the job engine is started before the
        // pipe starts taking requests.
        builder.Services.AddHostedService<PipeServer>();

        try
        {
            // Run blocks until the service or console host is asked to stop.
            builder.Build().Run();
        }
        catch (Exception ex)
        {
            ServiceLog.Error("Service host stopped with an error", ex);
            return 1;
        }

        ServiceLog.Info("AutoDeployKit Service stopped.");
        return 0;
    }
}
