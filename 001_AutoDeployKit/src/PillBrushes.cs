/*
 * Holds five background and foreground brush pairs for status pills, one pair each for the
 * success, reboot, failure, muted and progress states, built once when the class is first used.
 */
using System.Windows.Media;

namespace AutoDeployKit;

/// <summary>
/// Shared status-pill colours.  Kept in one place so a deployment window and
/// the dialogs read the same way.
/// </summary>
internal static class PillBrushes
{
    /// <summary>
    /// Freezing makes each brush read-only, so a single instance can be shared by every element and
    /// thread that uses it.
    /// </summary>
    private static SolidColorBrush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public static readonly SolidColorBrush SuccessBg = Freeze(231, 246, 236);
    public static readonly SolidColorBrush SuccessFg = Freeze(15, 123, 58);

    public static readonly SolidColorBrush RebootBg = Freeze(255, 243, 214);
    public static readonly SolidColorBrush RebootFg = Freeze(138, 91, 0);

    public static readonly SolidColorBrush FailedBg = Freeze(253, 231, 233);
    public static readonly SolidColorBrush FailedFg = Freeze(196, 43, 28);

    public static readonly SolidColorBrush MutedBg = Freeze(240, 242, 245);
    public static readonly SolidColorBrush MutedFg = Freeze(90, 106, 122);

    public static readonly SolidColorBrush ProgressBg = Freeze(224, 240, 255);
    public static readonly SolidColorBrush ProgressFg = Freeze(11, 92, 171);
}
