using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using AutoDeployKit.Models;
using AutoDeployKit.Services;
using Microsoft.Win32;

namespace AutoDeployKit
{
    /// <summary>
    /// Edits one package: folder, name, type, file, arguments, reboot, timeout and the optional
    /// install check. Knows nothing about lists or saving - the shell owns those.
    /// </summary>
    public partial class PackageEditor : UserControl
    {
        public bool IsDirty { get; private set; }
        public bool IsNew { get; private set; } = true;

        public event EventHandler SaveRequested;
        public event EventHandler DeleteRequested;
        public event EventHandler DuplicateRequested;
        public event EventHandler MoveRequested;
        public event EventHandler ScheduleRequested;
        public event EventHandler Dirtied;

        /// <summary>
        /// Set while a package is loaded into the fields, so the change handlers neither mark the
        /// editor dirty nor raise Dirtied.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True only while SuggestLogPath writes LogBox, so LogBox_TextChanged can tell its own
        /// write from typing.
        /// </summary>
        private bool _settingLog;
        /// <summary>
        /// True while the log path is still the suggested one; typing clears it and stops further
        /// suggestions.
        /// </summary>
        private bool _logAutoFilled = true;
        private bool _quietRead;        // TryRead(focusInvalid: false): no message, focus stays put
        private string _originalName;   // name the package had when loaded, so a rename doesn't orphan it

        public PackageEditor()
        {
            InitializeComponent();

            TypeBox.ItemsSource = new[]
            {
                new Choice<PackageType>(PackageType.Msi, "MSI installer (.msi)"),
                new Choice<PackageType>(PackageType.Exe, "Setup program (setup.exe)"),
                new Choice<PackageType>(PackageType.PowerShell, "PowerShell script (.ps1)"),
                new Choice<PackageType>(PackageType.Batch, "Batch file (.bat / .cmd)"),
                new Choice<PackageType>(PackageType.FileCopy, "File Copy (files or a folder to a path on the target)"),
                new Choice<PackageType>(PackageType.Registry, "Reg Add (registry values and keys)"),
            };
            // Changes inside the File Copy and Reg Add panels go through the same dirty and
            // preview path as the plain fields.
            FcPanel.Changed += (_, _) => Any_Changed(this, new RoutedEventArgs());
            RegPanel.Changed += (_, _) => Any_Changed(this, new RoutedEventArgs());
            TypeBox.DisplayMemberPath = "Text";
            TypeBox.SelectedIndex = 0;

            RebootBox.ItemsSource = new[]
            {
                new Choice<RebootOption>(RebootOption.None, "None - never restart the target"),
                new Choice<RebootOption>(RebootOption.Prompt, "Prompt - ask me if a restart is needed"),
                new Choice<RebootOption>(RebootOption.Force, "Force - restart after a successful install"),
            };
            RebootBox.DisplayMemberPath = "Text";
            RebootBox.SelectedIndex = 0;

            DetectTypeBox.ItemsSource = new[]
            {
                new Choice<InstallCheckType>(InstallCheckType.MsiProductCode, "MSI product code is installed"),
                new Choice<InstallCheckType>(InstallCheckType.FileExists, "File exists (optional minimum version)"),
                new Choice<InstallCheckType>(InstallCheckType.RegistryValue, "Registry key / value exists"),
            };
            DetectTypeBox.DisplayMemberPath = "Text";
            DetectTypeBox.SelectedIndex = 0;

            // Fills a log path before any package is chosen.
            SuggestLogPath(force: true);
            UpdatePreview();
        }

        // ---------- loading ---------------------------------------------------------------------

        public void SetFolders(IEnumerable<string> folders, string selected)
        {
            // The empty first item stands for the root of the share.
            var items = new List<string> { "" };   // deploy from the root of the share
            items.AddRange(folders.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase));
            FolderBox.ItemsSource = items;
            FolderBox.Text = selected ?? "";
        }

