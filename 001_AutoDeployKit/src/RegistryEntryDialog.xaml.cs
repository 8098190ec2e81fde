/*
 * Edits one registry entry in a dialog. The constructor fills the four combo boxes with Choice
 * lists, selects the values of the given entry, copies its text fields, then clears _loading and
 * runs Update once. After that, every field change runs Update. Update rebuilds an entry from the
 * controls, shows only the fields that fit the action, validates the entry, previews it, and
 * enables OK only when there is no problem. Ok_Click builds and validates again, normalizes the
 * entry into Result and closes the dialog with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using AutoDeployKit.Models;
using AutoDeployKit.Services;

namespace AutoDeployKit;

public partial class RegistryEntryDialog : Window
{
    /// <summary>
    /// Holds a fresh default entry until OK succeeds; callers should read it only when ShowDialog
    /// returned true.
    /// </summary>
    public RegistryEntry Result { get; private set; } = new();

    public RegistryEntryDialog(RegistryEntry entry)
    {
        InitializeComponent();

        // Pick and Get cast ItemsSource to Choice<T>[] and SelectedItem to Choice<T>, so each list
        // must stay an array of Choice of that box's enum type.
        ActionBox.ItemsSource = new[]
        {
            new Choice<RegistryAction>(RegistryAction.SetValue, "Set value (create the key if needed)"),
            new Choice<RegistryAction>(RegistryAction.DeleteValue, "Delete value"),
            new Choice<RegistryAction>(RegistryAction.DeleteKey, "Delete key (and everything under it)"),
        };
        HiveBox.ItemsSource = new[]
        {
            new Choice<RegistryHive>(RegistryHive.LocalMachine, "HKEY_LOCAL_MACHINE (HKLM)"),
            new Choice<RegistryHive>(RegistryHive.ClassesRoot, "HKEY_CLASSES_ROOT (HKCR)"),
            new Choice<RegistryHive>(RegistryHive.CurrentUserDefault,
                "HKEY_CURRENT_USER - default user (HKU\\.DEFAULT)"),
            new Choice<RegistryHive>(RegistryHive.Users, "HKEY_USERS (HKU) - key starts with a SID"),
        };
        // ToArray keeps this list a Choice array like the others, which the casts in Pick require.
        TypeBox.ItemsSource = Enum.GetValues<RegistryValueType>()
            .Select(t => new Choice<RegistryValueType>(t, RegistryTools.TypeName(t))).ToArray();
        ViewBox.ItemsSource = new[]
        {
            new Choice<RegistryView>(RegistryView.Bit64, "64-bit (default)"),
            new Choice<RegistryView>(RegistryView.Bit32, "32-bit (WOW6432Node)"),
        };
        foreach (var box in new[] { ActionBox, HiveBox, TypeBox, ViewBox })
            box.DisplayMemberPath = "Text";

        // A null entry opens the dialog on a new entry with its default values.
        var e = entry ?? new RegistryEntry();
        // Pick uses First, which throws when no choice matches, so any enum value an entry can
        // carry must appear in that box's list.
        Pick(ActionBox, e.Action);
        Pick(HiveBox, e.Hive);
        Pick(TypeBox, e.ValueType);
        Pick(ViewBox, e.View);
        KeyBox.Text = e.KeyPath;
        NameBox.Text = e.ValueName;
        DefaultBox.IsChecked = e.IsDefaultValue;
        DataBox.Text = e.Data;
        // While _loading is true, change events raised by filling the fields above do not call
        // Update; Update runs once here instead.
        _loading = false;
        Update();
    }

    private bool _loading = true;

    private static void Pick<T>(System.Windows.Controls.ComboBox box, T value) =>
        box.SelectedItem = ((Choice<T>[])box.ItemsSource).First(c => EqualityComparer<T>.Default.Equals(c.Value, value));

    private static T Get<T>(System.Windows.Controls.ComboBox box) => ((Choice<T>)box.SelectedItem).Value;

    private RegistryEntry Build() => new()
    {
        Action = Get<RegistryAction>(ActionBox),
        Hive = Get<RegistryHive>(HiveBox),
        KeyPath = KeyBox.Text.Trim(),
        ValueName = NameBox.Text,
        IsDefaultValue = DefaultBox.IsChecked == true,
        ValueType = Get<RegistryValueType>(TypeBox),
        Data = DataBox.Text,
        View = Get<RegistryView>(ViewBox),
    };

    private void Field_Changed(object sender, RoutedEventArgs e) { if (!_loading) Update(); }

    private void Update()
    {
        // Change events can fire during InitializeComponent, before these controls or selections
        // exist.
        if (ProblemText == null || ActionBox.SelectedItem == null || TypeBox.SelectedItem == null)
            return; // the form is partly built

        var entry = Build();
        // Only SetValue shows type and data; DeleteKey also hides the value name, while
        // DeleteValue keeps it.
        var shown = entry.Action == RegistryAction.SetValue;
        var keyOnly = entry.Action == RegistryAction.DeleteKey;
        Func<bool, Visibility> visible = on => on ? Visibility.Visible : Visibility.Collapsed;

        NameLabel.Visibility = NamePanel.Visibility = visible(!keyOnly);
        // The default value has no name, so the name box is disabled while that is checked.
        NameBox.IsEnabled = !entry.IsDefaultValue;

        TypeLabel.Visibility = TypeBox.Visibility = visible(shown);
        DataLabel.Visibility = DataPanel.Visibility = visible(shown);
        // A multi-string takes one string per line, so only that type allows Enter and gets a
        // taller box.
        DataBox.AcceptsReturn = entry.ValueType == RegistryValueType.MultiString;
        DataBox.MinHeight = entry.ValueType == RegistryValueType.MultiString ? 70 : 26;

        DataHint.Text = entry.ValueType switch
        {
            RegistryValueType.String => "Plain text.",
            RegistryValueType.ExpandString => "Text that may contain %VARIABLES%, expanded by Windows when the value is read.",
            RegistryValueType.DWord => "A whole number 0 to 4294967295, or hex like 0x1F.",
            RegistryValueType.QWord => "A whole number up to 18446744073709551615, or hex like 0x1F.",
            RegistryValueType.MultiString => "One string per line.",
            _ => "Hex bytes, e.g. 01 AF 3C (spaces, commas or colons between bytes are fine).",
        };

        var problem = RegistryTools.Validate(entry);
        ProblemText.Text = problem ?? "";
        // The preview is shown only for a valid entry; otherwise it is cleared along with the OK
        // button.
        PreviewBox.Text = problem == null ? RegistryTools.Preview(new[] { entry }) : "";
        OkButton.IsEnabled = problem == null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var entry = Build();
        if (RegistryTools.Validate(entry) != null)
            return; // the OK button should be disabled; this covers a direct call
        // Data and type are reset so stored delete entries carry nothing that Validate and the
        // preview ignored.
        if (entry.Action != RegistryAction.SetValue)
        {
            // A delete carries no data or type.
            entry.Data = "";
            entry.ValueType = RegistryValueType.String;
        }
        // A default-value entry drops any name still typed in the disabled name box.
        if (entry.IsDefaultValue)
            entry.ValueName = "";
        Result = entry;
        DialogResult = true;
    }
}
