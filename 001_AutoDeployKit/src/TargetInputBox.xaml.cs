using System.Windows;
using System.Windows.Controls;
using AutoDeployKit.Models;
using AutoDeployKit.Services;

namespace AutoDeployKit
{
    // A reusable multi-line target list box with quick actions:
    //   Load List   - pick saved target lists
    //   Import...   - opens the import dialog
    //   Help (?)    - opens the Import formats help topic
    //   a live count under the box
    // Keeps working as a plain multi-line TextBox because it exposes Text,
    // Hosts, TextChanged and Focus().
    public partial class TargetInputBox : UserControl
    {
        public TargetInputBox()
        {
            InitializeComponent();
            // Sets the placeholder and count for the starting text before any TextChanged has
            // fired.
            UpdateState();
        }

        // Supplies saved target lists for Load List.
        public Func<IReadOnlyList<TargetList>> ListsProvider { get; set; }

        // Supplies targets already in a session, so Import reports duplicates.
        public Func<IEnumerable<string>> ExistingProvider { get; set; }

        // Fires with the hosts chosen by Load List or Import, in place of
        // appending them, so a caller can handle them itself.
        // When no handler is set, the box appends the hosts itself.
        public event Action<IReadOnlyList<string>> HostsChosen;

        // Raised whenever the text in the inner box changes.
        public event TextChangedEventHandler TextChanged;

        public string Text
        {
            get => Box.Text;
            // Null becomes "", so the length checks in UpdateState never meet null.
            set => Box.Text = value ?? "";
        }

        public void Clear() => Box.Clear();

        public bool Focus() => Box.Focus();

        /// <summary>
        /// Parsed again on every read from the current text.
        /// </summary>
        public List<string> Hosts => TargetImport.Parse(Box.Text).Hosts;

        // The wrapped multi-line TextBox itself, for callers that need the
        // standard text-editing behaviour (undo, caret movement, etc.).
        public TextBox InnerBox => Box;

        // Pass-through to the inner TextBox's MinHeight, so callers can request
        // a taller box than the default 90px without reaching into the inner
        // control.
        public double BoxMinHeight
        {
            get => Box.MinHeight;
            set => Box.MinHeight = value;
        }

        // Append hosts to the end of the box (one per line), skipping any that
        // are already present. This is the default target when nothing picks a
        // different behaviour: Load List and Import both append.
        public void AppendHosts(IEnumerable<string> hosts)
        {
            var current = TargetImport.Parse(Box.Text).Hosts;
            // The match ignores case and only looks at hosts already in the box. Repeats within
            // hosts are not removed here.
            var add = hosts.Where(h => !current.Contains(h, StringComparer.OrdinalIgnoreCase)).ToList();
            if (add.Count == 0) return;
            // A separator is needed only when the last line is unterminated. "a" plus ["b"] gives
            // "a\r\nb\r\n", not "ab". Each append ends with "\r\n", so a following append adds
            // none.
            string sep = Box.Text.Length == 0 || Box.Text.EndsWith('\n') ? "" : "\r\n";
            Box.Text += sep + string.Join("\r\n", add) + "\r\n";
            Box.CaretIndex = Box.Text.Length;
        }

        private void Choose(IReadOnlyList<string> hosts)
        {
            // An empty selection raises nothing and appends nothing.
            if (hosts.Count == 0) return;
            if (HostsChosen != null) HostsChosen(hosts);
            else AppendHosts(hosts);
        }

        private void Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateState();
            TextChanged?.Invoke(this, e);
        }

        public void UpdateState()
        {
            // Returns early while Box is not yet connected, for example if TextChanged fires
            // during InitializeComponent.
            if (Box == null) return;
            Placeholder.Visibility = Box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            CountText.Text = TargetImport.CountText(Box.Text, ExistingProvider?.Invoke());
        }

        private void LoadList_Click(object sender, RoutedEventArgs e)
        {
            var picked = PickListsDialog.Choose(
                Window.GetWindow(this), ListsProvider?.Invoke() ?? []);
            if (picked == null) return;
            // Hosts from all picked lists are merged with case-insensitive repeats removed,
            // keeping the first spelling.
            Choose(picked.SelectMany(l => l.Hosts).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // The dialog sees the box's hosts and the session's hosts, so it can report duplicates
            // of either.
            var dlg = new ImportTargetsDialog(
                TargetImport.Parse(Box.Text).Hosts.Concat(ExistingProvider?.Invoke() ?? []))
            {
                Owner = Window.GetWindow(this),
            };
            // ShowDialog returns bool?, and only an explicit true imports.
            if (dlg.ShowDialog() == true) Choose(dlg.Hosts);
        }

        private void Formats_Click(object sender, RoutedEventArgs e)
            => HelpTopicWindow.Open(Window.GetWindow(this), "Import formats");
    }
}
