using System.Windows;
using System.Windows.Controls;

namespace AutoDeployKit;

/// <summary>
/// The parts the small code-built dialogs are made of: a fixed-width window with a content panel
/// over a right-aligned row of buttons, wrapped text lines, and buttons that run an action.
/// </summary>
internal static class DialogParts
{
    /// <summary>A dialog window owned by <paramref name="owner"/>: its content panel and its button row.</summary>
    public static (Window Window, StackPanel Root, StackPanel Buttons) Create(Window? owner, string title, double width)
    {
        var root = new StackPanel { Margin = new Thickness(14, 12, 14, 4) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(14, 4, 14, 12),
        };
        var layout = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(buttons);
        layout.Children.Add(root);

        var window = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = layout,
        };
        if (owner is not null && owner.IsLoaded) window.Owner = owner;
        return (window, root, buttons);
    }

    /// <summary>A wrapped line of text; <paramref name="muted"/> sets it smaller and grey, for hints.</summary>
    public static TextBlock Text(string text, bool bold = false, bool muted = false) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontSize = muted ? 11.5 : 12.5,
        Foreground = muted ? PillBrushes.MutedFg : SystemColors.ControlTextBrush,
        Margin = new Thickness(0, 0, 0, 8),
    };

    /// <summary>Adds a button to the row: the first one is the default (Enter), a cancel button answers Esc.</summary>
    public static Button AddButton(Panel buttons, string caption, Action onClick, bool isCancel = false)
    {
        var button = new Button
        {
            Content = caption,
            MinWidth = 84,
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(8, 0, 0, 0),
            IsCancel = isCancel,
            IsDefault = !isCancel && buttons.Children.Count == 0,
        };
        button.Click += (_, _) => onClick();
        buttons.Children.Add(button);
        return button;
    }
}
