/*
 * Tests connectivity to a list of hosts and shows one grid row per host. Test_Click turns the box
 * text into valid names, optionally collects a credential, refills _rows with a TestRow per host,
 * and starts a RunOneAsync task for each row. Each task waits for a slot on a shared
 * SemaphoreSlim, runs TargetTester.TestAsync, and writes the result into its row through the UI
 * dispatcher. The row's change notifications then refresh the grid. The fields _cts and _busy are
 * shared with Cancel_Click, Close_Click and SetBusy, so a run can be cancelled or the window
 * closed while the tasks are still running.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AutoDeployKit.Models;
using AutoDeployKit.Services;

namespace AutoDeployKit
{
    // Standalone Test Connection. Credentials are optional here - checkbox:
    // the WMI check is the only one that runs with them, so when the box is
    // ticked the user is asked for credentials once before the run - every
    // host uses the same credentials, and they are disposed when the run ends.
    // Hosts can be entered, loaded from lists, or imported via TargetInputBox.
    // Each row shows overall status plus one column per check; everything
    // runs concurrently, capped at 16.
    public partial class TestConnectionWindow : Window
    {
        /// <summary>
        /// A new source is made for each run in Test_Click; Cancel and Close cancel whichever run
        /// is current.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// While set, Test_Click returns at once, and Close_Click asks before closing.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// This is the grid's ItemsSource; it is cleared at the start of each run, so the previous
        /// results disappear.
        /// </summary>
        private readonly ObservableCollection<TestRow> _rows = new();

        public TestConnectionWindow(IEnumerable<string> hosts = null, TargetListStore lists = null)
        {
            InitializeComponent();
            // With no store passed in, Load List is offered an empty set of lists.
            HostsBox.ListsProvider = () => lists?.Lists ?? [];
            ResultGrid.ItemsSource = _rows;
            if (hosts != null)
            {
                // Blank entries are dropped, the rest are trimmed, and case-insensitive duplicates
                // are removed, keeping the first. For example, "pc1", " PC1 " and "" become the
                // single line "pc1".
                var distinct = hosts.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                HostsBox.Text = string.Join(Environment.NewLine, distinct);
            }
            Loaded += (_, _) => HostsBox.Focus();
            // PreviewKeyDown tunnels, so F1 opens help even when the focus is inside the host box;
            // Handled stops the key going further.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.F1)
                {
                    HelpTopicWindow.Open(this, "Import formats");
                    e.Handled = true;
                }
            };
        }

        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Entries that aren't hostnames / IPv4 addresses are reported but
            // not tested.
            var hosts = TargetName.ParseList(HostsBox.Text, out var rejected);
            // At most 20 rejected entries are listed; the run still goes ahead with the valid
            // names.
            if (rejected.Count > 0)
                MessageBox.Show(this, (hosts.Count > 0 ? $"Using {hosts.Count} valid name(s). " : "")
                    + "Ignored (not a hostname or IPv4 address):\n\n" + string.Join("\n", rejected.Take(20)),
                    "Test Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
            if (hosts.Count == 0)
            {
                MessageBox.Show(this, "Enter at least one computer name, FQDN or IPv4 address.",
                    "Test Connection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Credentials are only required for the optional WMIC/CIM check; the rest of
            // the test runs without them. Ask only when that box is ticked.
            RemoteCredential cred = null;
            bool includeCred = IncludeCredBox.IsChecked == true;
            if (includeCred)
            {
                var cw = new CredentialWindow(hosts) { Owner = this };
                // Cancelling the credential dialog returns before any rows are cleared, so the
                // previous results stay on screen.
                if (cw.ShowDialog() != true) return;
                cred = cw.GetCredential();
            }

            _rows.Clear();
            foreach (var h in hosts) _rows.Add(new TestRow(h) { Status = "Testing" });
            _cts = new CancellationTokenSource();
            SetBusy(true);
            SummaryText.Text = "Testing...";

            // The slot count is min(16, max(1, hosts)): 3 hosts give 3 slots and 40 hosts give 16.
            using var gate = new SemaphoreSlim(Math.Min(16, Math.Max(1, hosts.Count)));
            var ct = _cts.Token;
            // ToList starts every task at once; concurrency is limited only because each task
            // waits on the gate itself.
            var tasks = _rows.Select(row => RunOneAsync(row, cred, includeCred, gate, ct)).ToList();
            try
            {
                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            {
                // Cancelled rows are marked by RunOneAsync.
            }
            finally
            {
                // The credential is shared by all tasks, so it is disposed only after WhenAll has
                // finished with every one of them.
                cred?.Dispose();
                SetBusy(false);
            }
            // Cancelled rows keep a null ReadyStatus and fall into no bucket. With 5 rows of which
            // 2 were cancelled, the three counts add up to 3 while the total reads 5.
            int ready = _rows.Count(r => r.ReadyStatus == TargetReadyStatus.Ready);
            int warn = _rows.Count(r => r.ReadyStatus == TargetReadyStatus.Warning);
            int down = _rows.Count(r => r.ReadyStatus == TargetReadyStatus.Unreachable);
            SummaryText.Text = $"Finished: {ready} ready, {warn} warning, {down} unreachable, {_rows.Count} total.";
        }

        private static async Task RunOneAsync(TestRow row, RemoteCredential cred, bool includeCred, SemaphoreSlim gate, CancellationToken ct)
        {
            // A row cancelled while still waiting never took a slot, so it returns before the
            // try/finally and does not call Release.
            try { await gate.WaitAsync(ct); }
            catch (OperationCanceledException) { row.ApplyCancelled(); return; }
            // ConfigureAwait(false) below can resume on a pool thread, so row updates are sent
            // through the application dispatcher.
            var dispatcher = Application.Current.Dispatcher;
            try
            {
                TargetTestResult result;
                try
                {
                    result = await TargetTester.TestAsync(row.Target, cred, includeCred, ct).ConfigureAwait(false);
                    await dispatcher.InvokeAsync(() => row.Apply(result));
                }
                catch (OperationCanceledException)
                {
                    await dispatcher.InvokeAsync(row.ApplyCancelled);
                    return;
                }
                catch (Exception ex)
                {
                    // Any failure other than cancellation is shown as Unreachable, with the
                    // exception's message.
                    await dispatcher.InvokeAsync(() =>
                    {
                        row.Status = "Unreachable";
                        row.ReadyStatus = TargetReadyStatus.Unreachable;
                        row.Message = ex.Message;
                    });
                    return;
                }
            }
            finally
            {
                // Releasing in finally frees the slot after success, failure or cancellation
                // alike, so later rows are not starved.
                gate.Release();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            // The button stays disabled until SetBusy runs again when the run ends.
            CancelButton.IsEnabled = false;
            SummaryText.Text = "Cancelling...";
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                if (MessageBox.Show(this, "A test is still running. Cancel and close?",
                        "Test Connection", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // The window closes straight away without waiting for the tasks; their updates
                // still go to the rows through the dispatcher.
                _cts?.Cancel();
            }
            Close();
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            TestButton.IsEnabled = !busy;
            CancelButton.IsEnabled = busy;
            HostsBox.IsEnabled = !busy;
            IncludeCredBox.IsEnabled = !busy;
        }

        /// <summary>
        /// Binding model for one grid row; each setter raises PropertyChanged so the grid cell
        /// refreshes.
        /// </summary>
        private sealed class TestRow : INotifyPropertyChanged
        {
            public TestRow(string target) => Target = target;
            public string Target { get; }
            /// <summary>
            /// Stays null until Apply runs, and so stays null for queued and cancelled rows.
            /// </summary>
            public TargetReadyStatus? ReadyStatus { get; set; }
            private string _status = "Queued";
            public string Status
            {
                get => _status;
                // The pill brushes are computed from Status, so they are announced together with
                // it.
                set { _status = value; OnChanged(); OnChanged(nameof(PillBackground)); OnChanged(nameof(PillForeground)); }
            }
            /// <summary>
            /// A dash stands for a check that has not run or reported yet.
            /// </summary>
            private string _dns = "—";
            public string DnsText { get => _dns; set { _dns = value; OnChanged(); } }
            private string _ping = "—";
            public string PingText { get => _ping; set { _ping = value; OnChanged(); } }
            private string _t445 = "—";
            public string Tcp445Text { get => _t445; set { _t445 = value; OnChanged(); } }
            private string _t135 = "—";
            public string Tcp135Text { get => _t135; set { _t135 = value; OnChanged(); } }
            private string _share = "—";
            public string ShareText { get => _share; set { _share = value; OnChanged(); } }
            private string _wmi = "—";
            public string WmiText { get => _wmi; set { _wmi = value; OnChanged(); } }
            private string _message = "";
            public string Message { get => _message; set { _message = value; OnChanged(); } }
            /// <summary>
            /// Any other status, such as "Queued" or "Cancelled", gets the muted colours.
            /// </summary>
            public Brush PillBackground => Status switch
            {
                "Ready" => PillBrushes.SuccessBg,
                "Warning" => PillBrushes.RebootBg,
                "Unreachable" => PillBrushes.FailedBg,
                "Testing" => PillBrushes.ProgressBg,
                _ => PillBrushes.MutedBg,
            };
            public Brush PillForeground => Status switch
            {
                "Ready" => PillBrushes.SuccessFg,
                "Warning" => PillBrushes.RebootFg,
                "Unreachable" => PillBrushes.FailedFg,
                "Testing" => PillBrushes.ProgressFg,
                _ => PillBrushes.MutedFg,
            };
            public void Apply(TargetTestResult result)
            {
                ReadyStatus = result.Overall;
                Status = result.OverallText;
                DnsText = result.DnsText;
                PingText = result.PingText;
                Tcp445Text = result.Tcp445Text;
                Tcp135Text = result.Tcp135Text;
                // The share and WMI columns show a result only if that check actually ran;
                // otherwise they stay as a dash.
                ShareText = result.ShareChecked ? result.ShareText : "—";
                WmiText = result.WmiChecked ? result.WmiText : "—";
                Message = result.Message;
            }
            /// <summary>
            /// ReadyStatus and the check columns are left unchanged, which keeps the row out of the
            /// ready/warning/unreachable counts.
            /// </summary>
            public void ApplyCancelled()
            {
                Status = "Cancelled";
                Message = "Cancelled.";
            }
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name when no name is passed.
            /// </summary>
            private void OnChanged([CallerMemberName] string name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
