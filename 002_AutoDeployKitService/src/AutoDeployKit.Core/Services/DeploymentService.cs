using System.ComponentModel;
using AutoDeployKit.Models;
using AutoDeployKit.Shared;

namespace AutoDeployKit.Services;

/// <summary>
/// The deployment engine: installs one package on one target. It checks the target answers, opens the admin share
/// and WMI, skips what is already installed, then copies files, applies registry entries or stages and runs an
/// installer, verifies the result, restarts the target when the package says so and saves the transcript. Callers run
/// it on a worker thread; it holds no state between runs, so one instance serves many targets at once.
/// </summary>
public sealed class DeploymentService
{
    /// <summary>How often the target is asked whether the installer has finished.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Working folder given to WMI when shutdown.exe is started on the target.
    /// </summary>
    private const string SystemFolder = @"C:\Windows\System32";

    private readonly string _localLogFolder;

    /// <summary>
    /// Creates the engine. <paramref name="localLogFolder"/> is where the local copies of the transcripts go;
    /// null uses %LOCALAPPDATA%\AutoDeployKit\Logs.
    /// </summary>
    public DeploymentService(string? localLogFolder = null)
    {
        _localLogFolder = localLogFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoDeployKit", "Logs");
    }

    /// <summary>
    /// Installs <paramref name="request"/>'s package on its target and returns what happened; errors end up in the
    /// result, not thrown. <paramref name="questionHandler"/> gets the target's name when an install asks for a
    /// restart (Prompt) and answers whether to restart it now.
    /// </summary>
    /// <param name="request">What to install where, and as whom.</param>
    /// <param name="questionHandler">Asked "restart &lt;target&gt; now?"; true restarts it.</param>
    /// <param name="log">Receives the transcript lines as they are written.</param>
    /// <param name="cancellationToken">Stops the run; an installer already started on the target keeps running.</param>
    /// <param name="progress">Receives Connecting, Copying and Installing.</param>
    public DeploymentResult Deploy(DeploymentRequest request, Func<string, bool> questionHandler,
        IProgress<string>? log = null, CancellationToken cancellationToken = default,
        IProgress<DeploymentPhase>? progress = null)
    {
        var logger = new DeploymentLogger(log);
        // The trimmed name is used everywhere after this, including the result and the local log
        // file name.
        var host = request.Target.Trim();
        var result = new DeploymentResult
        {
            Target = host,
            PackageName = string.IsNullOrWhiteSpace(request.PackageName)
                ? Path.GetFileName(SourceFile.Clean(request.PackagePath))
                : request.PackageName,
            StartedAt = DateTime.Now,
        };
        // Resolved before the try block so the finally block can save the transcript even when
        // connecting fails.
        var logPath = LogPathHelper.ResolveLogPath(request.LogFilePath, result.PackageName, result.StartedAt);
        result.LogFilePath = logPath;

        // Stays null for the local PC or when no explicit credential is given. UNC access then
        // runs with the current account's rights.
        NetworkShareConnection? share = null;
        // Becomes true only once WMI is connected. SaveTranscript does not try to write to a
        // target that never answered.
        var reachable = false;
        try
        {
            logger.Separator();
            logger.Info($"AutoDeployKit {AppVersion.Display}: {request.PackageType} package \"{result.PackageName}\" on {host}");
            logger.Info(request.PackageType == PackageType.Registry
                ? $"Registry entries: {request.RegistryEntries.Count}"
                : $"Source: {request.PackagePath}");
            logger.Info("Running as: " + (request.Credential is { IsEmpty: false } c
                ? c.UserName
                : $@"{Environment.UserDomainName}\{Environment.UserName} (the current account)"));
            logger.Separator();
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report(DeploymentPhase.Connecting);
            ConnectivityChecker.Verify(host, logger, cancellationToken);

            var local = TargetName.IsLocal(host);
            if (!local && request.Credential is { IsEmpty: false } credential)
                share = OpenAdminShare(host, credential, logger);

            // The local PC gets no credential, because WMI does not accept explicit credentials
            // for local connections.
            var wmi = ConnectWmi(host, local ? null : request.Credential, local, logger);
            reachable = true;

            // Runs only when both the flag and a check are set. The early return still goes
            // through finally, so a skipped run is logged and saved too.
            if (request.SkipIfInstalled && request.InstallCheck is { } skipCheck)
            {
                logger.Info($"Checking whether it is already installed: {skipCheck.Describe()} ...");
                var (found, detail) = InstallDetector.Check(wmi, skipCheck);
                logger.Info(detail);
                if (found)
                {
                    result.Status = DeploymentStatus.Skipped;
                    result.Message = detail;
                    return result;
                }
            }

            switch (request.PackageType)
            {
                case PackageType.FileCopy:
                    CopyFiles(request, result, wmi, host, logger, progress, cancellationToken);
                    break;
                case PackageType.Registry:
                    ApplyRegistry(request, result, wmi, logger, progress, cancellationToken);
                    break;
                default:
                    RunInstaller(request, result, wmi, host, logPath, logger, progress, cancellationToken);
                    break;
            }

            // Verification runs before the restart: a failed check turns the status to Failed, so
            // a Force restart is not triggered.
            VerifyInstall(request, result, wmi, logger);
            Restart(request, result, wmi, host, local, questionHandler, logger);
        }
        catch (DeploymentException ex)
        {
            result.Status = ex.Status;
            result.Message = ex.Message;
        }
        catch (OperationCanceledException)
        {
            result.Status = DeploymentStatus.Cancelled;
            result.Message = "Cancelled.";
        }
        catch (SourceReadException ex)
        {
            result.Status = DeploymentStatus.CopyFailed;
            result.Message = ex.Message;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException || AccessHints.IsAccessDeniedText(ex.Message))
        {
            result.Status = DeploymentStatus.ConnectionFailed;
            result.Message = AccessHints.ForAccessDenied(request.Credential?.UserName, host);
            logger.Info("ERROR: " + ex.Message);
        }
        catch (Exception ex)
        {
            result.Status = DeploymentStatus.Failed;
            result.Message = ex.Message;
        }
        finally
        {
            // Runs on every path, including the Skipped return and every caught error.
            result.FinishedAt = DateTime.Now;
            logger.Info($"Finished: {result.StatusText}" + (string.IsNullOrWhiteSpace(result.Message) ? "." : " - " + result.Message));
            SaveTranscript(result, logger, host, logPath, reachable);
            // Disposed only after the transcript is written, since writing to the target may need
            // this share session.
            share?.Dispose();
        }

        return result;
    }