        public void LoadNew(string folder, IEnumerable<string> folders, PackageType type = PackageType.Msi)
        {
            // _loading must be set before any field is written and cleared before IsDirty is
            // reset; otherwise the load would show as an unsaved edit.
            _loading = true;
            IsNew = true; _originalName = null;
            NameBox.Text = "";
            SetFolders(folders, folder ?? "");
            // Every type passed in must be one of the TypeBox choices, or First throws.
            TypeBox.SelectedItem = ((Choice<PackageType>[])TypeBox.ItemsSource).First(c => c.Value == type);
            FcPanel.Load(null);
            RegPanel.Load(null);
            PackageBox.Text = "";
            MstBox.Text = ""; MspBox.Text = "";
            ArgsBox.Text = "";
            RebootBox.SelectedIndex = 0;
            TimeoutBox.Text = "60";
            SkipCheck.IsChecked = false;
            DetectTypeBox.SelectedIndex = 0;
            ProductCodeBox.Text = ""; FilePathBox.Text = ""; MinVersionBox.Text = "";
            RegKeyBox.Text = ""; RegNameBox.Text = ""; RegValueBox.Text = "";
            _logAutoFilled = true; SuggestLogPath(force: true);
            _loading = false;
            IsDirty = false;
            UpdateTypeUi();
            UpdatePreview();
        }

        public void LoadEntry(PackageEntry entry, IEnumerable<string> folders)
        {
            _loading = true;
            IsNew = false; _originalName = entry.Name;
            NameBox.Text = entry.Name;
            SetFolders(folders, entry.Folder ?? "");
            TypeBox.SelectedItem = ((Choice<PackageType>[])TypeBox.ItemsSource)
                .First(c => c.Value == entry.PackageType);
            // Registry packages have no package file, so the box is cleared for them.
            PackageBox.Text = entry.PackageType == PackageType.Registry ? "" : entry.PackagePath;
            FcPanel.Load(entry.PackageType == PackageType.FileCopy ? entry : null);
            RegPanel.Load(entry.PackageType == PackageType.Registry ? entry.RegistryEntries : null);
            MstBox.Text = entry.TransformPath ?? "";
            MspBox.Text = entry.PatchPath ?? "";
            ArgsBox.Text = entry.Arguments;
            RebootBox.SelectedItem = ((Choice<RebootOption>[])RebootBox.ItemsSource)
                .First(c => c.Value == entry.RebootOption);
            TimeoutBox.Text = entry.TimeoutMinutes.ToString();

            InstallCheck check = entry.InstallCheck;
            // The check fields are filled before SkipCheck is ticked at the end. Ticking it
            // auto-fills the product code only if the box is empty, so the saved code is not
            // replaced by one read from the MSI.
            SkipCheck.IsChecked = false;
            if (check != null)
            {
                DetectTypeBox.SelectedItem = ((Choice<InstallCheckType>[])DetectTypeBox.ItemsSource)
                    .First(c => c.Value == check.Type);
                ProductCodeBox.Text = check.ProductCode;
                FilePathBox.Text = check.FilePath;
                MinVersionBox.Text = check.MinVersion;
                RegKeyBox.Text = check.RegistryKey;
                RegNameBox.Text = check.RegistryValueName;
                RegValueBox.Text = check.RegistryExpectedValue;
            }
            else
            {
                ProductCodeBox.Text = FilePathBox.Text = MinVersionBox.Text = "";
                RegKeyBox.Text = RegNameBox.Text = RegValueBox.Text = "";
            }
            // Skip-if-installed is only ticked when there is a check to run.
            SkipCheck.IsChecked = entry.SkipIfInstalled && check != null;
            // The log path is not read from the entry; it is suggested again from the package file
            // on every load.
            _logAutoFilled = true;
            SuggestLogPath(force: false);
            if (string.IsNullOrWhiteSpace(LogBox.Text)) SuggestLogPath(force: true);
            _loading = false;
            IsDirty = false;
            UpdateTypeUi();
            UpdateDetectRows();
            UpdatePreview();
        }

