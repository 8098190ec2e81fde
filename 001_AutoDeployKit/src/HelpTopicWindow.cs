using System.Windows;
using System.Windows.Input;

namespace AutoDeployKit;

/// <summary>
/// A small, topic-aware help window.  Opening help from a button jumps to the
/// matching section, so help and screen always line up.  Only one is open at a
/// time; re-opening brings the existing window forward instead of piling up copies.
/// </summary>
internal sealed class HelpTopicWindow : Window
{
    /// <summary>
    /// The single open window. Closed resets it, so the next call creates a new one.
    /// </summary>
    private static HelpTopicWindow? _open;

    /// <summary>Open help at <paramref name="topic"/>, or bring a window already showing it forward.</summary>
    public static void Open(Window? owner, string? topic)
    {
        // An existing window is reused only once it has loaded. Otherwise a new one is created.
        if (_open is not null && _open.IsLoaded)
        {
            _open.View.ShowSection(topic);
            _open.Activate();
            return;
        }

        var window = new HelpTopicWindow(topic);
        // WPF throws if Owner is set to a window that has not been shown.
        if (owner is not null && owner.IsLoaded) window.Owner = owner;
        _open = window;
        window.Closed += (_, _) => _open = null;
        window.Show();
    }

    public HelpView View { get; }

    private HelpTopicWindow(string? topic)
    {
        Title = "AutoDeployKit Help";
        Width = 980;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        View = new HelpView();
        Content = View;
        // Jumping to the section waits for Loaded.
        Loaded += (_, _) => View.ShowSection(topic);
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
