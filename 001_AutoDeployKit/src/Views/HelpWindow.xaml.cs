/*
 * Standalone window that shows the plain-text help in a text box and lets the user close it, save
 * the text to a chosen file, open it in the system's text handler, or copy it. The text is loaded
 * once in the constructor. Save and Open fetch it again through LoadHelpText, while Copy takes
 * whatever the text box holds.
 */
using AutoDeployKit.Services;
using Microsoft.Win32;
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;

namespace AutoDeployKit;

public partial class HelpWindow : Window
{
    /// <summary>
    /// File name used both as the default save name and as the file looked for beside the
    /// executable.
    /// </summary>
    public const string HelpFileName = "AutoDeployKit-Help.txt";

    public HelpWindow()
    {
        InitializeComponent();
        HelpBox.Text = LoadHelpText();
        // Places the caret at the start so the box opens at the top of the text.
        HelpBox.CaretIndex = 0;
    }

    public static string LoadHelpText()
    {
        return HelpDocument.LoadPlainText();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = "Save AutoDeployKit help",
            FileName = HelpFileName,
            DefaultExt = ".txt",
            Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*",
            OverwritePrompt = true,
        };
        // Passing this makes the dialog modal to the help window.
        if (dlg.ShowDialog(this) != true)
            return;
        try
        {
            // Writes UTF-8 with a byte order mark.
            File.WriteAllText(dlg.FileName, LoadHelpText(), new System.Text.UTF8Encoding(true));
            MessageBox.Show(this, "Saved:\n" + dlg.FileName, "AutoDeployKit Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the file:\n" + ex.Message, "AutoDeployKit Help", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, HelpFileName);
            // Without a file beside the executable, a temp copy is written and overwritten on each
            // click.
            if (!File.Exists(path))
            {
                var temp = Path.Combine(Path.GetTempPath(), "AutoDeployKit");
                Directory.CreateDirectory(temp);
                path = Path.Combine(temp, HelpFileName);
                File.WriteAllText(path, LoadHelpText(), new System.Text.UTF8Encoding(true));
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open the help file:\n" + ex.Message, "AutoDeployKit Help", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the text box contents, not a fresh load.
            Clipboard.SetText(HelpBox.Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not copy to the clipboard:\n" + ex.Message, "AutoDeployKit Help", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
