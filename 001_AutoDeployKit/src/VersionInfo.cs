using AutoDeployKit.Services;
using AutoDeployKit.Shared;

namespace AutoDeployKit
{
    // Which build this is, written for people sending a screenshot: the app's
    // own version next to the service's. A CI build carries its build ID;
    // a local build shows "local".
    internal static class VersionInfo
    {
        // "AutoDeployKit 2.0.0 (beta.7)".
        public static string Title => "AutoDeployKit " + AppVersion.Title;

        // "v2.0.0-beta.7" - the short form, for the status bar.
        public static string Short => "v" + AppVersion.Display;

        // The running service's version, or null when it isn't reachable.
        public static string ServiceVersion =>
            ServiceClient.Instance.IsConnected ? ServiceClient.Instance.Hello?.ServiceVersion : null;

        // True when a service is running but is a different build.
        public static bool Mismatch
        {
            get
            {
                // Read once so the empty check and the comparison use the same value.
                var s = ServiceVersion;
                // Compares version text ignoring case, not build IDs, so two builds of one version
                // count as the same. An unreachable service or empty version is never a mismatch.
                return s is { Length: > 0 } && !string.Equals(s, AppVersion.Display, StringComparison.OrdinalIgnoreCase);
            }
        }

        // The standing status line: what you have, and whether it's talking.
        public static string StatusBarText() =>
            Short + "   |   " + (ServiceVersion is { Length: > 0 } s ? "service " + s : "service not running")
            + (Mismatch ? "  (differs from the app)" : "");

        // A clear line: build date and build ID, what you'd read aloud.
        public static string BuildText() =>
            "built " + (AppVersion.BuildDateLocal is { } d
                ? d.ToString("yyyy-MM-dd HH:mm") + " (this PC's time)" : "unknown")
            + ", build ID " + AppVersion.BuildId;

        // Version and build, on one line, for the About tab.
        public static string AboutText() =>
            $"About: {Title}   |   {BuildText()}   |   "
            + (ServiceVersion is { Length: > 0 } s
                ? "service " + s + (ServiceClient.Instance.Hello is { BuildId: { Length: > 0 } } h
                    ? " (build ID " + h.BuildId + ServiceBuildWhen(h.BuildDateUtc) + ")" : "")
                : "service not running")
            + (Mismatch
                ? "   |   The app and the service are different builds: reinstall AutoDeployKit or "
                  + "restart the service."
                : "");

        /// <summary>
        /// Empty when the date is missing or unparseable, so the parentheses then hold only the
        /// build ID. A value without an offset is read as UTC.
        /// </summary>
        private static string ServiceBuildWhen(string utc)
            => System.DateTime.TryParse(utc, null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var parsed)
                ? ", built " + parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "";
    }
}