    // ------------------------------------------------------------ connecting

    /// <summary>Opens the admin share session with the explicit credential, kept for the whole run.</summary>
    private static NetworkShareConnection OpenAdminShare(string host, RemoteCredential credential, DeploymentLogger logger)
    {
        var share = $@"\\{host}\C$";
        logger.Info($"Connecting to {share} as {credential.UserName} ...");
        try
        {
            return new NetworkShareConnection(share, credential.UserName, credential.Password);
        }
        catch (Win32Exception ex)
        {
            var code = ex.NativeErrorCode;
            // These native codes and access-denied texts get the operator hint. Other Win32 errors
            // keep their own message.
            var denied = code is 5 or 86 or 1326 || AccessHints.IsAccessDeniedText(ex.Message);
            throw new DeploymentException(DeploymentStatus.ConnectionFailed, denied
                ? $"{AccessHints.ForAccessDenied(credential.UserName, host)} (error {code})"
                : $"Could not connect to {share} as {credential.UserName}: {ex.Message} (error {code})");
        }
    }

    /// <summary>Opens the WMI session that reads the target and starts processes on it.</summary>
    private static WmiRemoteExecutor ConnectWmi(string host, RemoteCredential? credential, bool local, DeploymentLogger logger)
    {
        logger.Info(local ? "Connecting to WMI on this PC ..." : $"Connecting to WMI on {host} ...");
        var wmi = new WmiRemoteExecutor(host, credential, local);
        try
        {
            wmi.Connect();
        }
        catch (Exception ex) when (ex is not UnauthorizedAccessException && !AccessHints.IsAccessDeniedText(ex.Message))
        {
            throw new DeploymentException(DeploymentStatus.ConnectionFailed, $"WMI on {host} could not be reached: {ex.Message}");
        }
        logger.Info("WMI connected.");
        return wmi;
    }

    // ------------------------------------------------------------- packages