        /// <summary>
        /// File Copy and Reg Add run without an installer command, so they have no package file,
        /// arguments, reboot, timeout, log or install check.
        /// </summary>
        private bool IsDirect =>
            SelectedType == PackageType.FileCopy || SelectedType == PackageType.Registry;

        /// <summary>
        /// Falls back to MSI when nothing is selected, such as during InitializeComponent.
        /// </summary>
        private PackageType SelectedType =>
            (TypeBox.SelectedItem as Choice<PackageType>)?.Value ?? PackageType.Msi;

        private InstallCheckType SelectedCheck =>
            (DetectTypeBox.SelectedItem as Choice<InstallCheckType>)?.Value ?? InstallCheckType.MsiProductCode;

        private RebootOption SelectedReboot =>
            (RebootBox.SelectedItem as Choice<RebootOption>)?.Value ?? RebootOption.None;

        /// <summary>
        /// Reads the form and validates it. Returns null (and shows why) when something is wrong.
        /// </summary>
        public PackageEntry TryRead(bool requireFile = true, bool focusInvalid = true)
        {
            // Applies to the whole read, including Fail calls made from ReadInstallCheck.
            _quietRead = !focusInvalid;
            string name = NameBox.Text.Trim();
            if (name.Length == 0) return Fail("Enter a name for this package.", NameBox);

            string folder;
            // Normalize rejects a bad folder name with an ArgumentException; its message is shown
            // as is.
            try { folder = PackageFolder.Normalize(FolderBox.Text); }
            catch (ArgumentException ex) { return Fail(ex.Message, FolderBox); }

            // Direct types return here, so timeout, log path and install check are neither
            // validated nor saved for them.
            if (IsDirect)
            {
                if (SelectedType == PackageType.Registry)
                {
                    string rProblem = RegPanel.Problem();
                    if (rProblem != null) return Fail(rProblem, RegPanel);
                    return new PackageEntry
                    {
                        Name = name, Folder = folder,
                        PackageType = PackageType.Registry, PackagePath = "",
                        RegistryEntries = RegPanel.Entries,
                    };
                }

                string problem = FcPanel.Problem(requireFile);
                if (problem != null) return Fail(problem, FcPanel);
                return new PackageEntry
                {
                    Name = name, Folder = folder,
                    PackageType = PackageType.FileCopy, PackagePath = FcPanel.Source,
                    DestinationPath = FcPanel.Destination, Recursive = FcPanel.Recursive,
                    OverwritePolicy = FcPanel.Policy,
                };
            }

            string packagePath = SourceFile.Clean(PackageBox.Text);
            // With requireFile false, a non-empty path is still needed, but SourceFile.Validate is
            // not run on it.
            if (requireFile)
            {
                string problem = SourceFile.Validate(packagePath, "The package file");
                if (problem != null) return Fail(problem, PackageBox);
            }
            else if (packagePath.Length == 0)
                return Fail("Choose a package file first.", PackageBox);

            string transform = null, patch = null;
            // Transform and patch are only read for MSI packages; for other types they are saved
            // as null even if the boxes hold text.
            if (SelectedType == PackageType.Msi)
            {
                transform = SourceFile.Clean(MstBox.Text);
                patch = SourceFile.Clean(MspBox.Text);
                if (transform.Length > 0)
                {
                    string problem = SourceFile.Validate(transform, "The .mst transform file");
                    if (problem != null) return Fail(problem, MstBox);
                }
                if (patch.Length > 0)
                {
                    string problem = SourceFile.Validate(patch, "The .msp patch file");
                    if (problem != null) return Fail(problem, MspBox);
                }
            }

            // 1 to 1440 minutes, so at most one day.
            if (!int.TryParse(TimeoutBox.Text.Trim(), out int timeout) || timeout < 1 || timeout > 1440)
                return Fail("Timeout must be a number of minutes between 1 and 1440.", TimeoutBox);

            // Surrounding quotes are stripped, so a pasted "C:\Logs\x.log" is accepted.
            if (!LogPathHelper.IsValidTargetPath(LogBox.Text.Trim().Trim('"')))
                return Fail("Enter the log location as a path ON THE TARGET computer, for example " +
                            "C:\\Logs\\install.log (or a folder such as C:\\Logs\\ to get a generated file name).", LogBox);

            InstallCheck check = null;
            if (SkipCheck.IsChecked == true)
            {
                check = ReadInstallCheck();
                // ReadInstallCheck has already shown its own message.
                if (check == null) return null;
            }

            return new PackageEntry
            {
                Name = name,
                Folder = folder,
                PackageType = SelectedType,
                PackagePath = packagePath,
                TransformPath = string.IsNullOrEmpty(transform) ? null : transform,
                PatchPath = string.IsNullOrEmpty(patch) ? null : patch,
                Arguments = ArgsBox.Text.Trim(),
                RebootOption = SelectedReboot,
                TimeoutMinutes = timeout,
                SkipIfInstalled = check != null,
                InstallCheck = check,
            };
        }

