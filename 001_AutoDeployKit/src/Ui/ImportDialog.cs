using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AutoDeployKit;

/// <summary>
/// The import step of Packages: how an imported library is combined with the one already there, and
/// what to do when an imported package shares a name with an existing one.
/// </summary>
internal static class ImportDialog
{
    /// <summary>
    /// Asks how to import. Merge adds the packages to the library; Replace removes the current ones
    /// first. A package whose name already exists is skipped, added with a numbered name, or - when
    /// merging - left for the user to decide one by one.
    /// </summary>
    public static ImportChoice? Choose(Window owner, string fileName, int packageCount, int currentCount,
        int duplicateCount, IReadOnlyList<string> problems, IReadOnlyList<string> missingFiles,
        int fileVersion = 0)
    {
        var (window, root, buttons) = DialogParts.Create(owner, "Import packages", 600);

        // The duplicate sentence appears only when there is at least one name clash.
        root.Children.Add(DialogParts.Text(
            $"{Path.GetFileName(fileName)} contains {packageCount} package(s)." +
                (duplicateCount > 0 ? $" {duplicateCount} already exist in your library by name." : ""), bold: true));

        if (problems.Count > 0)
        {
            // A count of 1 reads "1 entry was"; any other count reads "entries were".
            root.Children.Add(DialogParts.Text(
                $"{problems.Count} entr{(problems.Count == 1 ? "y was" : "ies were")} skipped because they are not valid:"));
            // Selectable and scrolling: "valid" must show why, and people need to copy it out.
            root.Children.Add(new TextBox
            {
                Text = string.Join("\n", problems),
                IsReadOnly = true,
                MaxHeight = 80,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        if (missingFiles.Count > 0)
        {
            // Installer paths are machine specific, so a library recorded on another PC can list
            // files that do not exist here. That is a warning, not a refusal: we cannot know where
            // the packages will run.
            root.Children.Add(DialogParts.Text(
                "Warning: some package files in this library were not found on this PC:", bold: true));
            root.Children.Add(new TextBox
            {
                Text = string.Join("\n", missingFiles),
                IsReadOnly = true,
                MaxHeight = 110,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 4)
            });
            root.Children.Add(DialogParts.Text(
                "You can still import them and fix the paths later. To share a library between PCs, keep installers on a network share and use UNC paths (\\\\server\\share\\app.msi).", false, true));
        }

        var blue = new SolidColorBrush(Color.FromRgb(238, 245, 252));
        var border = new SolidColorBrush(Color.FromRgb(191, 217, 242));
        // The detailed shape-and-example reference lives in Help, one F1 away.
        var help = new Button
        {
            Content = "File formats and examples (F1)",
            Style = (Style)Application.Current.FindResource("LinkButton"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        help.Click += (_, _) => HelpTopicWindow.Open(window, "Import formats");
        var format = new Border
        {
            Background = blue,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8, 10, 6),
            Margin = new Thickness(0, 4, 0, 10),
            Child = new StackPanel
            {
                Children = {
                DialogParts.Text(
                    "File format: JSON, \"AutoDeployKit-Library\" version " +
                    $"{(fileVersion > 0 ? fileVersion.ToString() : "?")}. This AutoDeployKit writes version 3 and reads versions 1 to 3 " +
                    "(version 3 adds File Copy and Reg Add packages). " +
                    "A file from a newer AutoDeployKit is refused with a clear message.", false, true),
                DialogParts.Text(
                    "Credentials, passwords and target computers are never written to an export, so none can come in with an import. The file holds package definitions only: names, folders, file paths, arguments, File Copy destinations and registry entries.", false, true),
                help
                }
            }
        };
        root.Children.Add(format);

        // F1 opens the same help topic from anywhere in this dialog.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1)
            {
                HelpTopicWindow.Open(window, "Import formats");
                e.Handled = true;
            }
        };

        // Merge and Replace are added to the same parent, which is what makes them exclusive.
        var merge = new RadioButton { Content = "Merge - add these packages to my library", IsChecked = true,
                                      Margin = new Thickness(0, 4, 0, 2) };
        var replace = new RadioButton { Content = $"Replace - delete my {currentCount} current package(s) and use only these",
                                        Margin = new Thickness(0, 2, 0, 8) };

        // Only matters when merging, so Replace disables it.
        var policy = new ComboBox { MinWidth = 230 };
        policy.Items.Add("Ask me for each one");
        policy.Items.Add("Skip it");
        policy.Items.Add("Keep both (rename the imported one)");
        policy.SelectedIndex = 0;
        var dupPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                        Margin = new Thickness(18, 0, 0, 0) };
        dupPanel.Children.Add(new TextBlock { Text = "If a name already exists:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        dupPanel.Children.Add(policy);
        root.Children.Add(merge);
        root.Children.Add(replace);
        root.Children.Add(dupPanel);
        // IsChecked is set in the initializer before these handlers are attached, so no event
        // fires at start. The panel starts enabled only because IsEnabled defaults to true, which
        // matches Merge being checked.
        merge.Checked += (_, _) => dupPanel.IsEnabled = true;
        replace.Checked += (_, _) => dupPanel.IsEnabled = false;

        // Stays null on Cancel and when the window is closed, so null means no import.
        ImportChoice? result = null;
        DialogParts.AddButton(buttons, "Import", () =>
        {
            // Answering No returns without setting DialogResult, so the dialog stays open and the
            // user can switch to Merge or cancel.
            if (replace.IsChecked == true &&
                MessageBox.Show(window,
                    $"This deletes your {currentCount} current package(s) from the library and replaces them with the {packageCount} imported package(s).\n\nContinue?",
                    "Replace library", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            // The list index is cast straight to DuplicatePolicy, so the order of the three items
            // above must match that enum's order. Reordering or inserting an item silently changes
            // which policy is chosen. When Replace is picked, the last selected policy is still
            // passed along.
            result = new ImportChoice(replace.IsChecked == true, (DuplicatePolicy)policy.SelectedIndex);
            window.DialogResult = true;
        });
        DialogParts.AddButton(buttons, "Cancel", () => { window.DialogResult = false; }, isCancel: true);
        // This blocks until an action sets DialogResult or the window is closed.
        window.ShowDialog();
        return result;
    }
}
