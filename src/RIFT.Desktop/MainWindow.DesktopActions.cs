/*
 * Connects the explorer window to a desktop shell and routes the shell's shortcut keys to files,
 * settings, terminal, transfers, sync, trash, agent and browser actions. DesktopAction is the hub:
 * it resolves the active session, selects that session's tab, then opens or reactivates the
 * matching window and registers it with the shell through Track. The address chrome rebuilds
 * breadcrumb segments from the current tab's path, either remote and slash-separated or local and
 * drive-rooted, and swaps with an editable text box. Chrome menus run every item through Guard,
 * and the sort and view choices change shared fields (sortField, ascending, compactView,
 * showHidden) before running Filter again. Two verification routines drive these actions against a
 * loopback session and save screenshots.
 */
using Microsoft.Win32;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sftp;
using RIFT.Sync;
using RIFT.VirtualDrive;
using RIFT.WindowsIntegration;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TransferEngine = RIFT.TransferEngine.TransferEngine;
using Task = System.Threading.Tasks.Task;

namespace RIFT.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Runs the transfers and terminal shortcuts against the current session and saves a screenshot
    /// of the host. It throws unless PrivateUiDesktop.Verified is set, a host is attached and the
    /// session's profile host is the loopback address.
    /// </summary>
    internal async Task RunConnectedDesktopActionsAsync(string root, string output)
    {
        if (!PrivateUiDesktop.Verified || DesktopHost is null || DesktopSession?.Profile.Host != "127.0.0.1") throw new InvalidOperationException();
        // Captured before the actions so the check below can confirm that the transfer view still
        // belongs to this same session object.
        var session = DesktopSession;
        await DesktopAction("transfers");
        if (!IsVisible || TransferPane.Visibility != Visibility.Visible || !ReferenceEquals(transferSession, session))
            throw new InvalidOperationException("Desktop transfer shortcut lost its active VDS");
        await RunTransferViewCheck(output, session, root);
        // Called twice so the check below can confirm that the second call reuses the terminal
        // window and does not add one, and that the host still owns it.
        await DesktopAction("terminal");
        await DesktopAction("terminal");
        if (terminalWindows.Count != 1 || !ReferenceEquals(terminalWindows.Values.Single().Owner, DesktopHost))
            throw new InvalidOperationException("Desktop terminal shortcut duplicated or lost its owner");
        var terminal = terminalWindows.Values.Single();
        // The terminal is stopped before its window is closed.
        await terminal.StopAsync();
        terminal.Close();
        await UiEvidence.CaptureAsync(DesktopHost, Path.Combine(output, "desktop-connected.png"));
    }

    /// <summary>
    /// For each language and theme pair, opens the agent and browser shortcuts twice each. It then
    /// requires exactly one window of each kind with nothing started, captures both windows, and
    /// closes them.
    /// </summary>
    internal async Task RunRemoteAppsLayoutFixtureAsync(string output)
    {
        if (!PrivateUiDesktop.Verified || DesktopSession?.Profile.Host != "127.0.0.1") throw new InvalidOperationException();
        var session = DesktopSession;
        foreach (var language in new[] { "tr", "en" })
        {
            foreach (var dark in new[] { true, false })
            {
                Localization.Apply(language); ThemeService.Apply(dark);
                await DesktopAction("agents");
                await DesktopAction("agents");
                await DesktopAction("browser");
                await DesktopAction("browser");
                if (agentWindows.Count != 1 || browserWindows.Count != 1 ||
                    agentWindows[session].FixtureHasStarted || browserWindows[session].FixtureHasStarted)
                    throw new InvalidOperationException("Remote app shortcuts duplicated windows or automatically started server processes");
                var agent = agentWindows[session]; var browser = browserWindows[session];
                await UiEvidence.CaptureAsync(agent, Path.Combine(output, "agents-" + language + "-" + (dark ? "dark" : "light") + ".png"));
                await UiEvidence.CaptureAsync(browser, Path.Combine(output, "browser-" + language + "-" + (dark ? "dark" : "light") + ".png"));
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside the windows' Closed event handlers.
                var agentsClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                var browserClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                agent.Closed += (_, _) => agentsClosed.TrySetResult();
                browser.Closed += (_, _) => browserClosed.TrySetResult();
                agent.Close(); browser.Close();
                // WaitAsync throws a TimeoutException after 10 seconds. After that, both
                // registries must be empty, because the Closed handlers added in DesktopAction
                // remove their entries.
                await Task.WhenAll(agentsClosed.Task, browserClosed.Task).WaitAsync(TimeSpan.FromSeconds(10));
                if (agentWindows.Count != 0 || browserWindows.Count != 0) throw new InvalidOperationException("Closed remote application windows remained registered");
            }
        }
        // The loop ends on "en" and the light theme, so the first language and the dark theme are
        // applied again here.
        Localization.Apply("tr"); ThemeService.Apply(true);
    }

    /// <summary>
    /// Sets the shell as owner once it has loaded and hides this window from the taskbar. Tray
    /// notifications are created only when the command line lacks "--ui-test". Any change to the
    /// profile collection raises DesktopStateChanged.
    /// </summary>
    internal void AttachDesktop(DesktopShellWindow desktop)
    {
        DesktopHost = desktop;
        desktop.Loaded += (_, _) => Owner = desktop;
        ShowInTaskbar = false;
        // The previous notifications object is disposed before it is replaced, so attaching again
        // leaves a single tray object.
        notifications?.Dispose();
        notifications = null;
        var args = Environment.GetCommandLineArgs();
        if (!args.Contains("--ui-test"))
        {
            notifications = new DesktopNotifications(desktop);
            notifications.Quit += desktop.QuitWorkspace;
        }
        profiles.CollectionChanged += (_, _) => DesktopStateChanged?.Invoke();
    }

    internal void ShowExplorerDesktop()
    {
        if (!IsVisible)
        {
            // The size is clamped from the host size. A 1500-wide host gives 1400, clamped to
            // 1200; a 700-high host gives 580, raised to 600.
            Width = Math.Min(1200, Math.Max(900, DesktopHost.ActualWidth - 100));
            Height = Math.Min(800, Math.Max(600, DesktopHost.ActualHeight - 120));
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Show();
        }
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // Registers this window with the shell under the "files" key each time it is shown.
        Activate(); DesktopHost?.Track(this, "files");
    }

    /// <summary>
    /// Raises the close button's Click event in code. This is allowed only when verified and
    /// started with "--ui-test".
    /// </summary>
    internal void CloseExplorerButtonFixture()
    {
        if (!PrivateUiDesktop.Verified || !Environment.GetCommandLineArgs().Contains("--ui-test"))
            throw new InvalidOperationException();
        ExplorerCloseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// DesktopStateChanged is raised after the guarded call completes, so the shell can refresh its
    /// profile view.
    /// </summary>
    internal async Task DesktopAddProfile(ConnectionProfile? profile = null)
    { await Guard(() => AddConnection(profile)); DesktopStateChanged?.Invoke(); }

    internal async Task DesktopConnect(ConnectionProfile profile)
    { await Guard(() => Reconnect(profile)); DesktopStateChanged?.Invoke(); }

    /// <summary>
    /// The "files", "settings" and "code" keys work without a connection. Every other key needs
    /// DesktopSession; without one, a notice is shown and the connections list opens.
    /// </summary>
    internal async Task DesktopAction(string key)
    {
        if (key == "files") { ShowExplorerDesktop(); return; }
        if (key == "settings") { await Guard(ShowSettings); DesktopStateChanged?.Invoke(); return; }
        if (key == "code") { CodeSettings(this, new RoutedEventArgs()); return; }
        var session = DesktopSession;
        if (session is null)
        {
            Notice(TextCatalog.T("Önce kayıtlı bir VDS’ye bağlanın veya yeni bağlantı ekleyin."));
            DesktopHost?.ShowConnections(); return;
        }
        // The tab is matched by session reference, so only the tab that owns this exact session
        // object is selected.
        var tab = tabs.FirstOrDefault(t => ReferenceEquals(t.Session, session));
        if (tab is not null) Tabs.SelectedItem = tab;
        if (key == "agents")
        {
            // An existing window for the session is shown again, restored if minimized, and
            // activated instead of being duplicated.
            if (agentWindows.TryGetValue(session, out var existing))
            { existing.Show(); if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal; existing.Activate(); return; }
            // `Current?.Path.Length > 0` is false when Current is null, so the window then starts
            // at "/".
            var window = new RemoteAgentsWindow(DialogOwner, session, Current?.Path.Length > 0 ? Current.Path : "/");
            agentWindows.Add(session, window);
            // The Closed handler removes the entry, so each session has at most one agent window
            // and the next call builds a new one.
            window.Closed += (_, _) => agentWindows.Remove(session);
            window.Show(); DesktopHost?.Track(window, "agents"); return;
        }
        if (key == "browser")
        {
            if (browserWindows.TryGetValue(session, out var existing))
            { existing.Show(); if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal; existing.Activate(); return; }
            var window = new RemoteBrowserWindow(DialogOwner, session, Current?.Path.Length > 0 ? Current.Path : "/");
            browserWindows.Add(session, window);
            window.Closed += (_, _) => browserWindows.Remove(session);
            window.Show(); DesktopHost?.Track(window, "browser"); return;
        }
        if (key == "terminal")
        {
            // The starting folder is the current tab's path, then the profile's InitialPath, then
            // "/". Afterwards every open terminal window is tracked, not only the new one.
            await Guard(() => StartTerminal(Current?.Path.Length > 0 ? Current.Path : session.Profile.InitialPath.Length > 0 ? session.Profile.InitialPath : "/"));
            foreach (var terminal in terminalWindows.Values) DesktopHost?.Track(terminal, "terminal");
            return;
        }
        if (key == "transfers") { ShowExplorerDesktop(); await Guard(() => SelectTransferView(session, true)); return; }
        if (key == "sync") { ShowExplorerDesktop(); SmartSync(this, new RoutedEventArgs()); return; }
        // The trash folder sits under the current folder: "/home/u/" becomes
        // "/home/u/.rift-trash", and "/" trims to "" so it becomes "/.rift-trash".
        if (key == "trash") { ShowExplorerDesktop(); var root = Current?.Path.Length > 0 ? Current.Path : "/"; await Guard(() => Navigate(root.TrimEnd('/') + "/.rift-trash", true, session, true)); }
    }

    /// <summary>
    /// A workspace in the tray is restored through the notifications object. Otherwise the host is
    /// shown, un-minimized and activated.
    /// </summary>
    internal void DesktopRestore()
    {
        if (notifications?.IsInTray == true) notifications.Restore();
        else { DesktopHost?.Show(); if (DesktopHost is not null) { if (DesktopHost.WindowState == WindowState.Minimized) DesktopHost.WindowState = WindowState.Normal; DesktopHost.Activate(); } }
    }

    /// <summary>
    /// Returns false when tray-on-close is off or no notifications object exists, as under
    /// "--ui-test". The caller then goes ahead without minimizing to the tray.
    /// </summary>
    internal bool DesktopMinimizeToTray() { if (!trayOnClose || notifications is null) return false; notifications.MinimizeToTray(); return true; }

    /// <summary>
    /// closeReady makes repeat calls return at once. The finally block sets closeReady and closes
    /// the window even if closing the sessions throws.
    /// </summary>
    internal async Task ShutdownDesktopAsync()
    {
        if (closeReady) return;
        closing = true; forceQuit = true;
        try { await CloseSessionsAsync(); }
        finally { closeReady = true; Close(); }
    }

    /// <summary>
    /// The breadcrumb always starts with a "RIFT" segment. A remote path adds the profile name and
    /// then one segment per cumulative path, a local path adds its drive root and cumulative parts,
    /// and an empty path adds a single home segment. The method also sets the search placeholder
    /// and enables search only when there is a path.
    /// </summary>
    void RefreshAddressChrome()
    {
        if (Breadcrumbs is null || SearchPlaceholder is null) return;
        Breadcrumbs.Children.Clear();
        var tab = Current;
        var session = tab?.Session;
        var path = tab?.Path ?? "";
        AddAddressSegment("RIFT", () => Task.CompletedTask, session is null ? "\uE80F" : "\uE968");
        if (path.Length > 0)
        {
            AddAddressSeparator();
            if (session is not null)
            {
                AddAddressSegment(session.Profile.Name, () => Navigate(session.Profile.InitialPath.Length > 0 ? session.Profile.InitialPath : "/", true, session));
                var remotePath = "";
                // Each part extends the running path. For example, "/var/log" gives "var" leading
                // to "/var" and "log" leading to "/var/log".
                foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    remotePath += "/" + part;
                    // Copied into a loop-local variable so that each lambda captures its own
                    // target and not the final accumulated path.
                    var target = remotePath;
                    AddAddressSeparator();
                    AddAddressSegment(part, () => Navigate(target, true, session));
                }
            }
            else
            {
                // For "C:\Users\a", the root "C:\" is shown as "C:". Then "Users" leads to
                // "C:\Users" and "a" leads to "C:\Users\a".
                var root = Path.GetPathRoot(path) ?? path;
                AddAddressSegment(root.TrimEnd(Path.DirectorySeparatorChar), () => Navigate(root));
                var localPath = root;
                foreach (var part in path[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
                {
                    localPath = Path.Combine(localPath, part);
                    var target = localPath;
                    AddAddressSeparator();
                    AddAddressSegment(part, () => Navigate(target));
                }
            }
        }
        else
        {
            AddAddressSeparator();
            AddAddressSegment(TextCatalog.T("Giriş"), () => Task.CompletedTask);
        }
        // The placeholder label is the last folder name. For a remote path of only "/" there are
        // no segments, so the profile name is used.
        var current = path.Length == 0 ? ""
            : session is null ? Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar))
            : path.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? session.Profile.Name;
        SearchPlaceholder.Text = current.Length == 0
            ? TextCatalog.T("Bu klasörde ara") : TextCatalog.F("{0} klasöründe ara", current);
        Search.IsEnabled = path.Length > 0;
        // Keeps the deepest segment in view when the breadcrumb is wider than its scroller.
        BreadcrumbScroll.ScrollToRightEnd();
    }

    /// <summary>
    /// Adds one breadcrumb button, with an optional icon glyph before its text, whose click runs
    /// its navigation through Guard. The separator is a chevron between two segments.
    /// </summary>
    void AddAddressSegment(string text, Func<Task> navigate, string? glyph = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (glyph is not null) content.Children.Add(ExplorerGlyph(glyph, 12));
        content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(glyph is null ? 0 : 6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var segment = new Button { Content = content, Padding = new Thickness(6, 2, 6, 2) };
        segment.Click += async (_, e) => { e.Handled = true; await Guard(navigate); };
        Breadcrumbs.Children.Add(segment);
    }

    void AddAddressSeparator() =>
        Breadcrumbs.Children.Add(new TextBlock { Text = "›", Opacity = .6, Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center });

    /// <summary>
    /// Replaces the breadcrumbs with the raw path in a text box and selects all of it, ready to be
    /// overwritten.
    /// </summary>
    void EditAddress()
    {
        Address.Text = Current?.Path ?? "";
        Address.Visibility = Visibility.Visible;
        BreadcrumbScroll.Visibility = Visibility.Collapsed;
        Address.Focus(); Address.SelectAll();
    }

    void FinishAddress()
    {
        Address.Visibility = Visibility.Collapsed;
        BreadcrumbScroll.Visibility = Visibility.Visible;
        RefreshAddressChrome();
    }

    void AddressSurfaceClick(object sender, MouseButtonEventArgs e)
    {
        EditAddress();
        e.Handled = true;
    }

    /// <summary>
    /// Editing is not ended while the address box's context menu is open, because opening that menu
    /// takes focus from the box.
    /// </summary>
    void AddressLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (Address.ContextMenu?.IsOpen != true)
            FinishAddress();
    }

    /// <summary>
    /// Marking the click handled stops it from bubbling to parent menu items. Exceptions from the
    /// action are left to Guard.
    /// </summary>
    MenuItem ChromeMenuItem(string text, string glyph, Func<Task> action,
        bool check = false, bool selected = false)
    {
        var item = new MenuItem { Header = TextCatalog.T(text), Icon = ExplorerGlyph(glyph), IsCheckable = check, IsChecked = selected };
        item.Click += async (_, e) => { e.Handled = true; await Guard(action); };
        return item;
    }

    static void OpenChromeMenu(Button target, ContextMenu menu)
    {
        menu.PlacementTarget = target; menu.Placement = PlacementMode.Bottom;
        menu.HorizontalOffset = 0; menu.VerticalOffset = 5; menu.IsOpen = true;
    }

    void NewMenu(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        // New folder is disabled when the tab has no path, as on the home view.
        var folder = ChromeMenuItem("Yeni klasör", "\uE8F4", CreateFolder);
        folder.IsEnabled = Current?.Path.Length > 0;
        menu.Items.Add(folder);
        menu.Items.Add(ChromeMenuItem("Sunucu bağlantısı", "\uE968", () => AddConnection()));
        // The upload entries appear only when a session is connected.
        if (Session is not null)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(ChromeMenuItem("Dosya yükle…", "\uE898", () => UploadSelection(false)));
            menu.Items.Add(ChromeMenuItem("Klasör yükle…", "\uE8B7", () => UploadSelection(true)));
            menu.Items.Add(ChromeMenuItem("Toplu yükle (TAR)…", "\uE7B8", UploadArchive));
        }
        OpenChromeMenu((Button)sender, menu);
    }

    async void ViewOptions(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = TextCatalog.T("Ayrıntılar"), Icon = ExplorerGlyph("\uE8A9"), IsChecked = true });
        menu.Items.Add(new Separator());
        menu.Items.Add(ChromeMenuItem("Kompakt görünüm", "\uE8A9", async () =>
        {
            // Both the field and the preferences record are updated, and the record is then saved,
            // so the choice persists.
            compactView = !compactView; preferences = preferences with { Compact = compactView };
            ApplyDensity(); await SavePreferences();
        }, true, compactView));
        menu.Items.Add(ChromeMenuItem("Gizli öğeler", "\uE890", async () =>
        {
            showHidden = !showHidden; preferences = preferences with { ShowHidden = showHidden };
            await Filter(); await SavePreferences();
        }, true, showHidden));
        OpenChromeMenu((Button)sender, menu);
        await Task.CompletedTask;
    }

    void ApplyDensity()
    {
        // Based on the application's default ListViewItem style, so only the padding changes:
        // vertical padding is 5 in compact mode and 9 otherwise.
        var style = new Style(typeof(ListViewItem), (Style)Application.Current.FindResource(typeof(ListViewItem)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, compactView ? 5 : 9, 6, compactView ? 5 : 9)));
        Files.ItemContainerStyle = style;
    }

    void SortMenu(Button target)
    {
        var menu = new ContextMenu();
        foreach (var (field, label) in new[] { (ExplorerSort.Name, "Ad"), (ExplorerSort.Modified, "Değiştirme tarihi"), (ExplorerSort.Type, "Tür"), (ExplorerSort.Size, "Boyut") })
            menu.Items.Add(ChromeMenuItem(label, "\uE8CB", async () => { sortField = field; await Filter(); }, true, sortField == field));
        menu.Items.Add(new Separator());
        menu.Items.Add(ChromeMenuItem("Artan", "\uE74A", async () => { ascending = true; await Filter(); }, true, ascending));
        menu.Items.Add(ChromeMenuItem("Azalan", "\uE74B", async () => { ascending = false; await Filter(); }, true, !ascending));
        OpenChromeMenu(target, menu);
    }

    /// <summary>
    /// The column index is cast straight to ExplorerSort, so the first four columns must follow the
    /// enum's order. Clicking the current column flips the direction, and any other column sorts
    /// ascending: with Name ascending, a Name click gives descending and a Size click gives Size
    /// ascending.
    /// </summary>
    async void SortColumnClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader header || header.Column is null
            || Files.View is not GridView view) return;
        var index = view.Columns.IndexOf(header.Column);
        if (index is < 0 or > 3) return;
        var field = (ExplorerSort)index;
        if (sortField == field) ascending = !ascending; else { sortField = field; ascending = true; }
        await Guard(Filter);
    }
}