        /// <summary>Where the installer log file is expected on the target computer.</summary>
        public string LogPath => LogBox.Text.Trim().Trim('"');

        /// <summary>Name the package had when it was loaded (for renaming in place).</summary>
        public string OriginalName => _originalName;

        /// <summary>Called after a successful save with the name that now goes on disk.</summary>
        public void MarkClean(string savedName)
        {
            // Later saves treat savedName as the current name, so a second rename is applied to
            // the right package.
            _originalName = savedName;
            IsNew = false;
            IsDirty = false;
        }

        // ---------- events ----------------------------------------------------------------------

        private void Selection_Changed(object sender, SelectionChangedEventArgs e) => Any_Changed(sender, e);

        private void Any_Changed(object sender, RoutedEventArgs e)
        {
            // Programmatic loads never mark the editor dirty.
            if (_loading) return;
            IsDirty = true;
            UpdatePreview();
            Dirtied?.Invoke(this, EventArgs.Empty);
        }

        private void TypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null while ItemsSource is being replaced; nothing is done then.
            if (TypeBox.SelectedItem == null) return;
            UpdateTypeUi();
            Any_Changed(sender, e);
        }

        private void UpdateTypeUi()
        {
            Visibility V(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
            bool direct = IsDirect;

            PackageLabel.Visibility = PackageBox.Visibility = PackageButton.Visibility = V(!direct);
            FcPanel.Visibility = V(SelectedType == PackageType.FileCopy);
            RegPanel.Visibility = V(SelectedType == PackageType.Registry);
            ArgsLabel.Visibility = ArgsBox.Visibility =
                RebootLabel.Visibility = RebootBox.Visibility = V(!direct);
            TimeoutLabel.Visibility = TimeoutBox.Visibility = SkipCheck.Visibility =
                LogLabel.Visibility = LogBox.Visibility = V(!direct);
            // For installer types, the detect panel follows the SkipCheck box.
            DetectPanel.Visibility = direct
                ? Visibility.Collapsed
                : (SkipCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed);
            PreviewLabel.Text = direct ? "Action preview" : "Command preview";

            var msi = SelectedType == PackageType.Msi;
            MstLabel.Visibility = MstBox.Visibility = MstButton.Visibility = V(msi);
            MspLabel.Visibility = MspBox.Visibility = MspButton.Visibility = V(msi);

            UpdateDetectRows();
        }

        private void SkipCheck_Changed(object sender, RoutedEventArgs e)
        {
            DetectPanel.Visibility = SkipCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Ticking the check fills the product code from the MSI, but only if the box is empty.
            if (SkipCheck.IsChecked == true) AutoFillProductCode(onlyIfEmpty: true);
            Any_Changed(sender, e);
        }

        private void DetectTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDetectRows();
            AutoFillProductCode(onlyIfEmpty: true);
            Any_Changed(sender, e);
        }

        private void UpdateDetectRows()
        {
            Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
            if (DetectTypeBox?.SelectedItem == null || DetectCodeButton == null) return;   // still loading
            var check = SelectedCheck;
            ProductCodeLabel.Visibility = ProductCodeBox.Visibility = Vis(check == InstallCheckType.MsiProductCode);
            // The Detect button is only shown for MSI packages, because only an .msi file has a
            // ProductCode to read.
            DetectCodeButton.Visibility = Vis(check == InstallCheckType.MsiProductCode && SelectedType == PackageType.Msi);
            FilePathLabel.Visibility = FilePathBox.Visibility = MinVersionLabel.Visibility = MinVersionBox.Visibility
                = Vis(check == InstallCheckType.FileExists);
            RegKeyLabel.Visibility = RegKeyBox.Visibility = RegNameLabel.Visibility = RegNameBox.Visibility
                = RegValueLabel.Visibility = RegValueBox.Visibility = Vis(check == InstallCheckType.RegistryValue);
        }

        private void DetectCode_Click(object sender, RoutedEventArgs e)
        {
            string problem = SourceFile.Validate(SourceFile.Clean(PackageBox.Text), "The .msi package");
            if (problem != null) { MessageBox.Show(Window.GetWindow(this), problem, "Detect product code", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (!AutoFillProductCode(onlyIfEmpty: false))
            {
                MessageBox.Show(Window.GetWindow(this), "Could not read the ProductCode from this MSI. Enter it manually.",
                    "Detect product code", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Any_Changed(sender, e);
        }

        private bool AutoFillProductCode(bool onlyIfEmpty)
        {
            // Acts only for an MSI package with a product-code check; in every other case it
            // returns false and changes nothing.
            if (SelectedType != PackageType.Msi || SelectedCheck != InstallCheckType.MsiProductCode) return false;
            if (onlyIfEmpty && !string.IsNullOrWhiteSpace(ProductCodeBox.Text)) return false;

            string path = SourceFile.Clean(PackageBox.Text);
            // A path that does not exist on this PC returns false without trying to open it.
            if (!File.Exists(path)) return false;
            string code = MsiInfo.TryReadProductCode(path);
            if (code == null) return false;
            ProductCodeBox.Text = code;
            return true;
        }

        // ---------- browsing --------------------------------------------------------------------

        private void BrowsePackage_Click(object sender, RoutedEventArgs e)
        {
            string filter = SelectedType switch
            {
                PackageType.Msi => "MSI installers (*.msi)|*.msi|All files (*.*)|*.*",
                PackageType.Exe => "Programs (*.exe)|*.exe|All files (*.*)|*.*",
                PackageType.Batch => "Batch files (*.bat;*.cmd)|*.bat;*.cmd|All files (*.*)|*.*",
                _ => "PowerShell scripts (*.ps1)|*.ps1|All files (*.*)|*.*",
            };
            var dialog = new OpenFileDialog
            {
                Title = "Choose the package to deploy",
                Filter = filter,
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                PackageBox.Text = dialog.FileName;
                // A newly chosen MSI clears the old product code, so the auto-fill on the next
                // line reads the new one.
                if (SelectedType == PackageType.Msi) ProductCodeBox.Clear();
                AutoFillProductCode(onlyIfEmpty: true);
                // The name is only filled when it is empty, for example "setup.msi" becomes
                // "setup".
                if (string.IsNullOrWhiteSpace(NameBox.Text))
                    NameBox.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
                // Not forced, so a log path the user typed is kept.
                SuggestLogPath(force: false);
                Any_Changed(sender, e);
            }
        }

        private void BrowseMst_Click(object sender, RoutedEventArgs e) =>
            BrowseInto(MstBox, "Transform (*.mst)|*.mst|All files (*.*)|*.*");

        private void BrowseMsp_Click(object sender, RoutedEventArgs e) =>
            BrowseInto(MspBox, "Patch (*.msp)|*.msp|All files (*.*)|*.*");

        private void BrowseInto(TextBox box, string filter)
        {
            var dialog = new OpenFileDialog { Filter = filter };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                box.Text = dialog.FileName;
                Any_Changed(this, new RoutedEventArgs());
            }
        }

        // ---------- log path --------------------------------------------------------------------

        private void LogBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Once the user types, the log path stops following the package file.
            if (!_settingLog) _logAutoFilled = false;   // they typed their own
            Any_Changed(sender, e);
        }

        private void PackageBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (LogBox != null) SuggestLogPath(force: false);   // guard: loads run before this box exists
            Any_Changed(sender, e);
        }

        /// <summary>
        /// Fills in the log path from the package file name - but only while the field is empty or
        /// still untouched, unless forced.
        /// </summary>
        private void SuggestLogPath(bool force)
        {
            if (LogBox == null) return;
            // An empty box is always refilled, even after the user typed over the suggestion.
            if (!force && !_logAutoFilled && !string.IsNullOrWhiteSpace(LogBox.Text)) return;

            string source = string.IsNullOrWhiteSpace(PackageBox.Text)
                ? "install.exe" : Path.GetFileName(SourceFile.Clean(PackageBox.Text));
            // The flag is set around the write so LogBox_TextChanged does not treat it as typing.
            _settingLog = true;
            LogBox.Text = LogPathHelper.DefaultLogPath(source, DateTime.Now);
            _settingLog = false;
            _logAutoFilled = true;
        }

        // ---------- preview & validation --------------------------------------------------------

        private void UpdatePreview()
        {
            // Text and selection events can arrive before these controls exist or before a type is
            // selected.
            if (PreviewBox == null || TypeBox?.SelectedItem == null) return;

            if (SelectedType == PackageType.Registry)
            {
                string script = RegistryTools.Preview(RegPanel.Entries);
                PreviewBox.Text = script.Length == 0
                    ? "(no entries yet)"
                    : "Applied through WMI (StdRegProv), shown here as the equivalent reg.exe commands:\n" + script;
                return;
            }
            if (SelectedType == PackageType.FileCopy)
            {
                PreviewBox.Text = FileCopyPreview();
                return;
            }
            PreviewBox.Text = CommandPreview.For(SelectedType, PackageBox.Text, MstBox.Text, MspBox.Text, ArgsBox.Text);
        }

        private string FileCopyPreview()
        {
            if (FcPanel.Source.Length == 0 || FcPanel.Destination.Length == 0)
                return "Choose a source and a destination to see what will be copied.";

            // The source is checked from this PC. If it cannot be reached, the preview gives a
            // general description instead of failing.
            string shape = Directory.Exists(FcPanel.Source)
                ? (FcPanel.Recursive ? "folder and its subfolders" : "folder (top level only)")
                : (File.Exists(FcPanel.Source) ? "file"
                    : (FcPanel.Recursive ? "file or folder (and subfolders; not reachable from this PC right now)"
                                         : "file or folder (not reachable from this PC right now)"));
            string policy = FcPanel.Policy switch
            {
                OverwritePolicy.Always => "overwrite files that exist",
                OverwritePolicy.IfNewer => "overwrite only if the source is newer",
                _ => "skip files that exist",
            };
            // The example is only added when the destination contains tokens for
            // TargetPathExpander.
            string example = TargetPathExpander.PreviewExample(FcPanel.Destination);
            return $"Copy {shape}\n  from  {FcPanel.Source}\n  to    {FcPanel.Destination}"
                 + (TargetPathExpander.HasTokens(FcPanel.Destination)
                        ? "   (for example " + example + ")" : "")
                 + $"\n  over the admin share (\\\\<target>\\C$\\...), create missing folders, {policy}, delete nothing.";
        }

        private InstallCheck ReadInstallCheck()
        {
            var check = new InstallCheck { Type = SelectedCheck };
            switch (check.Type)
            {
                case InstallCheckType.MsiProductCode:
                {
                    // A blank box is filled from the MSI first, so ticking the check and saving
                    // can pass without typing a code.
                    AutoFillProductCode(onlyIfEmpty: true);
                    // Accepts a GUID with or without braces and in either case.
                    var m = Regex.Match(ProductCodeBox.Text.Trim(),
                        "^\\{?([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})\\}?$");
                    if (!m.Success)
                    {
                        Fail("Enter the MSI product code as a GUID, e.g. " +
                            "{12345678-1234-1234-1234-123456789ABC}" +
                            (SelectedType == PackageType.Msi ? ", or click 'Detect from MSI'." : "."), ProductCodeBox);
                        return null;
                    }
                    // Stored in one form, upper case in braces:
                    // "12345678-abcd-1234-1234-123456789abc" becomes
                    // "{12345678-ABCD-1234-1234-123456789ABC}". The box is updated to match.
                    check.ProductCode = "{" + m.Groups[1].Value.ToUpperInvariant() + "}";
                    ProductCodeBox.Text = check.ProductCode;
                    break;
                }
                case InstallCheckType.FileExists:
                    check.FilePath = FilePathBox.Text.Trim().Trim('"');
                    // Requires a drive-letter path such as C:\...; relative paths and
                    // \\server\share paths are rejected.
                    if (!Regex.IsMatch(check.FilePath, @"^[A-Za-z]:\\.+"))
                    {
                        Fail("Enter the full path of the file ON THE TARGET, e.g. C:\\Program Files\\App\\app.exe", FilePathBox);
                        return null;
                    }
                    check.MinVersion = MinVersionBox.Text.Trim();
                    // An empty minimum version is allowed and means that any version passes.
                    if (check.MinVersion.Length > 0 && !InstallDetector.TryParseVersion(check.MinVersion, out _))
                    {
                        Fail("The minimum version must look like 2.1 or 2.1.0.5.", MinVersionBox);
                        return null;
                    }
                    break;
                case InstallCheckType.RegistryValue:
                    check.RegistryKey = RegKeyBox.Text.Trim();
                    // NormalizeRegistryKey is used here only to validate; the trimmed text is
                    // saved as typed.
                    try { InstallDetector.NormalizeRegistryKey(check.RegistryKey); }
                    catch (ArgumentException ex) { Fail(ex.Message, RegKeyBox); return null; }
                    check.RegistryValueName = RegNameBox.Text.Trim();
                    check.RegistryExpectedValue = RegValueBox.Text.Trim();
                    // A value name without an expected value is allowed, but an expected value
                    // needs a name.
                    if (check.RegistryValueName.Length == 0 && check.RegistryExpectedValue.Length > 0)
                    {
                        Fail("An expected value needs a value name.", RegNameBox);
                        return null;
                    }
                    break;
            }
            return check;
        }

        /// <summary>Shows a message, focuses the field, and returns null for TryRead's early return.</summary>
        private PackageEntry Fail(string message, Control focus)
        {
            // In quiet mode no message is shown and focus stays put, but null is still returned so
            // the read stops.
            if (_quietRead) return null;
            MessageBox.Show(Window.GetWindow(this), message, "Check your entries", MessageBoxButton.OK, MessageBoxImage.Warning);
            focus.Focus();
            return null;
        }

        // ---------- button events ----------------------------------------------------------------

        private void Save_Click(object sender, RoutedEventArgs e) => SaveRequested?.Invoke(this, EventArgs.Empty);
        private void Delete_Click(object sender, RoutedEventArgs e) => DeleteRequested?.Invoke(this, EventArgs.Empty);
        private void Duplicate_Click(object sender, RoutedEventArgs e) => DuplicateRequested?.Invoke(this, EventArgs.Empty);
        private void Move_Click(object sender, RoutedEventArgs e) => MoveRequested?.Invoke(this, EventArgs.Empty);
        private void Schedule_Click(object sender, RoutedEventArgs e) => ScheduleRequested?.Invoke(this, EventArgs.Empty);
    }
}
