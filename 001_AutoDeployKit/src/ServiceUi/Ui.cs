/*
 * Holds display helpers for the service windows: frozen colour brushes, a mapping from job or
 * target status strings to pill colours and labels, message-box wrappers for errors and for an
 * unreachable or refusing service, and a date formatter. Everything is static; the brush fields
 * are the only state.
 */
using System;
using System.Windows;
using System.Windows.Media;
using AutoDeployKit.Services;
using AutoDeployKit.Shared;

namespace AutoDeployKit.ServiceUi
{
    /// <summary>Shared helpers: status pills, error dialogs and the "service not running" notice.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Freezing makes each brush read-only, so one instance can be shared by every pill and
        /// across threads; the cast throws if the string is not a solid colour.
        /// </summary>
        private static Brush Frozen(string hex) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!; b.Freeze(); return b; }

        public static readonly Brush GreenBg = Frozen("#DCF5E3"), GreenFg = Frozen("#1C7A3A");
        public static readonly Brush YellowBg = Frozen("#FFF2CC"), YellowFg = Frozen("#8A5A00");
        public static readonly Brush RedBg = Frozen("#FDE2E1"), RedFg = Frozen("#B42318");
        public static readonly Brush BlueBg = Frozen("#DCEBFB"), BlueFg = Frozen("#0B5CAD");
        public static readonly Brush GrayBg = Frozen("#EEF1F4"), GrayFg = Frozen("#5A6A7A");

        /// <summary>
        /// Returns background, foreground and display text. Arms are tried in order, so empty or
        /// null shows a grey dash, and any status not listed, for example "Failed", falls through
        /// to red with its raw text.
        /// </summary>
        public static (Brush bg, Brush fg, string text) Pill(string status) => status switch
        {
            "Succeeded" or "Installed" => (GreenBg, GreenFg, status),
            "Skipped" => (GreenBg, GreenFg, "Skipped"),
            "InstalledRebootRequired" => (GreenBg, GreenFg, "Reboot required"),
            "InstalledRebooting" => (GreenBg, GreenFg, "Rebooting"),
            "Running" => (BlueBg, BlueFg, "Running"),
            "Pending" or "Queued" => (BlueBg, BlueFg, status),
            "WaitingRetry" => (YellowBg, YellowFg, "Waiting retry"),
            "Offline" => (RedBg, RedFg, "Offline"),
            "ConnectionFailed" => (RedBg, RedFg, "Connection error"),
            "CopyFailed" => (RedBg, RedFg, "Copy error"),
            "TimedOut" => (RedBg, RedFg, "Timed out"),
            "Cancelled" or "NotRun" => (GrayBg, GrayFg, status == "NotRun" ? "Not run" : "Cancelled"),
            "" or null => (GrayBg, GrayFg, "—"),
            _ => (RedBg, RedFg, status),
        };

        public static void Error(Window owner, Exception ex, string title = "AutoDeployKit Service")
        {
            // A ServiceCallException with code "invalid" shows an information icon; every other
            // error shows a warning.
            MessageBox.Show(owner, ex.Message, title, MessageBoxButton.OK, (ex is ServiceCallException se && se.Code == "invalid") ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>Shows a friendly "service not running" dialog when there is no live service.</summary>
        public static bool RequireService(Window owner, string feature)
        {
            // Returns true at once while connected, so the caller can go on with the feature.
            if (ServiceClient.Instance.IsConnected) return true;
            var hello = ServiceClient.Instance.Hello;
            // A Hello saying the caller is not allowed yields the service's denial reason; with no
            // Hello, or one that allows the caller, the not-running text is shown.
            var reason = hello is { CallerAllowed: false }
                ? hello.DeniedReason ?? "Access denied."
                : "AutoDeployKit Service is not running on this PC. Start it in services.msc (AutoDeployKit Service) or reinstall AutoDeployKit.";
            MessageBox.Show(owner, feature + " are run by AutoDeployKit Service.\n\n" + reason, feature, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Null shows a dash; otherwise weekday, month, day and 12-hour time, formatted with the
        /// current culture.
        /// </summary>
        public static string When(DateTime? d) => d?.ToString("ddd MMM d, h:mm tt") ?? "—";
    }
}
