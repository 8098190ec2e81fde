using System.Reflection;
using System.Text.Json.Serialization;

namespace AutoDeployKit.Shared
{
    // The version of this build, readable in exactly one way.
    //
    // The informational version carries the package version, and "+" + the
    // build ID as SemVer build metadata on it - "2.0.0-beta.7+a1b2c3d". A
    // build without that metadata is "local".
    public static class AppVersion
    {
        /// <summary>
        /// GetEntryAssembly can return null, for example under a test host, so this assembly is the
        /// fallback and Asm is never null below.
        /// </summary>
        private static readonly Assembly Asm = Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;

        /// <summary>
        /// Empty when the attribute is missing. Split then gives ("", ""), so Display falls back to
        /// Numeric and BuildId to "local".
        /// </summary>
        private static string Info =>
            Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

        // "2.0.0-beta.7", before the build metadata.
        public static string Display => Split(Info).Version is { Length: > 0 } v ? v : Numeric;

        // "1.2.3", without the pre-release part.
        public static string Numeric =>
            Asm.GetName().Version is { } n ? $"{n.Major}.{n.Minor}.{n.Build}" : "0.0.0";

        // "beta.7" of "2.0.0-beta.7"; empty for a release version.
        public static string Suffix =>
            Display.Contains('-') ? Display[(Display.IndexOf('-') + 1)..] : "";

        // True for a pre-release version, one with a suffix.
        public static bool IsPreRelease => Suffix.Length > 0;

        // "1.0.0" for a release, "1.0.0 (beta.4)" otherwise - title bars, updater.
        public static string Title => IsPreRelease ? $"{Numeric} ({Suffix})" : Numeric;

        /// <summary>
        /// "a1b2c3d" of "2.0.0-beta.7+a1b2c3d". It is "local" when there is no "+" or nothing
        /// follows it.
        /// </summary>
        public static string BuildId => Split(Info).Build is { Length: > 0 } b ? b : "local";

        /// <summary>
        /// The raw "BuildDate" metadata value, or empty when there is none. BuildDateLocal reads a
        /// value without an offset as UTC.
        /// </summary>
        public static string BuildDateUtc =>
            Asm.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value ?? "";

        // BuildDateUtc in this machine's time, null when there is none.
        public static DateTime? BuildDateLocal =>
            DateTime.TryParse(BuildDateUtc, null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var d) ? d.ToLocalTime() : null;

        // Splits "2.0.0-beta.7+a1b2c3d" into the version and the build metadata
        // after the "+".
        private static (string Version, string Build) Split(string info)
        {
            // Only the first "+" splits, so later ones stay in the build part: "1.0.0+a+b" gives
            // ("1.0.0", "a+b").
            var plus = info.IndexOf('+');
            return plus >= 0 ? (info[..plus], info[(plus + 1)..]) : (info, "");
        }
    }

    // What the service reports on a connection: its version, whether the caller
    // is allowed in, and - if not - why not.
    public sealed class HelloResult
    {
        public string ServiceVersion { get; set; } = "";
        public string BuildId { get; set; } = "";
        public string BuildDateUtc { get; set; } = "";

        public string MachineName { get; set; } = "";

        // Who the caller is.
        public string CallerName { get; set; } = "";
        public bool CallerIsAdmin { get; set; }

        // whether the caller is in the allowed list
        public bool CallerAllowed { get; set; }

        public bool CanManageAccess { get; set; }
        public AccessMode AccessMode { get; set; }
        public string? DeniedReason { get; set; }
    }

    // The live service status: build, access mode, work in progress,
    // failures and schedules.
    public sealed class ServiceStatusDto
    {
        public bool RunningAsWindowsService { get; set; }
        public string ServiceVersion { get; set; } = "";
        public string BuildId { get; set; } = "";
        public string BuildDateUtc { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string ServiceAccount { get; set; } = "";
        public string DatabasePath { get; set; } = "";
        public DateTime StartedAt { get; set; }
        public int RunningJobs { get; set; }
        public int TargetsWaitingRetry { get; set; }
        public int FailedJobsUnacknowledged { get; set; }
        public string? NextScheduleName { get; set; }
        public DateTime? NextScheduleAt { get; set; }
        public int Schedules { get; set; }
        public int Runbooks { get; set; }
        public int CredentialProfiles { get; set; }
        public AccessMode AccessMode { get; set; }
        public string CallerName { get; set; } = "";
        public bool CallerIsAdmin { get; set; }
    }

    // A named list of targets.
    public sealed class TargetListDto
    {
        public string Name { get; set; } = "";
        public List<string> Hosts { get; set; } = new();
        public long? CredentialProfileId { get; set; }
    }
}
