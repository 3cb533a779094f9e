/*
 * Drives a borderless workspace window that offers a fixed set of apps as desktop shortcuts,
 * pinned taskbar buttons and a searchable start menu, and sends every launch except connections
 * through the controller window. Windows launched as owned windows of this shell are recorded with
 * an app key, and their activation, state, visibility and close events all lead to RefreshState,
 * which rewrites the captions, the connection button and each app's running flag. Show-desktop
 * hides every visible tracked window into a list, a second press restores exactly that list, and
 * any launch discards it. Closing is intercepted so the controller can either send the app to the
 * tray or finish an asynchronous shutdown before the window really closes.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using RIFT.Core;
using RIFT.Sync;
using RIFT.TransferEngine;
using RIFT.WindowsIntegration;

namespace RIFT.Desktop;

public partial class DesktopShellWindow
{
    /// <summary>
    /// Maps each tracked tool window to the app key it was launched for. The key decides which
    /// pinned button and running flag the window counts toward, and several windows may share one
    /// key.
    /// </summary>
    private readonly Dictionary<Window, string> windows = new();
    private readonly MainWindow controller;
    /// <summary>
    /// Ticks every 30 seconds, so the displayed minute can trail the real time by up to half a
    /// minute.
    /// </summary>
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly List<DesktopApp> applications;
    /// <summary>
    /// Holds the single open connections window. Its Closed handler resets this to null, so the
    /// next request builds a fresh one.
    /// </summary>
    private ConnectionsWindow? connections;
    /// <summary>
    /// Windows hidden by the last show-desktop press. The second press restores only these, and
    /// task view still lists them while they are hidden.
    /// </summary>
    private readonly List<Window> desktopHidden = [];
    /// <summary>
    /// closeReady lets the final Close pass through OnClosing, closing marks a shutdown already
    /// under way, and forceExit skips the tray option for an explicit exit.
    /// </summary>
    private bool closeReady;
    private bool closing;
    private bool forceExit;

    public DesktopShellWindow(MainWindow controller)
    {
        this.controller = controller;
        InitializeComponent();
        // Created here because SetTransferProgress writes to TaskbarItemInfo without a null check.
        TaskbarItemInfo = new();
        controller.AttachDesktop(this);
        // The files shortcut takes its icon from ShellIcons for a folder entry, while the other
        // apps carry a glyph and a colour.
        var folder = ShellIcons.For(new("folder", "/", true, false, 0, DateTime.UnixEpoch, ""));
        applications =
        [
            new("files", "Dosyalar", "", "White", folder),
            new("terminal", "Terminal", "\uE756", "#E5EAF2"),
            new("connections", "Sunucular", "\uE968", "#83BEF1"),
            new("code", "Code Connect", "\uE943", "#6EC1F3"),
            new("transfers", "Aktarımlar", "\uE896", "#85D7A4"),
            new("sync", "Smart Sync", "\uE895", "#C1B6FA"),
            new("agents", "RIFT Agents", "\uE945", "#C1B6FA"),
            new("browser", "Chrome", "\uE774", "#83BEF1"),
            new("settings", "Ayarlar", "\uE713", "#D4D7DE")
        ];
        DesktopIcons.ItemsSource = applications;
        // Only four of the nine apps are pinned, and the fixture checks exactly these counts.
        PinnedApps.ItemsSource = applications.Where(a => a.Key is "files" or "terminal" or "connections" or "settings").ToArray();
        StartApps.ItemsSource = applications;
        // Both subscriptions are removed in the Closed handler, so neither the controller nor the
        // static theme service keeps this window alive.
        controller.DesktopStateChanged += RefreshState;
        ThemeService.Changed += RefreshState;
        clock.Tick += (_, _) => RefreshClock();
        clock.Start();
        // The first refresh waits for Loaded so that the named elements and the applications list
        // are in place.
        Loaded += (_, _) => { RefreshState(); RefreshClock(); };
        Closed += (_, _) => { clock.Stop(); controller.DesktopStateChanged -= RefreshState; ThemeService.Changed -= RefreshState; };
    }

    /// <summary>
    /// Throws at once unless the --ui-test argument is present and PrivateUiDesktop.Verified is
    /// true. Each ExpectSafe failure throws InvalidOperationException with its message and ends the
    /// run.
    /// </summary>
    internal async Task RunFixtureAsync(string output)
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test") || !PrivateUiDesktop.Verified)
            throw new InvalidOperationException();
        ExpectSafe(!controller.IsVisible && windows.Count == 0, "Desktop startup opened an application without user input");
        // Four passes, Turkish and English each in dark and light, each capturing the desktop and
        // the open start menu.
        foreach (var language in new[] { "tr", "en" })
            foreach (var dark in new[] { true, false })
            {
                Localization.Apply(language);
                ThemeService.Apply(dark);
                RefreshState();
                ExpectSafe(DesktopIcons.Items.Count == 9 && PinnedApps.Items.Count == 4, "Desktop applications/taskbar are incomplete");
                ExpectSafe(StartSearch.Text.Length == 0, "Start search was unexpectedly prefilled");
                await UiEvidence.CaptureAsync(this, Path.Combine(output, $"desktop-{language}-{(dark ? "dark" : "light")}.png"));
                ToggleStart(StartButton, new());
                await UiEvidence.CaptureElementAsync((FrameworkElement)StartPopup.Child, Path.Combine(output, $"start-{language}-{(dark ? "dark" : "light")}.png"));
                // Typing the localized Terminal title must narrow the start list to a single entry
                // through StartSearchChanged.
                StartSearch.Text = TextCatalog.T("Terminal");
                ExpectSafe(StartApps.Items.Count == 1, "Start menu search did not filter applications");
                StartPopup.IsOpen = false;
                StartSearch.Text = "";
            }
        var previousState = WindowState;
        var previousWidth = Width;
        var previousHeight = Height;
        // After shrinking to the minimum size and waiting for ApplicationIdle so layout settles,
        // each shortcut's bottom edge must sit above the 54-pixel taskbar row.
        WindowState = WindowState.Normal;
        Width = 1000;
        Height = 700;
        await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ApplicationIdle);
        foreach (var entry in applications)
        {
            var item = DesktopIcons.ItemContainerGenerator.ContainerFromItem(entry) as ListBoxItem;
            ExpectSafe(item is not null && item.TranslatePoint(new(0, item.ActualHeight), this).Y <= ActualHeight - 54, "Desktop shortcut clipped at the minimum window size");
        }
        await UiEvidence.CaptureAsync(this, Path.Combine(output, "desktop-minimum.png"));
        Width = previousWidth;
        Height = previousHeight;
        WindowState = previousState;
        // Two launches must leave one files window, because tracking is keyed by window reference
        // and an already tracked window is not added again.
        await Launch("files");
        await Launch("files");
        ExpectSafe(controller.IsVisible && windows.Count(p => p.Value == "files") == 1, "Desktop shortcut duplicated the file window");
        ShowDesktop(this, new());
        ExpectSafe(!controller.IsVisible, "Show desktop did not hide the file window");
        ShowDesktop(this, new());
        ExpectSafe(controller.IsVisible, "Show desktop did not restore the file window");
        var ownerState = WindowState;
        controller.CloseExplorerButtonFixture();
        await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ApplicationIdle);
        ExpectSafe(!controller.IsVisible && !closing && IsVisible && WindowState == ownerState, "Files title-bar close hid/minimized the desktop workspace");
        await Launch("files");
        ExpectSafe(controller.IsVisible && windows.Count(p => p.Value == "files") == 1, "Files did not reopen in its existing window");
        controller.WindowState = WindowState.Maximized;
        // Closes the maximized files window through the system command, then polls up to 100 times
        // at 10 ms, about one second, for it to hide.
        SystemCommands.CloseWindow(controller);
        for (var i = 0; controller.IsVisible && i < 100; ++i)
            await Task.Delay(10);
        await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ApplicationIdle);
        ExpectSafe(!controller.IsVisible && IsVisible && WindowState == ownerState && !closing, "Native close of maximized Files hid/minimized the workspace");
        await UiEvidence.CaptureAsync(this, Path.Combine(output, "desktop-after-files-close.png"));
        ShowConnections();
        ShowConnections();
        ExpectSafe(connections is not null && Application.Current.Windows.OfType<ConnectionsWindow>().Count() == 1, "Connections shortcut duplicated its window");
        await UiEvidence.CaptureAsync(connections!, Path.Combine(output, "desktop-connections.png"));
        connections!.Close();
        // The run ends on Turkish with the dark theme.
        Localization.Apply("tr");
        ThemeService.Apply(true);
        RefreshState();
        return;
        static void ExpectSafe(bool value, string message)
        { if (!value) throw new InvalidOperationException(message); }
    }

    internal void RestoreWorkspace()
    { controller.DesktopRestore(); }

    /// <summary>
    /// Counts only samples with active or remaining work. Progress is the ratio of bytes done to
    /// total bytes: samples at 50 of 100 and 150 of 300 give 200/400 = 0.5, and a zero total gives
    /// 0.
    /// </summary>
    internal void SetTransferProgress(IEnumerable<TransferStatistics> samples)
    {
        var counted = samples.Where(static s => s.Active > 0 || s.Remaining > 0).ToArray();
        var total = counted.Sum(static s => (double)s.Total);
        var done = counted.Sum(static s => (double)s.Bytes);
        TaskbarItemInfo.ProgressValue = total > 0 ? Math.Clamp(done / total, 0, 1) : 0;
        // Chosen by priority: none when nothing counts, then error on any failure, normal on any
        // active transfer, then paused, and otherwise indeterminate.
        TaskbarItemInfo.ProgressState = counted.Length == 0 ? TaskbarItemProgressState.None :
            counted.Any(static s => s.HasFailures) ? TaskbarItemProgressState.Error :
            counted.Any(static s => s.Active > 0) ? TaskbarItemProgressState.Normal :
            counted.Any(static s => s.IsPaused) ? TaskbarItemProgressState.Paused : TaskbarItemProgressState.Indeterminate;
    }

    internal void ShowMessage(string text)
    { MessageText.Text = text; MessagePanel.Visibility = Visibility.Visible; }
    private void DismissMessage(object sender, RoutedEventArgs e)
    { MessagePanel.Visibility = Visibility.Collapsed; }
    /// <summary>
    /// Both strings are formatted with TextCatalog.Culture. The date keeps day.month.year order in
    /// every culture because the dots are literal characters in the pattern.
    /// </summary>
    private void RefreshClock()
    {
        ClockTime.Text = DateTime.Now.ToString("HH:mm", TextCatalog.Culture);
        ClockDate.Text = DateTime.Now.ToString("dd.MM.yyyy", TextCatalog.Culture);
    }

    internal void RefreshState()
    {
        // Skips the refresh when called before the named elements exist.
        if (StartHeading is null)
            return;
        // Without a session, the connection button, caption and start-menu user fall back to
        // localized prompts. With one, they show the profile's name, user and host.
        var session = controller.DesktopSession;
        ConnectionName.Text = session?.Profile.Name ?? TextCatalog.T("Sunucuya bağlan");
        ConnectionDetail.Text = session is null ? TextCatalog.T("Kayıtlı VDS’ler ve yeni bağlantı") : "Ubuntu · SSH / SFTP";
        CaptionState.Text = session is null ? TextCatalog.T("Uzak masaüstü çalışma alanı") : session.Profile.Username + "@" + session.Profile.Host;
        StartUser.Text = session?.Profile.Username ?? TextCatalog.T("RIFT çalışma alanı");
        StartHeading.Text = TextCatalog.T("Uygulamalar");
        StartSearch.ToolTip = TextCatalog.T("Uygulama ara");
        StartButton.ToolTip = TextCatalog.T("Başlat");
        // Items.Refresh rebuilds the item templates, so shortcut titles pick up a language change.
        DesktopIcons.Items.Refresh();
        StartApps.Items.Refresh();
        // An app counts as running only while some tracked window with its key is visible, so
        // windows hidden by show-desktop read as not running.
        foreach (var app in applications)
            app.Running(windows.Any(pair => pair.Value == app.Key && pair.Key.IsVisible));
        RefreshClock();
    }

    internal void Track(Window window, string app)
    {
        // The shell itself is never tracked. A window that is already tracked keeps its first key
        // and does not get a second set of handlers.
        if (ReferenceEquals(window, this)) return;
        if (!windows.ContainsKey(window))
        {
            windows.Add(window, app);
            window.Activated += ChildChanged;
            window.StateChanged += ChildChanged;
            window.IsVisibleChanged += ChildVisibility;
            window.Closed += ChildClosed;
        }
        RefreshState();
    }

    internal void Untrack(Window window)
    { RefreshState(); }

    /// <summary>
    /// Drops the files window from the hidden list and brings the workspace back unless shutdown
    /// has begun. The second restore at ApplicationIdle runs after work already queued on the
    /// dispatcher, and it rechecks closing and visibility first.
    /// </summary>
    internal void ReturnFromExplorer(Window explorer)
    {
        desktopHidden.Remove(explorer);
        RefreshState();
        if (closing)
            return;
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            if (closing || !IsVisible) return;
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        });
    }

    private void ChildChanged(object? sender, EventArgs e)
    { RefreshState(); }
    private void ChildVisibility(object? sender, DependencyPropertyChangedEventArgs e)
    { RefreshState(); }
    /// <summary>
    /// A closed window leaves the map, the show-desktop list and all four handlers, so the shell
    /// never holds on to it nor shows it again.
    /// </summary>
    private void ChildClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            windows.Remove(window);
            desktopHidden.Remove(window);
            window.Activated -= ChildChanged;
            window.StateChanged -= ChildChanged;
            window.IsVisibleChanged -= ChildVisibility;
            window.Closed -= ChildClosed;
        }
        RefreshState();
    }

    /// <summary>
    /// Any launch ends show-desktop mode and forgets which windows it hid.
    /// </summary>
    private async Task Launch(string key)
    {
        StartPopup.IsOpen = false;
        desktopShown = false;
        desktopHidden.Clear();
        try
        {
            if (key == "connections")
            {
                ShowConnections();
                return;
            }
            // I/O, access and security errors show their own message. Any other failure shows a
            // localized prefix followed only by the exception type name.
            await controller.DesktopAction(key);
        }
        catch (Exception exception)
        { ShowMessage(exception is IOException or UnauthorizedAccessException or System.Security.SecurityException ? exception.Message : TextCatalog.T("İşlem tamamlanamadı. ") + exception.GetType().Name); }
        // Every visible window owned by this shell is then tracked. The controller gets the files
        // key and every other owned window gets the key just launched.
        foreach (Window window in Application.Current.Windows.Cast<Window>()
            .Where(w => !ReferenceEquals(w, this) && ReferenceEquals(w.Owner, this) && w.IsVisible)
            .ToArray())
            Track(window, ReferenceEquals(window, controller) ? "files" : key);
        RefreshState();
    }
    internal void ShowConnections()
    {
        StartPopup.IsOpen = false;
        // A repeated request restores the existing window instead of opening a second one.
        if (connections is not null) { Restore(connections); return; }
        connections = new(controller, this);
        connections.Closed += (_, _) => connections = null;
        connections.Show(); Track(connections, "connections");
    }
    private void Connections(object sender, RoutedEventArgs e)
    { ShowConnections(); }
    private void DesktopOpen(object sender, MouseButtonEventArgs e)
    {
        // Only left double-clicks that land inside an item container launch anything. A
        // double-click on empty list space finds no container and is ignored.
        if (e.ChangedButton != MouseButton.Left || e.OriginalSource is not DependencyObject source) return;
        if (ItemsControl.ContainerFromElement(DesktopIcons, source) is ListBoxItem { DataContext: DesktopApp app })
        { e.Handled = true; _ = Launch(app.Key); }
    }
    private async void StartAppOpen(object sender, RoutedEventArgs e)
    { if (((Button)sender).Tag is string key) await Launch(key); }
    private async void StartListOpen(object sender, MouseButtonEventArgs e)
    { if (e.ChangedButton == MouseButton.Left && StartApps.SelectedItem is DesktopApp app) await Launch(app.Key); }
    private async void PinnedOpen(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).Tag is not string key) return;
        // Acts as a toggle: an active visible window of that key is minimized, an inactive one is
        // restored, and a launch happens only when no window of that key is visible.
        var window = windows.FirstOrDefault(p => p.Value == key && p.Key.IsVisible).Key;
        if (window is not null) { if (window.IsActive) window.WindowState = WindowState.Minimized; else Restore(window); return; }
        await Launch(key);
    }
    private void ToggleStart(object sender, RoutedEventArgs e)
    { StartPopup.IsOpen = !StartPopup.IsOpen; if (StartPopup.IsOpen) { StartSearch.Text = ""; StartSearch.Focus(); } }
    private void SearchStart(object sender, RoutedEventArgs e)
    { StartPopup.IsOpen = true; StartSearch.Focus(); }
    private void StartSearchChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire before the constructor assigns applications.
        if (applications is null) return;
        var query = StartSearch.Text;
        // Case-insensitive substring match on titles in the current culture. An empty query
        // matches every app.
        StartApps.ItemsSource = applications.Where(a => a.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
    }

    /// <summary>
    /// Show runs first so that a window hidden by show-desktop reappears before its minimized state
    /// is cleared.
    /// </summary>
    private static void Restore(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
    private void TaskView(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        // Includes windows hidden by show-desktop, so the menu can bring back a single hidden
        // window.
        foreach (var window in windows.Keys.Where(w => w.IsVisible || desktopHidden.Contains(w)).ToArray())
        {
            var item = new MenuItem { Header = window.Title };
            item.Click += (_, _) => Restore(window);
            menu.Items.Add(item);
        }
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = TextCatalog.T("Açık pencere yok"), IsEnabled = false });
        menu.PlacementTarget = (Button)sender; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        menu.VerticalOffset = -8; menu.IsOpen = true;
    }
    private bool desktopShown;
    private void ShowDesktop(object sender, RoutedEventArgs e)
    {
        StartPopup.IsOpen = false;
        // The first press records and hides the visible tracked windows. The next press restores
        // that record, even if some of those windows were restored one by one in between.
        if (!desktopShown)
        {
            desktopHidden.Clear();
            foreach (var window in windows.Keys.Where(static w => w.IsVisible).ToArray())
            { desktopHidden.Add(window); window.Hide(); }
            desktopShown = true;
        }
        else
        {
            foreach (var window in desktopHidden.ToArray()) Restore(window);
            desktopHidden.Clear();
            desktopShown = false;
        }
        RefreshState();
    }
    /// <summary>
    /// Only clicks on the bare desktop grid, not on its children, clear the selection and close the
    /// start menu.
    /// </summary>
    private void DesktopMouseDown(object sender, MouseButtonEventArgs e)
    { if (ReferenceEquals(e.OriginalSource, sender)) { DesktopIcons.SelectedItem = null; StartPopup.IsOpen = false; } }
    private void ClockInfo(object sender, RoutedEventArgs e)
    { ShowMessage(DateTime.Now.ToString("dddd, dd MMMM yyyy", TextCatalog.Culture)); }
    private async void OnKey(object sender, KeyEventArgs e)
    {
        // Ctrl+Escape opens start search, plain Escape closes the start menu and the message
        // panel, and Enter launches the selected shortcut only while the shortcut list has
        // keyboard focus.
        if (e.Key == Key.Escape && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { StartPopup.IsOpen = true; StartSearch.Focus(); e.Handled = true; }
        else if (e.Key == Key.Escape) { StartPopup.IsOpen = false; MessagePanel.Visibility = Visibility.Collapsed; }
        else if (e.Key == Key.Enter && DesktopIcons.IsKeyboardFocusWithin && DesktopIcons.SelectedItem is DesktopApp app) { e.Handled = true; await Launch(app.Key); }
    }
    private void Minimize(object sender, RoutedEventArgs e)
    { WindowState = WindowState.Minimized; }
    private void Maximize(object sender, RoutedEventArgs e)
    { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
    private void Exit(object sender, RoutedEventArgs e)
    { QuitWorkspace(); }
    internal void QuitWorkspace()
    {
        forceExit = true;
        Close();
    }
    /// <summary>
    /// The first Close is always cancelled, and unless forceExit is set the controller may send the
    /// app to the tray instead. Otherwise shutdown runs once, guarded by closing, and finally sets
    /// closeReady before calling Close again, which then passes straight through.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (closeReady)
            return;
        e.Cancel = true;
        if (closing)
            return;
        if (!forceExit && controller.DesktopMinimizeToTray())
            return;
        closing = true;
        StartPopup.IsOpen = false;
        // Yields so the cancelled Close returns before the shutdown work starts.
        await Task.Yield();
        try
        {
            await controller.ShutdownDesktopAsync();
        }
        catch (Exception exception)
        {
            // Under --ui-test a shutdown failure is swallowed without a dialog. In every case the
            // window still closes.
            if (!Environment.GetCommandLineArgs().Contains("--ui-test"))
                MessageBox.Show(this, TextCatalog.T("Oturum kayıtları tamamen kapatılamadı. Geçici dosyalar korundu. ") + exception.GetType().Name, "RIFT", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            closeReady = true;
            Close();
        }
    }
}