    /// <summary>File Copy: fills the destination from the target's environment and copies over the admin share.</summary>
    private static void CopyFiles(DeploymentRequest request, DeploymentResult result, WmiRemoteExecutor wmi,
        string host, DeploymentLogger logger, IProgress<DeploymentPhase>? progress, CancellationToken ct)
    {
        // Variables in the destination are filled from the target's environment, not this PC's.
        var destination = TargetPathExpander.Expand(request.DestinationPath, new TargetEnvironment(wmi).Lookup);
        if (!LogPathHelper.IsValidTargetPath(destination))
            throw new DeploymentException(DeploymentStatus.Failed,
                $@"The destination {destination} is not a full local path on the target, like C:\Tools.");

        var uncDestination = LogPathHelper.ToUncPath(host, destination);
        progress?.Report(DeploymentPhase.Copying);
        logger.Info($"Copying {request.PackagePath} to {destination} ({uncDestination}), overwrite: {request.OverwritePolicy} ...");

        var copy = FileCopier.Run(request.PackagePath, request.Recursive, uncDestination, request.OverwritePolicy, logger.Info, ct);
        result.ItemsDone = copy.Copied;
        result.ItemsSkipped = copy.Skipped;
        result.ItemsFailed = copy.Failed;
        result.Status = copy.Success ? DeploymentStatus.Installed : DeploymentStatus.Failed;
        result.Message = copy.Summary();
        logger.Info(result.Message);
    }

    /// <summary>Registry: applies the entries through StdRegProv on the target.</summary>
    private static void ApplyRegistry(DeploymentRequest request, DeploymentResult result, WmiRemoteExecutor wmi,
        DeploymentLogger logger, IProgress<DeploymentPhase>? progress, CancellationToken ct)
    {
        progress?.Report(DeploymentPhase.Installing);
        logger.Info($"Applying {request.RegistryEntries.Count} registry entr{(request.RegistryEntries.Count == 1 ? "y" : "ies")} ...");

        var applied = RegistryApplier.Apply(request.RegistryEntries, new WmiRegistryProvider(wmi), logger.Info, ct);
        result.ItemsDone = applied.Applied;
        result.ItemsSkipped = applied.Unchanged;
        result.ItemsFailed = applied.Failed;
        result.Status = applied.Success ? DeploymentStatus.Installed : DeploymentStatus.Failed;
        result.Message = applied.Summary();
        logger.Info(result.Message);
    }

