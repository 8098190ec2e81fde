/*
 * Runs the main window of a deployment tool: a navigation tree picks which of five panes is
 * visible (welcome, package editor, deployment history, target list editor, help), and handlers
 * behind menus and editor events change the package library, target lists and history. OpenStores
 * picks service mode or local mode once, at construction. That choice, held in _serviceMode,
 * decides where saves go, which texts are shown and whether service-only windows open.
 * Programmatic tree changes run with _suppressTree set, so they skip the unsaved-edits check. A
 * 15-second timer polls service status for the status pill, and service history writes queue on
 * _historyChain, which each reload waits for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using AutoDeployKit.Models;
using AutoDeployKit.Services;
using AutoDeployKit.ServiceUi;
using AutoDeployKit.Shared;

namespace AutoDeployKit;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only in OpenStores, which the constructor calls once, so the window keeps one mode for
    /// its lifetime. A service that starts later is only reported on the status pill.
    /// </summary>
    private bool _serviceMode;
    /// <summary>
    /// Reentrancy guard for RefreshServiceStatus. That method is async void and is started by the
    /// timer and by several dialog handlers, so a call arriving while another is still awaiting
    /// returns at once instead of sending a second status query.
    /// </summary>
    private bool _statusBusy;
    private readonly PackageLibrary _library;
    private readonly TargetListStore _lists;
    private readonly HistoryStore _history;
    /// <summary>
    /// True while code selects or rebuilds tree items itself, so NavTree_SelectedItemChanged
    /// ignores those changes and neither asks about unsaved edits nor redraws panes.
    /// </summary>
    private bool _suppressTree;
    private string _editingListName; // null while composing a new list
    /// <summary>
    /// Set the first time RefreshHistory fills the status filter. ApplyHistoryFilter returns early
    /// until then, which also absorbs the SelectionChanged raised while the filter is being filled.
    /// </summary>
    private bool _historyFilterReady;
    /// <summary>
    /// Drives RefreshServiceStatus. It is started in InitServiceUi, and a DispatcherTimer ticks on
    /// the UI thread, so the handler can touch controls directly.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private Task _historyChain = Task.CompletedTask; // serialises service writes

    public MainWindow()
    {
        // InitializeComponent must run before any named control is touched. The stores are opened
        // next because RebuildTree below reads _library and _lists.
        InitializeComponent();
        (_library, _lists, _history) = OpenStores(
            out var libWarn, out var listWarn, out var histWarn);
        // The box gets a delegate rather than a list, so every call reads the current value of
        // _lists.Lists, even after saves or imports.
        TargetListHostsBox.ListsProvider = () => _lists.Lists;
        Title = VersionInfo.Title;
        WelcomeVersionText.Text = "Version " + AppVersion.Title;
        WelcomeBuildText.Text = VersionInfo.BuildText();
        WhatsNewList.ItemsSource = HelpDocument.WhatsNewFor(AppVersion.Numeric);
        VersionText.Text = VersionInfo.StatusBarText();
        // The tree must exist before SelectByKey can find the Welcome node. That selection is made
        // with the tree muted, so ShowWelcome has to be called explicitly to show the pane.
        RebuildTree();
        SelectByKey("welcome");
        ShowWelcome();

        // Runs after the stores are opened because its texts depend on whether service mode was
        // reached; it also starts the status timer.
        InitServiceUi();

        // Gathers the three possible load warnings, drops the null ones, and shows the rest in one
        // box once the window has loaded, so the box appears over the visible window rather than
        // during construction.
        var warnings = new[] { libWarn, listWarn, histWarn }.Where(w => w != null).ToList();
        if (warnings.Count > 0)
        {
            Loaded += (_, _) => MessageBox.Show(
                this, string.Join("\n\n", warnings), "AutoDeployKit",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // The app normally works through its service: packages, target lists and history live in the
    // service database (%ProgramData%), schedules, runbooks, credential profiles and retries run
    // without this window. When the service is absent or refuses the caller, the app keeps working on
    // the 1.5 files in %APPDATA% so users are never blocked.
    private (PackageLibrary, TargetListStore, HistoryStore) OpenStores(
        out string? libWarn, out string? listWarn, out string? histWarn)
    {
        // All three warnings start null; only the failures below set them.
        libWarn = listWarn = histWarn = null;
        // Service mode needs both a successful connect attempt within 1500 ms and IsConnected;
        // otherwise the local branch below runs.
        var svc = ServiceClient.Instance;
        if (svc.TryConnect(1500) && svc.IsConnected)
        {
            // The library, list and history reads share one try block. If any of them throws,
            // nothing from the service is kept and the whole app falls back to local files.
            try
            {
                // Runs before history.list, so pending local jobs are sent to the service before
                // its history is read. It swallows its own errors, so it never causes the local
                // fallback.
                SyncLocalHistory(svc);
                var dto = svc.Call<LibraryPayload>("library.get", null, 3000);
                var listDtos = svc.Call<List<TargetListDto>>("lists.get", null, 3000);
                // Limit asks for at most 500 jobs. Each call here has a 3000 ms timeout.
                var jobs = svc.Call<List<HistoryJob>>("history.list",
                    new HistoryQuery { Limit = 500 }, 3000);
                // The library is created with a null path and filled from the service payload.
                // ReconcileFolders is then applied to those packages and folders before anything
                // displays them.
                var lib = new PackageLibrary(null)
                {
                    Packages = dto.Packages,
                    Folders = dto.Folders,
                };
                lib.ReconcileFolders();
                // The payload gets new lists built with collection spreads. They hold the same
                // entries but are not the list objects the window keeps editing.
                lib.SaveHandler = l => svc.Call<bool>("library.save",
                    new LibraryPayload { Packages = [.. l.Packages], Folders = [.. l.Folders] }, 3000);
                // Service DTOs are mapped to TargetList objects field by field. The save handler
                // maps them back and copies Hosts into a new list on every save.
                var lists = new TargetListStore(null)
                {
                    Lists = listDtos.Select(x => new TargetList
                    { Name = x.Name, Hosts = x.Hosts, CredentialProfileId = x.CredentialProfileId }).ToList(),
                    SaveHandler = s => svc.Call<bool>("lists.save",
                        s.Lists.Select(l => new TargetListDto
                            { Name = l.Name, Hosts = [.. l.Hosts], CredentialProfileId = l.CredentialProfileId })
                         .ToList(), 3000),
                };
                // ReplaceAll loads the fetched jobs. The handlers assigned next send single
                // upserts and clears to the service.
                var history = new HistoryStore(null);
                history.ReplaceAll(jobs);
                history.UpsertHandler = job =>
                {
                    // Snapshot the job as JSON now so a later change cannot interleave with the write;
                    // a failed write is reported instead of silently losing the run from history.
                    var snapshot = JsonSerializer.SerializeToElement(job, PipeProtocol.Json);
                    // Each write is chained onto the previous one, so writes run one at a time on
                    // the thread pool, in the order jobs were reported, and never on the UI
                    // thread. ContinueWith without options runs even after a faulted antecedent,
                    // and the try inside keeps each link from faulting anyway.
                    _historyChain = _historyChain.ContinueWith(_ =>
                    {
                        try { svc.Call<bool>("history.upsert", snapshot, 3000); }
                        catch (Exception ex)
                        {
                            // The continuation runs off the UI thread, so the status text is set
                            // through the dispatcher.
                            Dispatcher.BeginInvoke(
                                () => SetStatus("Could not record the job in AutoDeployKit Service: " + ex.Message));
                        }
                    }, TaskScheduler.Default);
                };
                // Clearing is a synchronous call with a 3000 ms timeout.
                history.ClearHandler = () => svc.Call<bool>("history.clear", null, 3000);
                // Service mode is declared only after all three stores have loaded from the
                // service.
                _serviceMode = true;
                return (lib, lists, history);
            }
            catch (Exception ex)
            {
                // Only libWarn carries the service failure; the local loads below may still set
                // listWarn and histWarn.
                libWarn = "AutoDeployKit Service answered but the library could not be loaded (" +
                          ex.Message + "). Working in local mode with the 1.5 files.";
            }
        }

        _serviceMode = false;
        // Local mode: each store loads from its default location and may report its own warning.
        var library = PackageLibrary.Load(null, out var warning);
        var localLists = TargetListStore.Load(null, out listWarn);
        var localHistory = HistoryStore.Load(null, out histWarn);
        // ??= keeps a service failure message in libWarn ahead of the local library's own warning,
        // so at most one library warning is shown.
        libWarn ??= warning;
        return (library, localLists, localHistory);
    }

    // Jobs queued in the 1.5 local history while the service was down are copied into the service
    // database once it is back, so nothing typed earlier disappears.
    private static void SyncLocalHistory(ServiceClient svc)
    {
        // The local history is loaded only to read its pending jobs; its load warning is
        // discarded.
        try
        {
            var local = HistoryStore.Load(null, out _);
            // Jobs are sent one by one. If any upsert throws, the loop stops, ClearPending is not
            // called and the catch below swallows the error, so the pending jobs are not cleared.
            foreach (var job in local.PendingJobs())
                svc.Call<bool>("history.upsert", JsonSerializer.SerializeToElement(job, PipeProtocol.Json), 3000);
            // Clears only when the pending file exists.
            if (File.Exists(local.PendingPath)) local.ClearPending();
        }
        catch { /* local sync is best effort */ }
    }

    /// <summary>
    /// In service mode, save error messages name the service database instead of a file path.
    /// </summary>
    private string StorageLabel(string localPath) => _serviceMode
        ? "AutoDeployKit Service database"
        : localPath;

    // ------------------------------------------------------------------ service UI ---

    // Describes where the data is kept, then polls the service every 15 seconds for the status pill.
    private void InitServiceUi()
    {
        var svc = ServiceClient.Instance;
        if (_serviceMode)
        {
            WelcomeStorageText.Text =
                "Connected to AutoDeployKit Service on " + svc.Hello?.MachineName + ". Packages, " +
                "target lists, schedules, runbooks, credential profiles and history are kept in its " +
                "database (%ProgramData%\\AutoDeployKit\\autodeploykit.db). Schedules and retries run even " +
                "when this app is closed. Deploy Now still asks for credentials and never stores them.";
        }
        else
        {
            var hello = svc.Hello;
            // In local mode, a Hello with CallerAllowed false means the service answered but
            // refused this account; every other case is described as the service not running.
            if (hello != null && !hello.CallerAllowed)
            {
                WelcomeStorageText.Text =
                    "AutoDeployKit Service is running but refused your account: " +
                    (hello.DeniedReason ?? "access denied") + " The app is in local mode (1.5 files " +
                    "in %APPDATA%\\AutoDeployKit).";
            }
            else
            {
                WelcomeStorageText.Text =
                    "AutoDeployKit Service is not running, so the app is in local mode: packages, " +
                    "target lists and history use the 1.5 files in %APPDATA%\\AutoDeployKit. Schedules, " +
                    "runbooks, credential profiles and retries need the service (installed and started " +
                    "by the AutoDeployKit MSI).";
            }
        }
        // The version label is refreshed here and again on each status poll.
        UpdateVersionText();

        // The tick handler is attached before Start, and one refresh runs at once, so the pill is
        // filled without waiting out the first 15 seconds.
        _statusTimer.Tick += (_, _) => RefreshServiceStatus();
        _statusTimer.Start();
        RefreshServiceStatus();
    }

    private async void RefreshServiceStatus()
    {
        // The finally block below clears the flag on every path, including exceptions, so later
        // ticks are never blocked.
        if (_statusBusy) return;
        _statusBusy = true;
        var svc = ServiceClient.Instance;
        try
        {
            // In local mode the service is only probed, never asked for status, because the stores
            // are already bound to local files. TryConnect runs on a worker thread with an 800 ms
            // limit, so a slow probe does not freeze the window.
            if (!_serviceMode)
            {
                // Once the service becomes reachable, tell the user to reopen the app so it uses
                // the service database.
                if (await Task.Run(() => svc.TryConnect(800)) && svc.IsConnected)
                {
                    // Yellow marks a service that became reachable after startup. This window
                    // keeps using its local stores until it is reopened.
                    SetPill(Ui.YellowBg, Ui.YellowFg, "Service: available - reopen AutoDeployKit",
                        "AutoDeployKit Service started after this window opened.");
                }
                else
                {
                    // A Hello that refuses the caller gets a red access-denied pill; otherwise the
                    // service counts as not running.
                    var hello = svc.Hello;
                    if (hello != null && !hello.CallerAllowed)
                        SetPill(Ui.RedBg, Ui.RedFg, "Service: access denied", hello.DeniedReason ?? "");
                    else
                        SetPill(Ui.GrayBg, Ui.GrayFg, "Service: not running (local mode)",
                            "Schedules, runbooks and credential profiles need AutoDeployKit Service.");
                }
                // Local mode has no job counts, so the detail text and the failed badge are
                // cleared on every local poll.
                ServiceDetailText.Text = "";
                FailedBadge.Visibility = Visibility.Collapsed;
                UpdateVersionText();
                return;
            }

            // Awaited, so the UI thread stays free during the status query. A refusal and any
            // other failure are handled by the two catch blocks below.
            var status = await svc.CallAsync<ServiceStatusDto>("status");
            UpdateVersionText();
            SetPill(Ui.GreenBg, Ui.GreenFg,
                status.RunningAsWindowsService ? "Service: connected" : "Service: connected (test mode)",
                $"AutoDeployKit Service {status.ServiceVersion} on {status.MachineName}, running as " +
                $"{status.ServiceAccount}. You: {status.CallerName}.");

            // Only non-zero counts are listed. Example: 2 running jobs, no retries and a schedule
            // named Nightly next due Monday at 2 AM give "2 job(s) running  ·  Next: Nightly Mon
            // 2:00 AM".
            var bits = new List<string>();
            if (status.RunningJobs > 0) bits.Add($"{status.RunningJobs} job(s) running");
            if (status.TargetsWaitingRetry > 0)
                bits.Add($"{status.TargetsWaitingRetry} target(s) waiting for retry");
            // The pattern only tests that a next time exists; the interpolation formats
            // status.NextScheduleAt itself with the ddd h:mm tt pattern.
            if (status.NextScheduleAt is { } next)
                bits.Add($"Next: {status.NextScheduleName} {status.NextScheduleAt:ddd h:mm tt}");
            ServiceDetailText.Text = string.Join("  ·  ", bits);

            // Singular wording is used only for exactly one failed job, and the badge is hidden
            // when the count is zero.
            FailedBadge.Content = status.FailedJobsUnacknowledged == 1
                ? "1 failed job" : $"{status.FailedJobsUnacknowledged} failed jobs";
            FailedBadge.Visibility = status.FailedJobsUnacknowledged > 0
                ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (ServiceCallException ex) when (ex.IsAccessDenied)
        {
            // An access refusal keeps the detail text from the last successful poll; the general
            // failure below clears it.
            SetPill(Ui.RedBg, Ui.RedFg, "Service: access denied", ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception turns the pill red with its message. The window stays in service
            // mode, so the next tick queries the status again.
            SetPill(Ui.RedBg, Ui.RedFg, "Service: disconnected", ex.Message);
            ServiceDetailText.Text = "";
        }
        finally { _statusBusy = false; } // never wedge the poller if any dispatch path throws
    }

    private void UpdateVersionText()
    {
        // The label turns red and semi-bold when VersionInfo reports a mismatch, and the tooltip
        // then names both versions.
        VersionText.Text = VersionInfo.StatusBarText();
        var mismatch = VersionInfo.Mismatch;
        VersionText.Foreground = mismatch
            ? Ui.RedFg
            : Ui.GrayFg;
        VersionText.FontWeight = mismatch ? FontWeights.SemiBold : FontWeights.Normal;
        VersionText.ToolTip = mismatch
            ? $"The app is {VersionInfo.Short} but the service is {VersionInfo.ServiceVersion}. " +
              "They should match: finish the upgrade or restart the AutoDeployKit Service."
            : "App version | service version.";
    }

    private void SetPill(System.Windows.Media.Brush bg, System.Windows.Media.Brush fg, string text, string tip)
    {
        ServicePill.Background = bg;
        ServicePillText.Foreground = fg;
        ServicePillText.Text = text;
        ServicePill.ToolTip = tip;
    }

    private void ReloadHistoryFromService()
    {
        // Local history has nothing to reload from.
        if (!_serviceMode) return;
        try
        {
            // Wait returns false after 3 seconds rather than throwing, so a slow write only delays
            // the read. The list read next may then lack the newest run.
            _historyChain.Wait(TimeSpan.FromSeconds(3)); // don't read before prior writes land
            // The service list replaces the in-memory history as a whole, with the same 500-job
            // limit as at startup. A failure keeps the old list and is reported on the status bar.
            _history.ReplaceAll(ServiceClient.Instance.Call<List<HistoryJob>>("history.list",
                new HistoryQuery { Limit = 500 }, 3000));
        }
        catch (Exception ex)
        {
            SetStatus("Could not refresh history from AutoDeployKit Service: " + ex.Message);
        }
    }

    private void LoadListProfileChoices(long? selected)
    {
        // Always offers the service account choice; in local mode it is the only live option.
        var choices = new List<CredentialChoice>
        {
            new() { Mode = CredentialMode.ServiceAccount, Label = "No profile (AutoDeployKit Service account)" },
        };
        // Profiles are fetched only in service mode. If the call fails, the box still holds the
        // service-account entry.
        if (_serviceMode)
        {
            try
            {
                foreach (var p in ServiceClient.Instance.Call<List<CredentialProfileDto>>("profiles.list", null, 3000))
                    choices.Add(new CredentialChoice
                    {
                        Mode = CredentialMode.Profile,
                        ProfileId = p.Id,
                        Label = $"Profile: {p.Name} ({p.UserName})" + (p.CanDecrypt ? "" : " - needs password"),
                    });
            }
            catch (Exception ex) { SetStatus("Could not load credential profiles: " + ex.Message); }
        }
        TargetListProfileBox.ItemsSource = choices;
        // Selects the choice whose ProfileId equals the given id. A null id, or an id the service
        // no longer lists, falls back to the service-account entry at index 0.
        TargetListProfileBox.SelectedItem =
            choices.FirstOrDefault(i => i.ProfileId == selected && selected.HasValue) ?? choices[0];
        // The box is disabled in local mode, so its only entry stays selected.
        TargetListProfileBox.IsEnabled = _serviceMode;
        TargetListProfileHint.Text = _serviceMode
            ? "Used by service jobs set to \"Target list default\". Deploy Now still asks."
            : "Credential profiles need AutoDeployKit Service.";
    }

    /// <summary>
    /// Returns an id only in service mode and only when a profile entry is selected. The
    /// service-account entry, or local mode, gives null, which SaveTargetList_Click stores as no
    /// profile.
    /// </summary>
    private long? SelectedListProfileId()
        => _serviceMode && TargetListProfileBox.SelectedItem is CredentialChoice { Mode: CredentialMode.Profile } c
            ? c.ProfileId : null;

    private void Schedules_Click(object sender, RoutedEventArgs e)
    {
        // Service windows are opened only after Ui.RequireService agrees. Once the modal dialog
        // closes, the status pill is refreshed at once.
        if (!Ui.RequireService(this, "Schedules")) return;
        new SchedulesWindow(null) { Owner = this }.ShowDialog();
        RefreshServiceStatus();
    }

    private void Runbooks_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.RequireService(this, "Runbooks")) return;
        new RunbooksWindow { Owner = this }.ShowDialog();
    }

    private void Jobs_Click(object sender, RoutedEventArgs e) => OpenJobs();

    /// <summary>
    /// failedOnly is passed to JobsWindow, and FailedBadge_Click passes true. After the dialog
    /// closes, the history grid is reloaded only when it is the visible pane.
    /// </summary>
    private void OpenJobs(bool failedOnly = false)
    {
        if (!Ui.RequireService(this, "Service jobs")) return;
        new JobsWindow(failedOnly) { Owner = this }.ShowDialog();
        RefreshServiceStatus();
        if (HistoryPane.Visibility == Visibility.Visible) RefreshHistory();
    }

    private void Credentials_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.RequireService(this, "Credential profiles")) return;
        new CredentialProfilesWindow { Owner = this }.ShowDialog();
        // Profiles may have changed in the dialog, so the list pane's choices are rebuilt, keeping
        // the current selection when its id is still listed.
        if (TargetListPane.Visibility == Visibility.Visible)
            LoadListProfileChoices(SelectedListProfileId());
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    /// <summary>
    /// In service mode the dialog opens directly. In local mode it opens without RequireService
    /// only when Hello refuses the caller but allows managing access. Whenever that access case
    /// holds, the "access" tab is opened instead of tab.
    /// </summary>
    private void OpenSettings(string tab = null)
    {
        var hello = ServiceClient.Instance.Hello;
        var accessFix = hello is { CallerAllowed: false, CanManageAccess: true };
        if (!_serviceMode && !accessFix && !Ui.RequireService(this, "Settings")) return;
        new SettingsWindow(accessFix ? "access" : tab) { Owner = this }.ShowDialog();
        RefreshServiceStatus();
    }

    private void FailedBadge_Click(object sender, RoutedEventArgs e) => OpenJobs(failedOnly: true);

    private void ServicePill_Click(object sender, MouseButtonEventArgs e) => OpenSettings();

    // ------------------------------------------------------------------ tree ---

    private void RebuildTree(TreeNode select = null, bool selectPackagesRoot = false)
    {
        // The key to select comes from select first, then from selectPackagesRoot, then from the
        // current selection, so a plain rebuild keeps the same node when its key still exists.
        // Keys carry a kind prefix, for example "pkg:Name" or "list:Name".
        var keyToSelect = select?.Key ?? (selectPackagesRoot ? "packages" : SelectedNode()?.Key);

        // Clearing and refilling the tree changes its selection, so the selection handler is muted
        // until the rebuild is done.
        _suppressTree = true;
        NavTree.Items.Clear();

        NavTree.Items.Add(Node(TreeKind.Welcome, "Welcome", "welcome", "Get started with AutoDeployKit.", IconKind.Welcome));

        var packagesRoot = Node(TreeKind.PackagesRoot, "Packages",
            "packages", "Your packages and folders. The library starts empty.", IconKind.PackageRoot);
        // The empty folder path is the root, and BuildFolderChildren recurses from there.
        foreach (var child in BuildFolderChildren(""))
            packagesRoot.Items.Add(child);
        NavTree.Items.Add(packagesRoot);

        // "All Deployments" covers every run type: Deploy Now, schedules, runbooks and retries.
        var deployRoot = Node(TreeKind.DeploymentsRoot, "All Deployments",
            "history", "Every run: Deploy Now, schedules, runbooks and retries.", IconKind.History);
        NavTree.Items.Add(deployRoot);

        var listsRoot = Node(TreeKind.TargetListsRoot, "Target Lists",
            "lists", "Named groups of hostnames or IP addresses.", IconKind.TargetLists);
        // List nodes keep the store's order, while folders and packages are sorted.
        foreach (var list in _lists.Lists)
        {
            listsRoot.Items.Add(Node(TreeKind.TargetList, list.Name,
                "list:" + list.Name, $"{list.Hosts.Count} computer(s)", IconKind.TargetList));
        }
        NavTree.Items.Add(listsRoot);

        NavTree.Items.Add(Node(TreeKind.Help, "Help", "help",
            "How to use AutoDeployKit.", IconKind.HelpBook));

        packagesRoot.IsExpanded = true;
        listsRoot.IsExpanded = true;
        _suppressTree = false;

        // SelectByKey mutes the tree itself, so reselecting here redraws no pane; callers show the
        // pane they need. A key that no longer exists leaves nothing selected.
        if (keyToSelect is not null)
            SelectByKey(keyToSelect);
    }

    /// <summary>
    /// Lazily yields the tree items under one folder path: first the subfolders, each filled by
    /// recursion, then the packages, each group sorted by culture-aware case-insensitive name. A
    /// folder belongs here when PackageFolder.Parent of its path equals folder; a package belongs
    /// here when its normalised Folder does. The empty string means the root.
    /// </summary>
    private IEnumerable<TreeViewItem> BuildFolderChildren(string folder)
    {
        var subs = _library.Folders
            .Where(f => AutoDeployKit.Services.PackageFolder.Parent(f) == folder)
            .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase);

        foreach (var sub in subs)
        {
            // The title shows only the last path segment, while the key and tooltip keep the full
            // path, which CurrentFolder reads back from the key.
            var item = Node(TreeKind.Folder, AutoDeployKit.Services.PackageFolder.Leaf(sub), "folder:" + sub, sub, IconKind.FolderOpen);
            item.IsExpanded = true;
            foreach (var child in BuildFolderChildren(sub))
                item.Items.Add(child);
            yield return item;
        }

        foreach (var pkg in _library.Packages
                     .Where(p => AutoDeployKit.Services.PackageFolder.Normalize(p.Folder) == folder)
                     .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            yield return Node(TreeKind.Package, pkg.Name, "pkg:" + pkg.Name, pkg.Summary, IconFor(pkg.PackageType));
        }
    }

    /// <summary>
    /// Builds a tree item with an icon and label header and a TreeNode in Tag, which FindItem and
    /// SelectedNode read back. Top-level kinds are drawn semi-bold, and packages and target lists
    /// get context menus.
    /// </summary>
    private TreeViewItem Node(TreeKind kind, string title, string key, string tip, IconKind iconKind)
    {
        var icon = new AppIcon
        {
            Kind = iconKind,
            IconSize = 16,
            Tinted = true,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var label = new TextBlock
        {
            Text = title,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = kind is TreeKind.Welcome or TreeKind.PackagesRoot or TreeKind.DeploymentsRoot
                            or TreeKind.TargetListsRoot or TreeKind.Help ? FontWeights.SemiBold : FontWeights.Normal,
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { icon, label },
        };

        var item = new TreeViewItem
        {
            Header = header,
            Tag = new TreeNode(kind, key, title),
            ToolTip = tip,
        };

        // Folder icons follow the expanded state. Folders are built expanded, so they start with
        // the open icon.
        if (kind == TreeKind.Folder)
        {
            item.Expanded += (_, _) => icon.Kind = IconKind.FolderOpen;
            item.Collapsed += (_, _) => icon.Kind = IconKind.Folder;
        }

        if (kind == TreeKind.Package)
        {
            var menu = new ContextMenu();
            // Copied into a local so each item's menu handlers use that item's own title.
            var packageName = title;
            var deploy = new MenuItem { Header = "Deploy Now..." };
            // Checks for unsaved edits first, then selects and shows this package, so
            // DeployNow_Click picks it up from the tree selection.
            deploy.Click += (_, _) => { if (!ConfirmLeavePackage()) return; SelectByKey("pkg:" + packageName); ShowSelection(); DeployNow_Click(this, new RoutedEventArgs()); };
            var scheduleItem = new MenuItem { Header = "Schedule..." };
            scheduleItem.Click += (_, _) => SchedulePackage(packageName);
            menu.Items.Add(deploy);
            menu.Items.Add(scheduleItem);
            item.ContextMenu = menu;
        }

        // The list is looked up by name when the menu item is clicked, not when the tree is built.
        if (kind == TreeKind.TargetList)
        {
            var menu = new ContextMenu();
            var test = new MenuItem { Header = "Test connection..." };
            var listName = title;
            test.Click += (_, _) => OpenTestConnection(listName);
            menu.Items.Add(test);
            item.ContextMenu = menu;
        }

        return item;
    }

    /// <summary>
    /// Package types without their own icon get the generic one.
    /// </summary>
    private static IconKind IconFor(PackageType type) => type switch
    {
        PackageType.Msi => IconKind.PackageMsi,
        PackageType.Exe => IconKind.PackageExe,
        PackageType.PowerShell => IconKind.PackagePowerShell,
        PackageType.Batch => IconKind.PackageBatch,
        PackageType.FileCopy => IconKind.PackageFileCopy,
        PackageType.Registry => IconKind.PackageRegistry,
        _ => IconKind.PackageGeneric,
    };

    /// <summary>
    /// Selects and scrolls to the first item with this key without running
    /// NavTree_SelectedItemChanged. If no item has the key, the selection is left as it was.
    /// </summary>
    private void SelectByKey(string key)
    {
        _suppressTree = true;
        var item = FindItem(NavTree.Items, key);
        if (item is not null)
        {
            item.IsSelected = true;
            item.BringIntoView();
        }
        _suppressTree = false;
    }

    /// <summary>
    /// Depth-first search through every item and its children. Returns the first item whose
    /// TreeNode key equals key, or null.
    /// </summary>
    private static TreeViewItem FindItem(ItemCollection items, object key)
    {
        foreach (TreeViewItem item in items)
        {
            if (item.Tag is TreeNode n && Equals(n.Key, key)) return item;
            var found = FindItem(item.Items, key);
            if (found is not null) return found;
        }
        return null;
    }

    private TreeNode SelectedNode() => (NavTree.SelectedItem as TreeViewItem)?.Tag as TreeNode;

    private void NavTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Programmatic changes are ignored; only user selections are checked for unsaved edits.
        if (_suppressTree) return;

        // Refuse to leave a package with unsaved edits.
        if (!ConfirmLeavePackage())
        {
            // When the user cancels, the old item is reselected with the tree muted, so the editor
            // and its edits stay in place. If the old value is not a TreeViewItem, the new
            // selection stays but the pane is not changed.
            if (e.OldValue is TreeViewItem old)
            {
                _suppressTree = true;
                old.IsSelected = true;
                _suppressTree = false;
            }
            return;
        }

        ShowSelection();
    }

    private void ShowSelection()
    {
        // Maps the selected node to a pane. Kinds without a pane of their own show Welcome. A
        // package that cannot be found returns early, so the status text is not reset in that
        // case.
        var node = SelectedNode();
        if (node is null) { ShowWelcome(); return; }

        switch (node.Kind)
        {
            case TreeKind.Welcome:
                ShowWelcome();
                break;

            case TreeKind.Help:
                ShowHelpPane();
                break;

            case TreeKind.Package:
                // Packages are found by node title. If it is no longer in the library, Welcome is
                // shown instead.
                var package = _library.Find(node.Title);
                if (package is null) { ShowWelcome(); return; }
                ShowOnly(PackagePane);
                PackagePaneTitle.Text = package.Name;
                // Also fills this package's runs grid from the in-memory history.
                Editor.LoadEntry(package, _library.Folders);
                RefreshPackageJobs(package.Name);
                break;

            case TreeKind.PackagesRoot:
            case TreeKind.Folder:
                // Folders and the packages root show the welcome surface.
                ShowWelcome();
                break;

            case TreeKind.DeploymentsRoot:
                ShowOnly(HistoryPane);
                RefreshHistory();
                break;

            case TreeKind.TargetListsRoot:
                ShowWelcome();
                break;

            case TreeKind.TargetList:
                ShowOnly(TargetListPane);
                var list = _lists.Find(node.Title);
                // A list missing from the store leaves the pane empty and _editingListName null,
                // so saving treats it as a new list.
                _editingListName = list?.Name;
                TargetListNameBox.Text = list?.Name ?? "";
                TargetListHostsBox.Text = list is null ? "" : string.Join(Environment.NewLine, list.Hosts);
                LoadListProfileChoices(list?.CredentialProfileId);
                break;
        }

        SetStatus("Ready.");
    }

    private void ShowWelcome() => ShowOnly(WelcomePane);

    private void ShowHelpPane()
    {
        ShowOnly(HelpPane);
        HelpPane.Reload();
    }

    /// <summary>
    /// After this call exactly one of the five panes is visible. Passing any other element hides
    /// all five.
    /// </summary>
    private void ShowOnly(UIElement pane)
    {
        PackagePane.Visibility = pane == PackagePane ? Visibility.Visible : Visibility.Collapsed;
        HistoryPane.Visibility = pane == HistoryPane ? Visibility.Visible : Visibility.Collapsed;
        TargetListPane.Visibility = pane == TargetListPane ? Visibility.Visible : Visibility.Collapsed;
        WelcomePane.Visibility = pane == WelcomePane ? Visibility.Visible : Visibility.Collapsed;
        HelpPane.Visibility = pane == HelpPane ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns true when leaving is fine: the package pane is hidden, the editor is clean, the user
    /// picks No to discard, or Yes and the save succeeds. Cancel, closing the box, or a failed save
    /// return false, so callers stay where they are.
    /// </summary>
    private bool ConfirmLeavePackage()
    {
        if (PackagePane.Visibility != Visibility.Visible || !Editor.IsDirty) return true;

        var r = MessageBox.Show(this,
            "This package has unsaved changes. Save them before leaving?",
            "Unsaved package", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return r switch
        {
            MessageBoxResult.Yes => SaveCurrentPackage(),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    // ------------------------------------------------------------------ packages ---

    private void NewPackage_Click(object sender, RoutedEventArgs e)
    {
        // One Create button; the three package kinds are a flyout from it, each with its artwork.
        var menu = new ContextMenu();
        // Local helper that adds one flyout entry whose click starts a new package of the given
        // type. The installer entry starts from PackageType.Msi.
        void Add(string text, string tip, IconKind icon, PackageType type)
        {
            var item = new MenuItem
            {
                Header = text,
                ToolTip = tip,
                Icon = new AppIcon { Kind = icon, IconSize = 20, Width = 20, Height = 20 },
            };
            item.Click += (_, _) => StartNewPackage(type);
            menu.Items.Add(item);
        }
        Add("Installer package (MSI, setup.exe, script)",
            "Install software from an MSI, a setup program, a PowerShell script or a batch file",
            IconKind.PackageMsi, PackageType.Msi);
        Add("File Copy package", "Copy a file or a folder to a path on each target",
            IconKind.PackageFileCopy, PackageType.FileCopy);
        Add("Reg Add package", "Set or delete registry values and keys on each target (import a .reg file if you have one)",
            IconKind.PackageRegistry, PackageType.Registry);
        // When raised by a control, the menu opens below it; otherwise it uses its default
        // placement.
        if (sender is FrameworkElement host)
        {
            menu.PlacementTarget = host;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        }
        menu.IsOpen = true;
    }

    private void StartNewPackage(PackageType type)
    {
        // The editor is about to be replaced, so unsaved edits are checked first. The folder is
        // read before the pane changes, so the new package starts in the folder of the selected
        // folder or package.
        if (!ConfirmLeavePackage()) return;
        var folder = CurrentFolder();
        ShowOnly(PackagePane);
        PackagePaneTitle.Text = type switch
        {
            PackageType.FileCopy => "New File Copy package",
            PackageType.Registry => "New Reg Add package",
            _ => "New package",
        };
        Editor.LoadNew(folder, _library.Folders, type);
        SetStatus("Fill in the package, then click Save package.");
    }

    /// <summary>
    /// Returns the folder implied by the tree selection. A folder node gives its path from its key,
    /// or its title if the key lacks the prefix. A package gives its own folder, and anything else
    /// gives the empty root path.
    /// </summary>
    private string CurrentFolder()
    {
        var node = SelectedNode();
        if (node?.Kind == TreeKind.Folder)
            return node.Key.StartsWith("folder:") ? node.Key["folder:".Length..] : node.Title;
        if (node?.Kind == TreeKind.Package)
            return _library.Find(node.Title)?.Folder ?? "";
        return "";
    }

    // Ctrl+S saves the visible editor whatever has focus: package or target list.
    private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // When neither editor is visible, the shortcut does nothing.
        if (PackagePane.Visibility == Visibility.Visible) SaveCurrentPackage();
        else if (TargetListPane.Visibility == Visibility.Visible) SaveTargetList_Click(sender, e);
    }

    private void Editor_Save(object sender, EventArgs e) => SaveCurrentPackage();

    /// <summary>
    /// Reads and validates the editor, refuses a name used by another package, removes the old
    /// entry on a rename, then upserts, saves and rebuilds the tree with the package selected.
    /// Returns false on invalid input, a name clash or a failed save, and ConfirmLeavePackage
    /// passes that result on.
    /// </summary>
    private bool SaveCurrentPackage()
    {
        var entry = Editor.TryRead(focusInvalid: true);
        if (entry is null) return false;

        var existing = _library.Find(entry.Name);
        // A clash is a found package whose name differs, case-insensitively, from the name being
        // edited. Example: editing "Chrome" and typing "Zoom" while "Zoom" exists is refused;
        // typing "chrome" is allowed because it matches the original.
        if (existing is not null && !string.Equals(existing.Name, Editor.OriginalName, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, $"A package named \"{entry.Name}\" already exists. Choose a different name.",
                "Package library", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // A null OriginalName means a new package. A change of case only is not a rename, so no
        // entry is removed first.
        if (Editor.OriginalName is not null
            && !string.Equals(Editor.OriginalName, entry.Name, StringComparison.OrdinalIgnoreCase))
        {
            _library.Remove(Editor.OriginalName); // renamed
        }

        _library.Upsert(entry);
        // If saving fails, the in-memory library already holds the change, but the editor stays
        // dirty and the tree is not rebuilt.
        if (!TrySaveLibrary()) return false;

        Editor.MarkClean(entry.Name);
        RebuildTree(new TreeNode(TreeKind.Package, "pkg:" + entry.Name, entry.Name));
        PackagePaneTitle.Text = entry.Name;
        SetStatus($"Saved \"{entry.Name}\".");
        return true;
    }

    private void Editor_Delete(object sender, EventArgs e)
    {
        // Uses the stored name or, for an unsaved editor, the name it holds now. If that name is
        // blank or not in the library, there is nothing to delete, so the pane closes and the
        // packages root is selected.
        var name = Editor.OriginalName ?? Editor.TryRead(focusInvalid: false)?.Name;
        if (string.IsNullOrWhiteSpace(name) || _library.Find(name) is null)
        {
            ShowWelcome();
            RebuildTree(selectPackagesRoot: true);
            return;
        }

        if (MessageBox.Show(this, $"Delete \"{name}\" from the library?", "Package library",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // As with saving, a failed save leaves the entry removed in memory but the tree unchanged.
        _library.Remove(name);
        if (!TrySaveLibrary()) return;
        RebuildTree(selectPackagesRoot: true);
        ShowWelcome();
        SetStatus($"Deleted \"{name}\".");
    }

    private void Editor_Duplicate(object sender, EventArgs e)
    {
        // Copies the editor content, unsaved changes included, under the name UniqueName gives for
        // the current name plus " copy". The editor keeps showing the original package.
        var entry = Editor.TryRead(focusInvalid: true);
        if (entry is null) return;

        entry.Name = _library.UniqueName(entry.Name + " copy");
        _library.Upsert(entry);
        if (!TrySaveLibrary()) return;
        RebuildTree(new TreeNode(TreeKind.Package, "pkg:" + entry.Name, entry.Name));
        SetStatus($"Created \"{entry.Name}\".");
    }

    private void Editor_Move(object sender, EventArgs e)
    {
        // Falls back to the stored entry when the editor content is invalid, so a package can be
        // moved without correcting the form. LoadEntry then reloads the editor from the moved
        // entry, which drops those unsaved edits.
        var entry = Editor.TryRead(focusInvalid: true) ??
                    (Editor.OriginalName is not null ? _library.Find(Editor.OriginalName) : null);
        if (entry is null) return;

        // PickFolder returns null for a cancel or an invalid path, and the empty string for the
        // root.
        var target = PickFolder("Move \"" + entry.Name + "\" to which folder? (Leave empty for the root.)", entry.Folder);
        if (target is null) return;

        entry.Folder = target;
        _library.Upsert(entry);
        if (!TrySaveLibrary()) return;
        Editor.LoadEntry(entry, _library.Folders);
        Editor.MarkClean(entry.Name);
        RebuildTree(new TreeNode(TreeKind.Package, "pkg:" + entry.Name, entry.Name));
        SetStatus($"Moved \"{entry.Name}\".");
    }

    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        // The new folder goes under the folder of the current selection, or at the root.
        var parent = CurrentFolder();
        var name = PromptDialog.Ask(this, "New folder",
            parent.Length == 0 ? "Folder name:" : $"Folder name (will be created under {parent}):", "");
        if (name is null) return;

        try
        {
            var path = AutoDeployKit.Services.PackageFolder.Combine(parent, name);
            // Existing folders are compared case-insensitively on the combined path, so "Tools"
            // and "tools" count as the same folder.
            if (_library.Folders.Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "That folder already exists.", "New folder",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _library.EnsureFolder(path);
            if (!TrySaveLibrary()) return;
            RebuildTree(new TreeNode(TreeKind.Folder, "folder:" + path, AutoDeployKit.Services.PackageFolder.Leaf(path)));
            SetStatus($"Created folder \"{path}\".");
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from the block above, such as one for an invalid name, is shown
            // as a warning and the tree is left unchanged.
            MessageBox.Show(this, ex.Message, "New folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns null when the prompt is cancelled or the path is invalid, the empty string for the
    /// literal "(root)" or blank input, and otherwise the normalised path. An empty initial value
    /// is shown as "(root)".
    /// </summary>
    private string PickFolder(string prompt, string initial)
    {
        var entered = PromptDialog.Ask(this, "Folder", prompt + "\n\nType a folder path, or (root).",
            string.IsNullOrEmpty(initial) ? "(root)" : initial);
        if (entered is null) return null;
        if (entered == "(root)" || entered.Trim().Length == 0) return "";
        try { return AutoDeployKit.Services.PackageFolder.Normalize(entered); }
        catch (ArgumentException ex)
        {
            MessageBox.Show(this, ex.Message, "Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>
    /// Wraps Save so callers get a message naming the storage instead of an exception. Returns
    /// false so the caller stops before updating the UI.
    /// </summary>
    private bool TrySaveLibrary()
    {
        try { _library.Save(); return true; }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the package library (" + StorageLabel(_library.FilePath) + "):\n" + ex.Message,
                "Package library", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    // ------------------------------------------------------------------ deploy ---

    private void DeployNow_Click(object sender, RoutedEventArgs e)
    {
        // Unsaved edits must be saved first, so the deployment uses what the editor shows. A
        // refused or failed save stops the deployment.
        if (PackagePane.Visibility == Visibility.Visible && Editor.IsDirty && !SaveCurrentPackage())
            return;

        // The package to preselect comes from the tree selection, else from the package open in
        // the editor. It may stay null and is passed on as is.
        PackageEntry package = null;
        var node = SelectedNode();
        if (node?.Kind == TreeKind.Package) package = _library.Find(node.Title);
        else if (PackagePane.Visibility == Visibility.Visible && Editor.OriginalName is not null)
            package = _library.Find(Editor.OriginalName);

        // An empty library stops here whatever is selected.
        if (_library.Packages.Count == 0)
        {
            MessageBox.Show(this, "Save a package first, then click Deploy Now.",
                "Deploy Now", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The log-path callback returns the editor's log path only for the package open in the
        // editor. Any other package gets the default path, built from its LogBaseName and the time
        // the callback runs.
        var window = new DeployWindow(_library, _lists, package, ConfirmReboot,
            p => PackagePane.Visibility == Visibility.Visible
                 && Editor.OriginalName is not null
                 && string.Equals(Editor.OriginalName, p.Name, StringComparison.OrdinalIgnoreCase)
                ? Editor.LogPath
                : LogPathHelper.DefaultLogPath(p.LogBaseName, DateTime.Now))
        { Owner = this };
        // Each reported job is updated when its Id is already in the history and added otherwise.
        // Then the visible history or package runs grid is refreshed.
        window.JobUpdated += (_, job) =>
        {
            if (_history.Jobs.Any(j => j.Id == job.Id)) _history.Update(job);
            else _history.Add(job);
            if (HistoryPane.Visibility == Visibility.Visible) RefreshHistory();
            if (PackagePane.Visibility == Visibility.Visible && Editor.OriginalName is not null)
                RefreshPackageJobs(Editor.OriginalName);
        };
        window.ShowDialog();

        // The status message is set only when the window reports a completed job.
        if (window.CompletedJob is not null)
            SetStatus($"Deployment of \"{window.CompletedJob.PackageName}\" finished.");
    }

    /// <summary>
    /// Callback passed to DeployWindow. Dispatcher.Invoke runs the question on the UI thread and
    /// blocks the caller until it is answered, so it can be called from a worker thread. Only Yes
    /// returns true.
    /// </summary>
    private bool ConfirmReboot(string target) =>
        Dispatcher.Invoke(() => MessageBox.Show(this,
            $"The installation on {target} finished but the computer needs to restart to complete it.\n\nRestart it now?",
            "Restart required", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);

    // ------------------------------------------------------------------ target lists ---

    private void NewTargetList_Click(object sender, RoutedEventArgs e)
    {
        // A null _editingListName marks the pane as a new list, so saving adds a list rather than
        // renaming one.
        if (!ConfirmLeavePackage()) return;
        ShowOnly(TargetListPane);
        _editingListName = null;
        TargetListNameBox.Text = "";
        TargetListHostsBox.Text = "";
        LoadListProfileChoices(null);
        TargetListNameBox.Focus();
        SetStatus("Enter a name and a list of computers, then Save list.");
    }

    private void SaveTargetList_Click(object sender, RoutedEventArgs e)
    {
        var name = TargetListNameBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Enter a name for this target list.", "Target list",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Rejected entries are reported, at most 20 of them listed, but the list is still saved
        // with the valid hosts.
        var hosts = TargetName.ParseList(TargetListHostsBox.Text, out var rejected);
        if (rejected.Count > 0)
        {
            MessageBox.Show(this, "These entries were ignored (not a hostname or IPv4 address):\n\n" +
                string.Join("\n", rejected.Take(20)), "Target list", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Same rule as for packages: a clash is a different list already using the name, a rename
        // removes the old entry first, and a change of case only is not a rename.
        var existing = _lists.Find(name);
        if (existing is not null &&
            !string.Equals(existing.Name, _editingListName, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, $"A target list named \"{name}\" already exists.", "Target list",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_editingListName is not null &&
            !string.Equals(_editingListName, name, StringComparison.OrdinalIgnoreCase))
        {
            _lists.Remove(_editingListName);
        }

        var list = new TargetList { Name = name, Hosts = hosts, CredentialProfileId = SelectedListProfileId() };
        _lists.Upsert(list);
        if (!TrySaveLists()) return;

        _editingListName = name;
        // The hosts box is rewritten from the parsed list, so rejected entries disappear from it
        // once the list is saved.
        TargetListHostsBox.Text = string.Join(Environment.NewLine, hosts);
        RebuildTree(new TreeNode(TreeKind.TargetList, "list:" + name, name));
        SetStatus($"Saved target list \"{name}\" ({hosts.Count} computer(s)).");
    }

    private void DeleteTargetList_Click(object sender, RoutedEventArgs e)
    {
        // A pane with no saved list behind it just closes.
        var name = _editingListName;
        if (name is null) { ShowWelcome(); return; }

        if (MessageBox.Show(this, $"Delete target list \"{name}\"?", "Target list",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _lists.Remove(name);
        if (!TrySaveLists()) return;
        // After deletion, the Target Lists root is selected.
        RebuildTree(new TreeNode(TreeKind.TargetListsRoot, "lists", "Target Lists"));
        ShowWelcome();
        SetStatus($"Deleted \"{name}\".");
    }

    private bool TrySaveLists()
    {
        try { _lists.Save(); return true; }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save target lists (" + StorageLabel(_lists.FilePath) + "):\n" + ex.Message,
                "Target lists", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    // ------------------------------------------------------------------ import / export ---

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Import",
            Filter = "AutoDeployKit files (*.json)|*.json|Text or CSV (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;

        // Text and CSV files are chosen by extension and read as host lists; every other file goes
        // through the content check below.
        var extension = Path.GetExtension(dlg.FileName);
        if (extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            ImportHostsAsNewList(dlg.FileName);
            return;
        }

        try
        {
            var text = File.ReadAllText(dlg.FileName);
            // A file whose text contains this marker anywhere, in any case, is imported as target
            // lists, and every other file as packages. The chosen importer reads the file again.
            if (text.Contains("AutoDeployKit-TargetLists", StringComparison.OrdinalIgnoreCase))
                ImportTargetListsFile(dlg.FileName);
            else
                ImportPackagesFile(dlg.FileName);
        }
        catch (Exception ex)
        {
            // Reading the file for the marker check can fail, and that failure is reported here.
            MessageBox.Show(this, "Could not read the file:\n" + ex.Message, "Import",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ImportHostsAsNewList(string path)
    {
        if (!ConfirmLeavePackage()) return;
        // The dialog starts with no existing hosts and the chosen file. Its result fills a fresh
        // target list pane, which is not saved until the user clicks Save list.
        var dlg = new ImportTargetsDialog([], path) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        NewTargetList_Click(this, new RoutedEventArgs());
        // The file name without extension becomes the suggested list name.
        TargetListNameBox.Text = Path.GetFileNameWithoutExtension(path);
        TargetListHostsBox.Text = string.Join(Environment.NewLine, dlg.Hosts);
    }

    private void ImportTargetListsFile(string path)
    {
        List<TargetList> incoming;
        // Only a format error is caught here.
        try { incoming = TargetListStore.ReadFile(path); }
        catch (LibraryFormatException ex)
        {
            MessageBox.Show(this, ex.Message, "Import target lists", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (incoming.Count == 0)
        {
            MessageBox.Show(this, "The file has no target lists.", "Import target lists",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        int imported = 0;
        foreach (var list in incoming)
        {
            // A name that already exists gets UniqueName's alternative, so imports never overwrite
            // lists. Duplicates within the file are handled too, because each list is upserted
            // before the next name is checked.
            list.Name = _lists.Find(list.Name) is null ? list.Name : _lists.UniqueName(list.Name);
            // Invalid hosts are dropped and duplicates removed without regard to case.
            list.Hosts = list.Hosts.Where(TargetName.IsValid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _lists.Upsert(list);
            imported++;
        }
        if (!TrySaveLists()) return;
        RebuildTree(new TreeNode(TreeKind.TargetListsRoot, "lists", "Target Lists"));
        SetStatus($"Imported {imported} target list(s).");
    }

    private async void ImportPackagesFile(string path)
    {
        LibraryImport import;
        // A format error ends the import before anything changes. A file that parses but holds no
        // packages is reported with its list of problems.
        try { import = PackageLibrary.ReadFile(path); }
        catch (LibraryFormatException ex)
        {
            MessageBox.Show(this, "Could not import " + Path.GetFileName(path) + ":\n\n" + ex.Message,
                "Import packages", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (import.Packages.Count == 0)
        {
            MessageBox.Show(this, "The file has no usable packages." +
                (import.Problems.Count > 0 ? "\n\n" + string.Join("\n", import.Problems) : ""),
                "Import packages", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Checking the source paths can stall on an unreachable share, so it runs on a worker
        // thread behind a wait cursor rather than freezing the window.
        Cursor = Cursors.Wait;
        List<string> missing;
        try
        {
            // Lists each source path that is not an existing file, formatted as "package: path". A
            // File Copy package may also point to an existing directory, which does not count as
            // missing.
            missing = await Task.Run(() => import.Packages
                .SelectMany(p => p.SourcePaths()
                    .Where(s => !File.Exists(s) && !(p.PackageType == PackageType.FileCopy && Directory.Exists(s)))
                    .Select(v => p.Name + ": " + v))
                .ToList());
        }
        finally { Cursor = null; }
        // Counts the imported packages whose names already exist, for the dialog. A null choice
        // means the user cancelled.
        var existing = import.Packages.Count(p => _library.Find(p.Name) is not null);
        var choice = ImportDialog.Choose(this, path, import.Packages.Count, _library.Packages.Count, existing,
            import.Problems, missing, import.FileVersion);
        if (choice is null) return;

        // The merge is built in a separate library, so a cancel during the duplicate prompts
        // returns before _library is touched. It starts from the current folders.
        var result = new PackageLibrary(_library.FilePath) { Folders = _library.Folders.ToList() };
        int added = 0, renamed = 0, skipped = 0;

        // Replace keeps only the imported packages and folders and drops the current ones.
        if (choice.Replace)
        {
            result.Folders = import.Folders.ToList();
            foreach (var p in import.Packages) { result.Upsert(p); added++; }
        }
        else
        {
            foreach (var p in _library.Packages) result.Upsert(p);
            foreach (var folder in import.Folders) result.EnsureFolder(folder);

            foreach (var p in import.Packages)
            {
                // A name not yet present is added as is. Example: importing A and B into a library
                // holding B with policy Rename adds A and then B under UniqueName's new name,
                // giving added 1 and renamed 1.
                if (result.Find(p.Name) is null) { result.Upsert(p); added++; continue; }

                var policy = choice.Duplicates;
                // Ask becomes Rename or Skip for this package only; Cancel abandons the whole
                // import.
                if (policy == DuplicatePolicy.Ask)
                {
                    var r = MessageBox.Show(this,
                        $"\"{p.Name}\" already exists in your library.\n\nYes = keep both (import as \"{result.UniqueName(p.Name)}\")\nNo = skip the imported one\nCancel = stop and import nothing",
                        "Duplicate package", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (r == MessageBoxResult.Cancel) return;
                    policy = r == MessageBoxResult.Yes ? DuplicatePolicy.Rename : DuplicatePolicy.Skip;
                }

                if (policy == DuplicatePolicy.Skip) { skipped++; continue; }

                // The imported object's own Name is changed before it is added.
                p.Name = result.UniqueName(p.Name);
                result.Upsert(p);
                renamed++;
            }
        }

        // Only here is the live library replaced, and ReconcileFolders runs before the save.
        _library.Packages = result.Packages;
        _library.Folders = result.Folders;
        _library.ReconcileFolders();
        if (!TrySaveLibrary()) return;

        RebuildTree(selectPackagesRoot: true);
        MessageBox.Show(this, choice.Replace
            ? $"Library replaced: {added} package(s) imported."
            : $"Imported {added + renamed} package(s): {added} new, {renamed} renamed, {skipped} skipped as duplicates.",
            "Import packages", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Target lists are exported when the Target Lists root or a list is selected; any other
        // selection exports packages.
        if (SelectedNode()?.Kind is TreeKind.TargetListsRoot or TreeKind.TargetList)
            ExportTargetLists();
        else
            ExportPackages();
    }

    private void ExportPackages()
    {
        if (_library.Packages.Count == 0)
        {
            MessageBox.Show(this, "The library is empty - save a package first, then export.",
                "Export packages", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // ExportDialog returns the packages to write, or null on cancel. All current folders are
        // written with them.
        var chosen = ExportDialog.Choose(this, _library.Packages);
        if (chosen is null) return;

        var dlg = new SaveFileDialog
        {
            Title = "Export packages",
            Filter = "AutoDeployKit library (*.json)|*.json",
            FileName = "AutoDeployKit-Library.json",
            DefaultExt = ".json",
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            PackageLibrary.Export(dlg.FileName, chosen, _library.Folders);
            MessageBox.Show(this, $"Exported {chosen.Count} package(s) to:\n{dlg.FileName}\n\nCredentials and target computers are not included.",
                "Export packages", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not write the file:\n" + ex.Message, "Export packages",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportTargetLists()
    {
        if (_lists.Lists.Count == 0)
        {
            MessageBox.Show(this, "There are no target lists to export.", "Export target lists",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "Export target lists",
            Filter = "AutoDeployKit target lists (*.json)|*.json",
            FileName = "AutoDeployKit-TargetLists.json",
            DefaultExt = ".json",
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // All lists are written unless a single list node is selected and that list still
            // exists.
            IEnumerable<TargetList> toWrite = _lists.Lists;
            var node = SelectedNode();
            if (node?.Kind == TreeKind.TargetList)
            {
                var single = _lists.Find(node.Title);
                if (single is not null) toWrite = new[] { single };
            }
            TargetListStore.Export(dlg.FileName, toWrite);
            MessageBox.Show(this, "Exported to:\n" + dlg.FileName, "Export target lists",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not write the file:\n" + ex.Message, "Export target lists",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ------------------------------------------------------------------ deployments ---

    private static readonly string[] HistoryStatuses =
        { "All statuses", "Succeeded", "Failed", "Partial", "Running", "Queued", "Waiting retry", "Cancelled" };

    /// <summary>
    /// Fills the status filter once, reloads from the service in service mode, sets the header text
    /// for the current mode, then reapplies the filter.
    /// </summary>
    private void RefreshHistory()
    {
        if (!_historyFilterReady)
        {
            // Setting ItemsSource and SelectedIndex raises SelectionChanged. ApplyHistoryFilter
            // returns at once while the flag is still false, so the grid is filled only once, at
            // the end of this method.
            HistoryStatusFilter.ItemsSource = HistoryStatuses;
            HistoryStatusFilter.SelectedIndex = 0;
            _historyFilterReady = true;
        }

        ReloadHistoryFromService();
        HistoryHeaderText.Text = _serviceMode
            ? "Every run, newest first: Deploy Now, scheduled runs, runbooks and retries, kept in AutoDeployKit Service's database (%ProgramData%\\AutoDeployKit\\autodeploykit.db). Double-click a run for the result of each target. Credentials are never stored. To see what is running now or what runs next, open Jobs."
            : "AutoDeployKit Service is not running, so this list shows only Deploy Now runs from this PC (kept in %APPDATA%\\AutoDeployKit\\history.json). When the service is running they are copied into its database and everything appears here together. Schedules and runbooks need the service.";
        ApplyHistoryFilter();
    }

    private void ApplyHistoryFilter()
    {
        if (!_historyFilterReady) return;

        // Index 0, "All statuses", matches every row; other entries are compared with
        // HistoryJobView.Status. "In progress", "Empty" and "Completed" are not in the filter, so
        // rows with those statuses show only under All statuses.
        var status = HistoryStatusFilter.SelectedItem as string ?? HistoryStatuses[0];
        var query = HistorySearchBox.Text.Trim();

        var views = _history.Jobs.Select(j => new HistoryJobView(j)).ToList();
        var filtered = views.Where(v =>
            (status == HistoryStatuses[0] || string.Equals(v.Status, status, StringComparison.OrdinalIgnoreCase)) &&
            (query.Length == 0 || v.Matches(query))).ToList();

        HistoryGrid.ItemsSource = filtered;
        // Example: 40 runs with 12 matching show "12 of 40 run(s)"; when nothing is filtered out,
        // only "40 run(s)".
        HistoryCountText.Text = filtered.Count == views.Count
            ? $"{views.Count} run(s)" : $"{filtered.Count} of {views.Count} run(s)";
    }

    private void HistoryFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyHistoryFilter();

    private void HistoryFilter_TextChanged(object sender, TextChangedEventArgs e) => ApplyHistoryFilter();

    private void HistoryGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Nothing happens when no row is selected.
        if (HistoryGrid.SelectedItem is not HistoryJobView view) return;
        // Only a double-click on a row opens the details, not one on the header or empty space.
        if (e.OriginalSource is DependencyObject source && FindParent<DataGridRow>(source) is null) return;
        // The window receives the computed status as well as the job.
        new HistoryDetailWindow(view.Job, view.Status) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Walks up from the clicked element and returns it or its first ancestor of type T, else null.
    /// It uses the visual parent and, for content elements such as text runs that have none, the
    /// logical parent.
    /// </summary>
    private static T FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (var current = child; current is not null;
             current = VisualTreeHelper.GetParent(current) ?? (current as FrameworkContentElement)?.Parent)
        {
            if (current is T match) return match;
        }
        return null;
    }

    private void HistoryJobs_Click(object sender, RoutedEventArgs e) => OpenJobs();

    private void HistorySchedule_Click(object sender, RoutedEventArgs e) =>
        OpenScheduleEditor(new SchedulePrefill
        {
            Origin = "Pick a package or runbook, the targets and when it should run.",
        });

    // "Schedule..." from the package right-click menu: opens the schedule editor with this package
    // already chosen.
    private void SchedulePackage(string name) => OpenScheduleEditor(new SchedulePrefill
    {
        Kind = JobItemKind.Package,
        ItemName = name,
        Origin = "New schedule for the package \"" + name + "\": add the targets, choose credentials and when it runs.",
    });

    private void Editor_Schedule(object sender, EventArgs e)
    {
        // A new or edited package must be saved before scheduling, so the schedule refers to a
        // stored package. Cancelling the prompt or a failed save stops here.
        if (Editor.IsNew || Editor.IsDirty)
        {
            if (MessageBox.Show(this, "Save this package first so the schedule can use it?", "Schedule",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            if (!SaveCurrentPackage()) return;
        }
        // After a successful save OriginalName holds the saved name.
        if (Editor.OriginalName is not null) SchedulePackage(Editor.OriginalName);
    }

    private void OpenScheduleEditor(SchedulePrefill prefill)
    {
        if (!Ui.RequireService(this, "Schedules")) return;
        new SchedulesWindow(prefill) { Owner = this }.ShowDialog();
        RefreshServiceStatus();
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // An empty history returns without asking.
        if (_history.Jobs.Count == 0) return;
        if (MessageBox.Show(this, _serviceMode
                ? "Clear all finished jobs from the AutoDeployKit Service history (Deploy Now and service jobs)? Running and waiting jobs are kept. This cannot be undone."
                : "Clear all deployment history on this PC? This cannot be undone.",
                "Clear history", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // In service mode RefreshHistory reloads from the service, so the grid then shows what the
        // service kept after the clear.
        _history.Clear();
        RefreshHistory();
        SetStatus("History cleared.");
    }

    private void RefreshPackageJobs(string packageName)
    {
        // Runs are matched by package name, culture-aware and case-insensitive. Setting
        // SelectedIndex to 0 below raises SelectionChanged, which fills the targets grid for the
        // first run.
        var runs = _history.Jobs
            .Where(j => string.Equals(j.PackageName, packageName, StringComparison.CurrentCultureIgnoreCase))
            .Select(j => new HistoryJobView(j))
            .ToList();
        PackageJobsGrid.ItemsSource = runs;
        // Cleared first, so an empty run list leaves no old targets showing.
        PackageJobTargetsGrid.ItemsSource = null;
        if (runs.Count > 0) PackageJobsGrid.SelectedIndex = 0;
    }

    private void PackageJobsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PackageJobTargetsGrid.ItemsSource = (PackageJobsGrid.SelectedItem as HistoryJobView)?.Targets;
    }

    // ------------------------------------------------------------------ test connection ---

    private void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        // Uses the hosts of the selected list; any other selection passes null to the window.
        IEnumerable<string> hosts = null;
        var node = SelectedNode();
        if (node?.Kind == TreeKind.TargetList)
        {
            var list = _lists.Find(node.Title);
            if (list is not null) hosts = list.Hosts;
        }
        OpenTestConnection(hosts);
    }

    /// <summary>
    /// The list is looked up by name when clicked. A list deleted after the tree was built passes
    /// null.
    /// </summary>
    private void OpenTestConnection(string listName)
    {
        var list = _lists.Find(listName);
        OpenTestConnection(list?.Hosts);
    }

    private void OpenTestConnection(IEnumerable<string> hosts)
    {
        new TestConnectionWindow(hosts, _lists) { Owner = this }.ShowDialog();
    }

    // ------------------------------------------------------------------ help ---

    private void Help_Click(object sender, RoutedEventArgs e) => ShowHelp();

    private void Help_Executed(object sender, ExecutedRoutedEventArgs e) => ShowHelp();

    private void ShowHelp()
    {
        // The tree is muted while selecting, so the help pane has to be shown explicitly.
        if (!ConfirmLeavePackage()) return;
        SelectByKey("help");
        ShowHelpPane();
        SetStatus("Help.");
    }

    private void WelcomeHelpFit_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmLeavePackage()) return;
        SelectByKey("help");
        ShowHelpPane();
        // Opens help at the section with this title.
        HelpPane.ShowSection("How Deployments, Jobs");
    }

    private void WelcomeHistory_Click(object sender, RoutedEventArgs e) => ShowAllDeployments();

    /// <summary>
    /// Public entry point that selects and shows All Deployments. Like a tree click, it stops when
    /// unsaved package edits are not resolved.
    /// </summary>
    public void ShowAllDeployments()
    {
        if (!ConfirmLeavePackage()) return;
        SelectByKey("history");
        ShowOnly(HistoryPane);
        RefreshHistory();
        SetStatus("All Deployments.");
    }

    private void SetStatus(string text)
    {
        StatusText.Text = text;
    }

    // ------------------------------------------------------------------ types ---

    private sealed record TreeNode(
        TreeKind Kind,   // node kind, not System.Type
        string Key,      // e.g. "pkg:Name", "folder:Path"
        string Title);

    /// <summary>
    /// Node draws Welcome, PackagesRoot, DeploymentsRoot, TargetListsRoot and Help semi-bold.
    /// </summary>
    private enum TreeKind
    {
        Welcome,
        PackagesRoot,
        Folder,
        Package,
        DeploymentsRoot,
        TargetListsRoot,
        TargetList,
        Help,
    }

    // One row of the deployment grids.
    private sealed class HistoryJobView
    {
        public HistoryJobView(HistoryJob job)
        {
            Job = job;
        }

        public HistoryJob Job { get; }

        /// <summary>
        /// An empty Source is shown as Deploy Now.
        /// </summary>
        public string Source => string.IsNullOrEmpty(Job.Source) ? "Deploy Now" : Job.Source;

        /// <summary>
        /// Searches the source, package name, path, Id, computed status and each target's name or
        /// message, all case-insensitive. Id uses ordinal comparison; the others use the current
        /// culture.
        /// </summary>
        public bool Matches(string q) =>
            Source.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || Job.PackageName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || Job.PackagePath.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || Job.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
            || Status.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || Job.Targets.Any(t => t.Target.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                 || t.Message.Contains(q, StringComparison.CurrentCultureIgnoreCase));

        /// <summary>
        /// Ids longer than 8 characters are cut to their first 8, and an empty Id shows a dash.
        /// </summary>
        public string ShortId => string.IsNullOrEmpty(Job.Id)
            ? "—"
            : Job.Id.Length > 8 ? Job.Id[..8] : Job.Id;

        public DateTime StartedAt => Job.StartedAt;

        public string PackageName => Job.PackageName;

        public int TargetCount => Job.Targets.Count;

        /// <summary>
        /// Counts the three installed states, including those needing or doing a reboot.
        /// </summary>
        public int Succeeded => Job.Targets.Count(t => t.Status is DeploymentStatus.Installed
            or DeploymentStatus.InstalledRebootRequired or DeploymentStatus.InstalledRebooting);

        /// <summary>
        /// Counts the failed, connection-failed, copy-failed and timed-out states.
        /// </summary>
        public int Failed => Job.Targets.Count(t => t.Status is DeploymentStatus.Failed
            or DeploymentStatus.ConnectionFailed or DeploymentStatus.CopyFailed or DeploymentStatus.TimedOut);

        public int Cancelled => Job.Targets.Count(t => t.Status == DeploymentStatus.Cancelled);

        public int Skipped => Job.Targets.Count(t => t.Status == DeploymentStatus.Skipped);

        public string Status
        {
            get
            {
                // A known State string decides first. A Failed job with at least one installed
                // target shows as Partial.
                switch (Job.State)
                {
                    case "Running": return "Running";
                    case "Queued": return "Queued";
                    case "WaitingRetry": return "Waiting retry";
                    case "Cancelled": return "Cancelled";
                    case "Succeeded": return "Succeeded";
                    case "Failed": return Succeeded > 0 ? "Partial" : "Failed";
                }

                // Other states are derived from the targets, in this order. Example: 3 finished
                // targets, 2 installed and 1 failed, give Partial; 3 targets all skipped give
                // Succeeded; no targets give Empty.
                if (Job.FinishedAt is null && Job.Targets.Count > 0 && Job.Targets.Any(t => t.FinishedAt is null))
                    return "In progress";
                if (Cancelled > 0 && Succeeded == 0 && Failed == 0) return "Cancelled";
                if (Failed == 0 && Cancelled == 0 && (Succeeded > 0 || (TargetCount > 0 && Skipped == TargetCount))) return "Succeeded";
                if (Succeeded == 0 && Failed > 0) return "Failed";
                if (Succeeded > 0 && (Failed > 0 || Cancelled > 0)) return "Partial";
                return TargetCount == 0 ? "Empty" : "Completed";
            }
        }

        public string Elapsed
        {
            get
            {
                // Ends at the job's finish time, else at the latest target finish time. A dash is
                // shown when neither exists or the end precedes the start. Example: 1 h 5 min 3 s
                // shows 1:05:03, and 4 min 7 s shows 4:07.
                var end = Job.FinishedAt;
                if (end is null && Job.Targets.Count > 0) end = Job.Targets.Max(t => t.FinishedAt);
                if (end is null) return "—";
                var span = end.Value - Job.StartedAt;
                if (span < TimeSpan.Zero) return "—";
                return span.TotalHours >= 1
                    ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
                    : $"{span.Minutes}:{span.Seconds:00}";
            }
        }

        public List<HistoryTarget> Targets => Job.Targets;
    }
}
