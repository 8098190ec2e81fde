using System.Windows;
using System.Windows.Controls;
using AutoDeployKit.Models;

namespace AutoDeployKit;

/// <summary>
/// The choice step of Export packages: which packages of the library go into the file. All are
/// ticked at first; credentials and target computers are never part of an export.
/// </summary>
internal static class ExportDialog
{
    /// <summary>The packages to export, in library order, or null when cancelled.</summary>
    public static List<PackageEntry>? Choose(Window owner, IReadOnlyList<PackageEntry> packages)
    {
        var (window, root, buttons) = DialogParts.Create(owner, "Export packages", 480);
        root.Children.Add(DialogParts.Text("Choose the packages to export. The file holds package definitions only: " +
            "credentials, passwords and target computers are never written.", false, true));

        var boxes = new List<(CheckBox Box, PackageEntry Package)>();
        var checks = new StackPanel();
        foreach (var package in packages.OrderBy(p => p.Folder, StringComparer.CurrentCultureIgnoreCase)
                                        .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var label = string.IsNullOrEmpty(package.Folder) ? package.Name : package.Folder + " / " + package.Name;
            var box = new CheckBox { Content = label, IsChecked = true, ToolTip = package.Summary, Margin = new Thickness(0, 0, 0, 6) };
            boxes.Add((box, package));
            checks.Children.Add(box);
        }

        var all = new CheckBox { Content = "All packages", IsChecked = true, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        all.Click += (_, _) => boxes.ForEach(b => b.Box.IsChecked = all.IsChecked == true);
        root.Children.Add(all);
        root.Children.Add(new ScrollViewer { MaxHeight = 360, Content = checks, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        List<PackageEntry>? result = null;
        DialogParts.AddButton(buttons, "Export...", () =>
        {
            result = packages.Where(p => boxes.Any(b => b.Package == p && b.Box.IsChecked == true)).ToList();
            if (result.Count == 0) return;            // nothing ticked - keep the dialog open
            window.DialogResult = true;
        });
        DialogParts.AddButton(buttons, "Cancel", () => { window.DialogResult = false; }, isCancel: true);
        return window.ShowDialog() == true ? result : null;
    }
}