    /// <summary>
    /// MSI, EXE, PowerShell and batch: stages the files and the runner in a folder of its own on the target,
    /// starts the runner through WMI and waits for the exit code it writes last.
    /// </summary>
    private static void RunInstaller(DeploymentRequest request, DeploymentResult result, WmiRemoteExecutor wmi,
        string host, string logPath, DeploymentLogger logger, IProgress<DeploymentPhase>? progress, CancellationToken ct)
    {
        // Timestamp plus the first 6 hex digits of a GUID, as in yyyyMMdd-HHmmss-a1b2c3. Runs on
        // the same target at the same second still get separate folders.
        var remoteDir = $@"{LogPathHelper.DefaultFolder}\{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}";
        var uncDir = LogPathHelper.ToUncPath(host, remoteDir);
        var job = RemoteCommandBuilder.Build(request, remoteDir, LogPathHelper.MsiLogPath(logPath));
        result.CommandLine = job.CommandLine;

        // Decides in finally whether the staging folder may be deleted: never while the runner
        // might still be using it.
        var runnerActive = false;
        try
        {
            // ---- Copying
            progress?.Report(DeploymentPhase.Copying);
            // A failure here is only logged. The install still runs, and a missing MSI log is
            // reported later.
            try
            {
                // msiexec does not create the folder of its /L*v log.
                Directory.CreateDirectory(LogPathHelper.ToUncPath(host, LogPathHelper.FolderOf(logPath)));
            }
            catch (Exception ex)
            {
                logger.Info($"The log folder {LogPathHelper.FolderOf(logPath)} could not be created on the target: {ex.Message}");
            }
            logger.Info($"Staging the package in {remoteDir} ...");
            try
            {
                Directory.CreateDirectory(uncDir);
                foreach (var (sourcePath, name) in job.Files)
                {
                    logger.Info($"Copying {sourcePath} ...");
                    SourceFile.CopyStreaming(sourcePath, $@"{uncDir}\{name}", pct => logger.Info($"{name}: {pct}%"), ct);
                }
                // The runner is written last, after all package files have been copied.
                File.WriteAllText($@"{uncDir}\{RemoteJob.BatchName}", job.BatchContent);
            }
            catch (SourceReadException ex)
            {
                throw new DeploymentException(DeploymentStatus.CopyFailed, ex.Message);
            }
            catch (IOException ex)
            {
                throw new DeploymentException(DeploymentStatus.CopyFailed, $"Copying to {uncDir} failed: {ex.Message}");
            }

            // ---- Installing
            ct.ThrowIfCancellationRequested();
            progress?.Report(DeploymentPhase.Installing);
            logger.Info("Command line: " + job.CommandLine);
            var processId = wmi.StartProcess($"cmd.exe /c \"{remoteDir}\\{RemoteJob.BatchName}\"", remoteDir);
            runnerActive = true;
            logger.Info($"Started on {host} (process {processId}). Waiting up to {request.TimeoutMinutes} minute(s) ...");

            var resultFile = $@"{uncDir}\{RemoteJob.ResultName}";
            var started = DateTime.Now;
            var deadline = started.AddMinutes(request.TimeoutMinutes);
            var lastMinute = 0;
            // The result file is the only completion signal. The runner writes it last, so its
            // presence means the exit code is final.
            while (!File.Exists(resultFile))
            {
                if (ct.IsCancellationRequested)
                    throw new DeploymentException(DeploymentStatus.Cancelled,
                        $"Cancelled while the installer was running on {host}; it may still finish there.");
                if (DateTime.Now > deadline)
                    throw new DeploymentException(DeploymentStatus.TimedOut,
                        $"The installer did not finish within {request.TimeoutMinutes} minute(s). It may still be running on {host} (process {processId}).");
                // A finished process alone is not enough. The file is checked again because it may
                // have appeared between the loop test and this check.
                if (!wmi.IsProcessRunning(processId))
                {
                    if (File.Exists(resultFile)) break;   // the runner wrote it just before it ended
                    // The runner is gone, so finally may remove the staging folder.
                    runnerActive = false;
                    ReadRemoteLog(job, result, host, logger);
                    throw new DeploymentException(DeploymentStatus.Failed,
                        $"The installer ended on {host} without recording an exit code ({RemoteJob.ResultName}); it may have been stopped, or the target restarted.");
                }

                // Progress is shown at most once per whole minute and only on screen, so the
                // transcript stays short.
                var minutes = (int)(DateTime.Now - started).TotalMinutes;
                if (minutes > lastMinute)
                {
                    lastMinute = minutes;
                    logger.ScreenOnly($"Still installing on {host} ({minutes} min) ...");
                }
                // Returns early when cancellation is requested, so a cancel is noticed without
                // waiting out the interval.
                ct.WaitHandle.WaitOne(PollInterval);
            }
            runnerActive = false;

            var text = File.ReadAllText(resultFile).Trim();
            // Text that is not an integer counts as Failed, not as success.
            if (!int.TryParse(text, out var exitCode))
                throw new DeploymentException(DeploymentStatus.Failed, $"{RemoteJob.ResultName} on {host} holds \"{text}\", not an exit code.");
            logger.Info($"The installer finished with exit code {exitCode}.");
            result.ApplyExitCode(exitCode);

            ReadRemoteLog(job, result, host, logger);
        }
        finally
        {
            // After a timeout or cancel the runner may still need its files, so the folder is
            // kept.
            if (runnerActive)
                logger.Info($"The staging folder {remoteDir} was left in place: the installer may still be running.");
            else
                RemoveStaging(uncDir, logger);
        }
    }

    /// <summary>Brings the installer's own log (msiexec's verbose log or the script's output) into the transcript.</summary>
    private static void ReadRemoteLog(RemoteJob job, DeploymentResult result, string host, DeploymentLogger logger)
    {
        // Returns silently when the job names no installer log.
        if (job.RemoteLogPath is null) return;

        var unc = LogPathHelper.ToUncPath(host, job.RemoteLogPath);
        try
        {
            if (!File.Exists(unc))
            {
                logger.Info($"The installer log {job.RemoteLogPath} was not found on the target.");
                return;
            }
            // MsiLogPath is set only when the MSI log actually exists on the target.
            if (job.LogIsMsi) result.MsiLogPath = job.RemoteLogPath;
            logger.Block(job.LogIsMsi ? "MSI LOG " + job.RemoteLogPath : "OUTPUT", File.ReadAllText(unc));
        }
        catch (Exception ex)
        {
            logger.Info($"The installer log {job.RemoteLogPath} could not be read: {ex.Message}");
        }
    }

    private static void RemoveStaging(string uncDir, DeploymentLogger logger)
    {
        try
        {
            if (Directory.Exists(uncDir)) Directory.Delete(uncDir, recursive: true);
        }
        catch (Exception ex)
        {
            logger.Info($"The staging folder {uncDir} could not be removed: {ex.Message}");
        }
    }

    // ---------------------------------------------------------- after install

