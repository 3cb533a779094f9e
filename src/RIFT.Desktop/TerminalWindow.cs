/*
 * Runs several remote shell tabs in one window. Each tab pairs a TerminalPane with a status line
 * and an initialization task that opens a connection through the server's factory and attaches a
 * terminal session. Add builds a tab and starts Initialize. Closing a tab, Reconnect and StopCore
 * all tear a tab down in the same order: cancel the pane, await its initialization, then dispose
 * it. The shared lifetime token blocks new tabs and cancels pending connects once shutdown starts.
 * Closing the window waits until StopAsync has finished.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using RIFT.Core;

namespace RIFT.Desktop;

public sealed class TerminalWindow : Window
{
    /// <summary>
    /// Per-tab record. Initialization starts as a completed task so teardown can always await it,
    /// and Add replaces it with the running Initialize task.
    /// </summary>
    private sealed class TabState(TerminalPane pane, TabItem tab, TextBlock status)
    {
        public TerminalPane Pane = pane;
        public TabItem Tab = tab;
        public TextBlock Status = status;
        public Task Initialization = Task.CompletedTask;
    }

    private readonly ServerSession server;
    private readonly string path;
    private readonly TabControl tabs = new();
    private readonly ComboBox font = new();
    private readonly List<TabState> states = [];
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set once by StopAsync so every caller awaits the same StopCore run.
    /// </summary>
    private Task? stopping;
    /// <summary>
    /// When set, the Closing handler lets the close go ahead. It is set after shutdown finishes so
    /// the second Close call goes through.
    /// </summary>
    private bool closeReady;
    /// <summary>
    /// Stops the Closing handler from starting shutdown twice while the first deferred close is
    /// still running.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Stops a second reconnect from starting while one is still tearing down or rebuilding a tab.
    /// </summary>
    private bool reconnecting;

    public TerminalWindow(Window owner, ServerSession server, string path)
    {
        Owner = owner;
        SetResourceReference(BackgroundProperty, "Bg"); SetResourceReference(ForegroundProperty, "Text"); FontFamily = new FontFamily("Segoe UI");
        this.server = server; this.path = path;
        Title = TextCatalog.F("RIFT Terminal — UZAK {0}@{1}", server.Profile.Username, server.Profile.Host);
        Width = 1000; Height = 660; MinWidth = 650; MinHeight = 400; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        Button("＋ Terminal", () => Add());
        Button("A−", async () => { if (Selected() is { } s) await s.Pane.ChangeFontAsync(-1); });
        Button("A+", async () => { if (Selected() is { } s) await s.Pane.ChangeFontAsync(1); });
        toolbar.Children.Add(font);
        font.ItemsSource = TerminalPreferences.Fonts;
        font.MinWidth = 125; font.Margin = new Thickness(5, 0, 5, 0);
        // Setting SelectedItem in code on tab change also raises this event, so the family is only
        // changed when it differs from the pane's current one.
        font.SelectionChanged += async (_, _) => { if (Selected() is { } state && font.SelectedItem is string chosen && chosen != state.Pane.FontFamilyName) await state.Pane.ChangeFontFamilyAsync(chosen); };
        Button("Kopyala", () => Selected()?.Pane.Copy());
        Button("Yapıştır", () => Selected()?.Pane.Paste());
        Button("Yeniden bağlan", async () => await Reconnect());
        toolbar.Children.Add(new TextBlock { Text = TextCatalog.T("PTY · UTF-8 · Uzak sunucuda çalışıyor"), VerticalAlignment = VerticalAlignment.Center, Opacity = .65, Margin = new Thickness(12, 0, 0, 0) });
        DockPanel.SetDock(toolbar, Dock.Top);
        var root = new DockPanel();
        root.Children.Add(toolbar);
        root.Children.Add(tabs);
        Content = root;
        tabs.SelectionChanged += (_, _) =>
        {
            if (Selected() is { } state)
            {
                font.SelectedItem = state.Pane.FontFamilyName;
                state.Pane.FocusTerminal();
            }
        };
        Loaded += (_, _) => Add();
        // The first Close is cancelled and shutdown runs, then Close is called again with
        // closeReady set. If StopAsync already completed, the close goes ahead at once.
        Closing += async (_, e) =>
        {
            if (closeReady) return;
            if (stopping?.IsCompleted == true) { closeReady = true; return; }
            e.Cancel = true;
            if (closing) return;
            closing = true;
            // Makes sure the later Close call runs after this Closing event has returned, even if
            // StopAsync completes synchronously. WPF does not allow Close while a window is
            // closing.
            await Task.Yield();
            try { await StopAsync(); } finally { closeReady = true; Close(); }
        };

        // Labels pass through TextCatalog.T. Async lambdas given here become fire-and-forget click
        // handlers.
        void Button(string label, Action action)
        {
            var button = new Button { Content = RIFT.Core.TextCatalog.T(label) };
            button.Click += (_, _) => action();
            toolbar.Children.Add(button);
        }
    }

    /// <summary>
    /// Maps the tab control's selection back to its state by reference. Returns null when nothing
    /// is selected.
    /// </summary>
    private TabState? Selected()
        => states.FirstOrDefault(s => ReferenceEquals(s.Tab, tabs.SelectedItem));

    private async Task Reconnect()
    {
        // Ignored while another reconnect is running or after shutdown began.
        if (reconnecting || lifetime.IsCancellationRequested) return;
        reconnecting = true;
        try
        {
            // Only the selected tab is torn down. The fresh tab is appended at the end and
            // selected. With no selection, a tab is simply added.
            if (Selected() is { } state)
            {
                state.Pane.Cancel();
                // Waiting here keeps the pane from being disposed while Initialize is still using
                // it.
                await state.Initialization;
                await state.Pane.DisposeAsync();
                states.Remove(state);
                tabs.Items.Remove(state.Tab);
            }
            Add();
        }
        finally { reconnecting = false; }
    }

    private void Add()
    {
        if (lifetime.IsCancellationRequested) return;
        var pane = new TerminalPane();
        var status = new TextBlock { Text = TextCatalog.T("Terminal hazırlanıyor…"), Margin = new Thickness(12, 6, 12, 6), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(status, Dock.Bottom);
        var content = new DockPanel();
        content.Children.Add(status);
        content.Children.Add(pane);
        var tab = new TabItem { Content = content };
        var state = new TabState(pane, tab, status);
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        // The number is the count at creation time, so after tabs are closed a new tab can repeat
        // an existing number.
        header.Children.Add(new TextBlock { Text = $"SSH {states.Count + 1}", VerticalAlignment = VerticalAlignment.Center });
        var close = new Button { Content = "×", Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(8, 0, 0, 0) };
        header.Children.Add(close);
        tab.Header = header;
        // Registered before Initialize starts so Selected and StopCore can see the tab.
        states.Add(state);
        tabs.Items.Add(tab);
        tabs.SelectedItem = tab;
        pane.Status += text => status.Text = text;
        close.Click += async (_, _) =>
        {
            // Disabling the button blocks a second teardown from a double click. Closing the last
            // tab closes the window, which runs the shutdown path.
            close.IsEnabled = false;
            pane.Cancel();
            await state.Initialization;
            await pane.DisposeAsync();
            states.Remove(state);
            tabs.Items.Remove(tab);
            if (tabs.Items.Count == 0) Close();
        };
        // Assigned last, after the tab is registered. Until then, teardown sees the completed
        // placeholder task.
        state.Initialization = Initialize(state);
    }

    private async Task Initialize(TabState state)
    {
        try
        {
            await state.Pane.InitializeAsync();
            // Fires when either the window is shutting down or this pane has been cancelled.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, state.Pane.CancellationToken);
            linked.Token.ThrowIfCancellationRequested();
            // Connecting runs on the thread pool so the UI thread stays free.
            var client = await Task.Run(() => server.Factory.ConnectTerminalAsync(linked.Token));
            var info = client.ConnectionInfo;
            RIFT.Terminal.TerminalSession session;
            // The session gets a callback that releases the connection info. If constructing the
            // session fails, the client is disposed and released here, because no session owns it
            // yet.
            try { session = await Task.Run(() => new RIFT.Terminal.TerminalSession(client, path, () => server.Factory.Release(info))); }
            catch { client.Dispose(); server.Factory.Release(info); throw; }
            // If cancellation arrived while the session was being built, it is disposed instead of
            // attached.
            if (linked.IsCancellationRequested) { await session.DisposeAsync(); return; }
            state.Pane.Attach(session);
            // Updates the font box only if this tab is still the selected one.
            if (Selected() == state) font.SelectedItem = state.Pane.FontFamilyName;
            state.Status.Text = TextCatalog.F("SSH bağlı · {0}@{1} · {2}", server.Profile.Username, server.Profile.Host, path);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Shows only the exception's type name after a localized prefix.
            state.Status.Text = TextCatalog.T("Terminal bağlantısı kurulamadı: ") + ex.GetType().Name;
            // A missing WebView2 runtime replaces that text with an install hint and a clickable
            // download link below it.
            if (ex is WebView2RuntimeNotFoundException)
            {
                state.Status.Text = TextCatalog.T("Microsoft Edge WebView2 Runtime bulunamadı. Resmi Microsoft WebView2 Runtime kurulumu gereklidir.");
                var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(TextCatalog.T("Microsoft'tan indir")));
                link.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
                state.Status.Inlines.Add(new System.Windows.Documents.LineBreak()); state.Status.Inlines.Add(link);
            }
        }
    }

    /// <summary>
    /// The first call starts StopCore. Later calls return the same task.
    /// </summary>
    public Task StopAsync() => stopping ??= StopCore();

    internal async Task RunFixtureLifecycleAsync()
    {
        // Test-only path. It refuses to run unless the process was started with --ui-test.
        if (!Environment.GetCommandLineArgs().Contains("--ui-test")) throw new InvalidOperationException();
        await Task.WhenAll(states.Select(s => s.Initialization));
        Add();
        await Task.WhenAll(states.Select(s => s.Initialization));
        // Expects the first tab plus the one just added, both with attached sessions.
        if (states.Count != 2 || states.Any(s => !s.Pane.HasSession)) throw new InvalidOperationException("Terminal tabs did not connect");
        await states[1].Pane.ChangeFontAsync(1);
        await states[1].Pane.ChangeFontFamilyAsync("Consolas");
        var preferences = await TerminalPreferences.LoadAsync();
        // Checks that changes made on the second tab were saved to the stored preferences.
        if (preferences.FontFamily != "Consolas" || preferences.FontSize != 15) throw new InvalidOperationException("Terminal font preference did not persist");
        // Asynchronous continuations keep the awaiting code off the Closed event's call stack.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Closed += (_, _) => closed.TrySetResult();
        await StopAsync();
        // StopAsync has already completed, so the Closing handler lets this close through at once.
        // Closed must then fire within five seconds.
        Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    private async Task StopCore()
    {
        // Cancelling first makes Add and Reconnect refuse new work and stops pending connects.
        lifetime.Cancel();
        // A snapshot is taken because tab close handlers can remove entries from states during the
        // awaits below.
        var snapshot = states.ToArray();
        foreach (var s in snapshot) s.Pane.Cancel();
        await Task.WhenAll(snapshot.Select(s => s.Initialization));
        foreach (var s in snapshot) await s.Pane.DisposeAsync();
        lifetime.Dispose();
    }
}
