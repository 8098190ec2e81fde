using System.Windows;
using System.Windows.Controls;

namespace AutoDeployKit;

/// <summary>Asks for one line of text, such as a folder name.</summary>
internal static class PromptDialog
{
    /// <summary>Shows <paramref name="prompt"/> over a box holding <paramref name="initial"/>; the text typed, or null when cancelled.</summary>
    public static string? Ask(Window owner, string title, string prompt, string initial)
    {
        var (window, root, buttons) = DialogParts.Create(owner, title, 420);
        root.Children.Add(DialogParts.Text(prompt));
        var box = new TextBox { Text = initial ?? "", Margin = new Thickness(0, 0, 0, 8) };
        root.Children.Add(box);
        window.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };

        string? result = null;
        DialogParts.AddButton(buttons, "OK", () =>
        {
            result = box.Text.Trim();
            window.DialogResult = true;
        });
        DialogParts.AddButton(buttons, "Cancel", () => { window.DialogResult = false; }, isCancel: true);
        return window.ShowDialog() == true ? result : null;
    }
}