    /// <summary>Post-install verification: after a successful install, is the software really there?</summary>
    private static void VerifyInstall(DeploymentRequest request, DeploymentResult result, WmiRemoteExecutor wmi, DeploymentLogger logger)
    {
        // Runs only after a successful install. A check that cannot run replaces only the message
        // and leaves the status unchanged.
        if (request.InstallCheck is not { } check || !result.IsSuccess) return;

        logger.Info($"Post-install verification: {check.Describe()} ...");
        try
        {
            var (found, detail) = InstallDetector.Check(wmi, check);
            logger.Info(detail);
            if (!found)
            {
                result.Status = DeploymentStatus.Failed;
                result.Message = $"The installer reported success but the post-install check did not find it: {detail}";
            }
        }
        catch (Exception ex)
        {
            result.Message = $"The post-install check could not run: {ex.Message}";
            logger.Info(result.Message);
        }
    }

    /// <summary>
    /// Restarts the target when the package says so: Force after any successful install, Prompt when the installer
    /// asked for it (3010) and the operator agrees. The PC the program runs on is never restarted.
    /// </summary>
    private static void Restart(DeploymentRequest request, DeploymentResult result, WmiRemoteExecutor wmi, string host,
        bool local, Func<string, bool> questionHandler, DeploymentLogger logger)
    {
        // Force restarts after both Installed and InstalledRebootRequired. Prompt restarts only
        // after InstalledRebootRequired.
        var wanted = request.RebootOption switch
        {
            RebootOption.Force => result.Status is DeploymentStatus.Installed or DeploymentStatus.InstalledRebootRequired,
            RebootOption.Prompt => result.Status == DeploymentStatus.InstalledRebootRequired,
            _ => false,
        };
        if (!wanted) return;

        // Even under Force, the local PC is only marked as needing a restart.
        if (local)
        {
            result.Status = DeploymentStatus.InstalledRebootRequired;
            result.Message = "Restart skipped - AutoDeployKit will not restart the PC it runs on. Restart it to finish.";
            logger.Info(result.Message);
            return;
        }

        if (request.RebootOption == RebootOption.Prompt)
        {
            logger.Info($"{host} needs a restart to finish the installation. Asking whether to restart it now ...");
            if (!questionHandler(host))
            {
                logger.Info("Restart declined: restart the target later to finish the installation.");
                return;
            }
        }

        try
        {
            // A few seconds' delay, so the transcript can still be written to the target.
            wmi.StartProcess("shutdown.exe /r /f /t 10 /c \"AutoDeployKit: restart to finish the installation\"", SystemFolder);
            // InstalledRebooting is set only once shutdown.exe has been started. A failure to
            // start it falls back to InstalledRebootRequired.
            result.Status = DeploymentStatus.InstalledRebooting;
            logger.Info($"{host} is restarting.");
        }
        catch (Exception ex)
        {
            result.Status = DeploymentStatus.InstalledRebootRequired;
            result.Message = $"The restart could not be started: {ex.Message}";
            logger.Info(result.Message);
        }
    }

    // ------------------------------------------------------------ transcript

    /// <summary>Writes the transcript to the log path on the target, and keeps a copy on this PC.</summary>
    private void SaveTranscript(DeploymentResult result, DeploymentLogger logger, string host, string logPath, bool reachable)
    {
        // An unreachable target gets only the warning, but the local copy below is still written.
        if (!reachable)
        {
            result.LogWarning = $"The log was not saved on {host}: the target could not be reached.";
        }
        else
        {
            var unc = LogPathHelper.ToUncPath(host, logPath);
            try
            {
                logger.Info($"Saving this log to {logPath} on {host}.");
                // Creates the log folder first, in case it does not exist on the target yet.
                Directory.CreateDirectory(LogPathHelper.ToUncPath(host, LogPathHelper.FolderOf(logPath)));
                File.WriteAllText(unc, logger.GetText());
                result.LogSavedOnTarget = true;
            }
            catch (Exception ex)
            {
                result.LogWarning = $"The log could not be saved on the target ({unc}): {ex.Message}";
                logger.Info(result.LogWarning);
            }
        }

        try
        {
            Directory.CreateDirectory(_localLogFolder);
            // The host name plus the log's file name: C:\Logs\pkg.log on PC1 becomes PC1-pkg.log,
            // so runs on many targets don't collide. A path without a backslash is used whole.
            var copy = Path.Combine(_localLogFolder, $"{host}-{logPath[(logPath.LastIndexOf('\\') + 1)..]}");
            File.WriteAllText(copy, logger.GetText());
            result.LocalLogCopyPath = copy;
        }
        catch (Exception ex)
        {
            // Appended to any target warning rather than replacing it.
            result.LogWarning = (result.LogWarning is null ? "" : result.LogWarning + " ")
                                + $"No copy of the log could be kept on this PC: {ex.Message}";
        }
    }
}
