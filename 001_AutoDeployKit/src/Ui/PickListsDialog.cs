using System.Windows;
using System.Windows.Controls;
using AutoDeployKit.Models;

namespace AutoDeployKit;

/// <summary>
/// Pick entire target lists from the Lists folder and add their computers in one step - unlike the
/// Targets tab's list picker, which fills a name box from the list(s) you pick.
/// </summary>
internal static class PickListsDialog
{
    public static List<TargetList>? Choose(Window owner, IReadOnlyList<TargetList> lists)
    {
        // With no lists the dialog never opens. Null here looks the same as Cancel to the caller.
        if (lists.Count == 0)
        {
            MessageBox.Show(owner, "There are no saved target lists yet.", "Target lists",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        var (window, root, buttons) = DialogParts.Create(owner, "Add from target lists", 440);
        root.Children.Add(DialogParts.Text("Choose one or more lists. Computers already in the job are not added twice."));

        var boxes = new List<(CheckBox Box, TargetList List)>();
        var checks = new StackPanel();
        foreach (var list in lists)
        {
            // Every list starts ticked, so Add with no changes takes all of them.
            var box = new CheckBox { Content = $"{list.Name}  ({list.Hosts.Count})", IsChecked = true, Margin = new Thickness(0, 0, 0, 6) };
            boxes.Add((box, list));
            checks.Children.Add(box);
        }
        root.Children.Add(new ScrollViewer { MaxHeight = 360, Content = checks, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        List<TargetList>? result = null;
        DialogParts.AddButton(buttons, "Add", () =>
        {
            // An empty result is assigned here but never returned, because the method returns null
            // unless DialogResult is true.
            result = boxes.Where(b => b.Box.IsChecked == true).Select(b => b.List).ToList();
            if (result.Count == 0) return;            // nothing ticked - keep the dialog open
            window.DialogResult = true;
        });
        DialogParts.AddButton(buttons, "Cancel", () => { window.DialogResult = false; }, isCancel: true);
        return window.ShowDialog() == true ? result : null;
    }
}
