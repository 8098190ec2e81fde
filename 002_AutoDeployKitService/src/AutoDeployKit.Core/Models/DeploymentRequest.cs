namespace AutoDeployKit.Models;

public sealed class DeploymentRequest
{
    /// <summary>The target machine.</summary>
    public string Target { get; set; } = "";
    /// <summary>What the work is called, for the list and the history.</summary>
    public string? PackageName { get; set; }
    public PackageType PackageType { get; set; } = PackageType.Msi;
    /// <summary>The single artifact chosen by the administrator.</summary>
    public string PackagePath { get; set; } = "";
    public string? TransformPath { get; set; }
    public string? PatchPath { get; set; }
    public string Arguments { get; set; } = "";
    public RebootOption RebootOption { get; set; }
    public string LogFilePath { get; set; } = "";
    public int TimeoutMinutes { get; set; } = 60;
    public bool SkipIfInstalled { get; set; }
    public InstallCheck? InstallCheck { get; set; }

    /// <summary>Target folder for a copy.</summary>
    public string DestinationPath { get; set; } = "";
    /// <summary>Whether a folder is copied with everything under it.</summary>
    public bool Recursive { get; set; } = true;
    /// <summary>What to do when the destination already holds a different file.</summary>
    public OverwritePolicy OverwritePolicy { get; set; }

    /// <summary>The ordered hive/key/value/action statements of a registry package.</summary>
    public List<RegistryEntry> RegistryEntries { get; set; } = [];

    /// <summary>
    /// Who the job runs as on the target; null uses the current user's token.
    /// </summary>
    public RemoteCredential? Credential { get; set; }
}

/// <summary>
/// Status starts as Failed, so a result that is never given an outcome reads as failed rather than
/// as a success. StartedAt is stamped when the object is built.
/// </summary>
public sealed class DeploymentResult
{
    public string Target { get; set; } = "";
    public string PackageName { get; set; } = "";
    public string CommandLine { get; set; } = "";
    public DateTime StartedAt { get; set; } = DateTime.Now;
    public DateTime? FinishedAt { get; set; }
    public int? ExitCode { get; set; }
    public DeploymentStatus Status { get; set; } = DeploymentStatus.Failed;
    public string Message { get; set; } = "";
    public string LogFilePath { get; set; } = "";

    /// <summary>Where the installer actually wrote its log on the target.</summary>
    public string? MsiLogPath { get; set; }

    /// <summary>True when the log was saved on the target.</summary>
    public bool LogSavedOnTarget { get; set; }

    /// <summary>Explains why the log could not be saved as expected.</summary>
    public string? LogWarning { get; set; }

    /// <summary>Local path the target log was fetched to, or null when none could be saved.</summary>
    public string? LocalLogCopyPath { get; set; }

    /// <summary>Registry packages: how many statements were applied / already in place / failed.</summary>
    public int? ItemsDone { get; set; }
    public int? ItemsSkipped { get; set; }
    public int? ItemsFailed { get; set; }

    /// <summary>
    /// Skipped and both reboot states count as success, not only Installed.
    /// </summary>
    public bool IsSuccess => Status is DeploymentStatus.Installed
                                    or DeploymentStatus.Skipped
                                    or DeploymentStatus.InstalledRebootRequired
                                    or DeploymentStatus.InstalledRebooting;

    /// <summary>
    /// Installed reads "Completed" when ItemsDone is set, which marks a registry package rather
    /// than an installer.
    /// </summary>
    public string StatusText => Status switch
    {
        DeploymentStatus.Installed => ItemsDone is not null ? "Completed" : "Installed",
        DeploymentStatus.Skipped => "Skipped - already installed",
        DeploymentStatus.InstalledRebootRequired => "Installed - reboot required",
        DeploymentStatus.InstalledRebooting => "Installed - rebooting",
        DeploymentStatus.Failed => ExitCode is not null ? $"Failed (exit code {ExitCode})" : "Failed",
        DeploymentStatus.ConnectionFailed => "Connection error",
        DeploymentStatus.CopyFailed => "Copy error",
        DeploymentStatus.TimedOut => "Failed - timed out waiting for the install",
        DeploymentStatus.Cancelled => "Cancelled",
        _ => Status.ToString(),
    };

    /// <summary>
    /// Exit codes 0, 3010 and 1641 map to success states, and every other code maps to Failed.
    /// Message is rewritten only on failure, so a success keeps whatever message was already there.
    /// </summary>
    public void ApplyExitCode(int exitCode)
    {
        ExitCode = exitCode;
        Status = exitCode switch
        {
            0    => DeploymentStatus.Installed,
            3010 => DeploymentStatus.InstalledRebootRequired,
            1641 => DeploymentStatus.InstalledRebooting,
            _    => DeploymentStatus.Failed,
        };
        if (Status == DeploymentStatus.Failed)
        {
            var hint = ExitCodeHint(exitCode);
            Message = hint is null ? $"The installer returned exit code {exitCode}."
                                   : $"The installer returned exit code {exitCode}: {hint}";
        }
    }

    /// <summary>
    /// An unlisted code returns null, and the message then carries just the number, e.g. "The
    /// installer returned exit code 5."
    /// </summary>
    private static string? ExitCodeHint(int code) => code switch
    {
        1602    => "user cancelled the install",
        1603    => "fatal error during installation (see the msiexec log below)",
        1605    => "this action is only valid for products that are currently installed",
        1618    => "another installation is already in progress on the target",
        1619    => "the installation package could not be opened",
        1620    => "the installation package is invalid",
        1625    => "installation is prohibited by system policy",
        1638    => "another version of this product is already installed",
        1639    => "invalid command line argument",
        _       => null,
    };
}
