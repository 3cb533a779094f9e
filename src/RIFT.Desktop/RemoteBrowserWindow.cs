/*
 * Runs a remote Chrome session inside a window whose UI is built entirely in code, and keeps the
 * displayed frame current through capture calls. Captures come from the buttons, from a timer
 * while live view is on, and from an input pump. Mouse, wheel, text and key events become
 * delegates tied to the current RemoteBrowser and go into a bounded channel. One background loop
 * applies them in order, then captures once per batch. Closing is deferred: the first close
 * request is cancelled, shutdown runs once through StopAsync, and the window then closes itself
 * with readyToClose set.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using RIFT.Core;
using RIFT.RemoteApps;
using RIFT.Sftp;

namespace RIFT.Desktop;

public sealed class RemoteBrowserWindow : Window
{
    private readonly ServerSession server;
    private readonly string directory;
    private readonly TextBox address = new() { Text = "https://www.google.com", MinWidth = 300, Margin = new(0, 0, 8, 0) };
    private readonly TextBlock status = new() { Text = TextCatalog.T("Chrome VDS’de çalışır. Başlat düğmesine bastığınızda yalnızca tarayıcı açılır."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
    private readonly Button start = new() { Content = TextCatalog.T("Chrome’u başlat") };
    private readonly Button go = new() { Content = TextCatalog.T("Git"), IsEnabled = false };
    private readonly Button refresh = new() { Content = TextCatalog.T("Görüntüyü yenile"), IsEnabled = false };
    private readonly ComboBox mode = new() { ItemsSource = new[] { "Eco", "Balanced", "Detail" }, SelectedIndex = 0, Width = 110, Margin = new(8, 0, 0, 0) };
    private readonly CheckBox live = new() { Content = TextCatalog.T("Canlı görüntü"), IsChecked = false, VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 0, 0) };
    private readonly Image screen = new() { Stretch = System.Windows.Media.Stretch.Uniform, Focusable = true };
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// The interval starts at 500 ms and CaptureAsync resets it on every capture: 1000 ms when mode
    /// index 0 is selected, otherwise 500 ms.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private RemoteBrowser? browser;
    /// <summary>
    /// starting holds the most recent start or stop toggle so StopCore can wait for it; stopping
    /// caches the single shutdown task.
    /// </summary>
    private Task? starting, stopping;
    /// <summary>
    /// closing is set by the first close request and blocks new work; readyToClose lets the final
    /// Close through; capturing allows only one capture at a time.
    /// </summary>
    private bool closing, readyToClose, capturing;
    /// <summary>
    /// Once approved, this stays true for the window's lifetime, so later restarts skip the dialog
    /// and pass the same approval to the session.
    /// </summary>
    private bool isolatedAccountApproved;
    /// <summary>
    /// Measures time since the last navigation or input batch; the timer captures on every tick for
    /// 10 seconds after one, then at most once every 2 seconds.
    /// </summary>
    private readonly Stopwatch activity = Stopwatch.StartNew();
    private long frames, bytes;
    private DateTimeOffset lastCapture = DateTimeOffset.MinValue;
    /// <summary>
    /// Pixel size of the last decoded frame, which BrowserPoint maps against; it starts at the
    /// 1280×720 viewport requested when the session opens.
    /// </summary>
    private int width = 1280, height = 720;
    private UIElement? placeholder;
    /// <summary>
    /// Each entry carries the browser it was queued for, so input left over from a stopped session
    /// is skipped. Only QueueInput writes, from the UI thread, and it uses TryWrite, which returns
    /// false instead of waiting when all 64 slots are full.
    /// </summary>
    private readonly Channel<(RemoteBrowser Owner, Func<RemoteBrowser, Task> Action)> inputQueue = Channel.CreateBounded<(RemoteBrowser, Func<RemoteBrowser, Task>)>(
        new BoundedChannelOptions(64) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// The pump starts at the end of the constructor and runs until the lifetime token is cancelled
    /// or the writer is completed.
    /// </summary>
    private readonly Task inputPump;

    public RemoteBrowserWindow(Window owner, ServerSession server, string directory)
    {
        Owner = owner; Icon = owner.Icon;
        this.server = server; this.directory = directory;
        Title = "RIFT Chrome · " + server.Profile.Name; Width = 1280; Height = 860; MinWidth = 850; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)Application.Current.FindResource(typeof(Window));
        start.Style = (Style)Application.Current.FindResource("AccentButton");
        start.Margin = new(0, 0, 10, 0);
        var root = new System.Windows.Controls.DockPanel { Margin = new(20) };
        Content = root;
        var header = new System.Windows.Controls.StackPanel();
        var addressRow = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(start, System.Windows.Controls.Dock.Left); addressRow.Children.Add(start);
        System.Windows.Controls.DockPanel.SetDock(go, System.Windows.Controls.Dock.Right); addressRow.Children.Add(go);
        addressRow.Children.Add(address); header.Children.Add(addressRow);
        var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 8, 0, 0) };
        actions.Children.Add(refresh); actions.Children.Add(mode); actions.Children.Add(live); header.Children.Add(actions);
        header.Children.Add(status); System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
        root.Children.Add(header);
        var screenHost = new System.Windows.Controls.Grid();
        screenHost.Children.Add(screen);
        var empty = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new(30) };
        empty.Children.Add(new TextBlock { Text = "RIFT Chrome", FontSize = 30, FontWeight = System.Windows.FontWeights.SemiBold, TextAlignment = System.Windows.TextAlignment.Center });
        empty.Children.Add(new TextBlock { Text = TextCatalog.T("Tarayıcı sunucuda, görüntüsü burada."), FontSize = 16, Opacity = .7, TextAlignment = System.Windows.TextAlignment.Center, Margin = new(0, 12, 0, 0) });
        empty.Children.Add(new TextBlock { Text = TextCatalog.T("Başlatılana kadar VDS’de tarayıcı süreci çalıştırılmaz."), FontSize = 12, Opacity = .55, TextAlignment = System.Windows.TextAlignment.Center, Margin = new(0, 12, 0, 0) });
        screenHost.Children.Add(empty);
        placeholder = empty;
        var border = new Border { Child = screenHost, CornerRadius = new(8), BorderThickness = new(1) };
        border.SetResourceReference(Control.BackgroundProperty, "Surface"); border.SetResourceReference(Control.BorderBrushProperty, "Line");
        root.Children.Add(border);
        // Each click replaces starting, so StopCore always awaits the newest toggle.
        start.Click += async (_, _) => { starting = StartAsync(); await starting; };
        // Go is enabled only after initialization succeeds and is disabled whenever browser is
        // cleared. Restarting activity makes the timer follow the page load with frequent
        // captures.
        go.Click += async (_, _) => await Run(async () => { await browser!.NavigateAsync(address.Text, lifetime.Token); activity.Restart(); await CaptureAsync(); });
        refresh.Click += async (_, _) => await Run(CaptureAsync);
        // Example: 4 s after input, every tick captures; after 30 s idle, a tick 1.5 s after the
        // last capture is skipped and one at 2 s captures.
        timer.Tick += async (_, _) => { if (browser != null && live.IsChecked == true && IsVisible && WindowState != WindowState.Minimized && !capturing && (activity.Elapsed.TotalSeconds < 10 || (DateTimeOffset.UtcNow - lastCapture).TotalSeconds >= 2)) await Run(CaptureAsync); };
        screen.MouseLeftButtonDown += (_, e) =>
        {
            screen.Focus();
            if (browser == null) return;
            // Clicks that land in the empty bars around the scaled frame map to null and are
            // ignored.
            var point = BrowserPoint(e.GetPosition(screen));
            if (point is { } p) QueueInput(active => active.ClickAsync(p.X, p.Y, lifetime.Token));
        };
        screen.MouseWheel += (_, e) =>
        {
            if (browser == null) return;
            var point = BrowserPoint(e.GetPosition(screen));
            if (point is not { } p) return;
            // WPF reports 120 per wheel notch, so one forward notch becomes a delta of -360.
            e.Handled = true; var delta = -e.Delta * 3;
            QueueInput(active => active.ScrollAsync(p.X, p.Y, delta, lifetime.Token));
        };
        screen.TextInput += (_, e) =>
        {
            if (browser == null || e.Text.Length == 0) return;
            e.Handled = true;
            // Copying the text lets the queued delegate hold the string rather than the event
            // arguments.
            var text = e.Text;
            QueueInput(active => active.InsertTextAsync(text, lifetime.Token));
        };
        screen.KeyDown += (_, e) =>
        {
            // Only these keys are sent by name. Other keys are left unhandled so that their
            // characters arrive through TextInput.
            string? key = e.Key switch
            {
                System.Windows.Input.Key.Enter => "Enter",
                System.Windows.Input.Key.Back => "Backspace",
                System.Windows.Input.Key.Tab => "Tab",
                System.Windows.Input.Key.Escape => "Escape",
                System.Windows.Input.Key.Left => "ArrowLeft",
                System.Windows.Input.Key.Right => "ArrowRight",
                System.Windows.Input.Key.Up => "ArrowUp",
                System.Windows.Input.Key.Down => "ArrowDown",
                _ => null
            };
            if (browser == null || key is null) return;
            e.Handled = true;
            QueueInput(active => active.KeyAsync(key, lifetime.Token));
        };
        inputPump = PumpInputsAsync();
        // The first request cancels the close and starts shutdown. Requests made during shutdown
        // are cancelled and ignored. Close in the finally block raises this event again, and
        // readyToClose lets it pass.
        Closing += async (_, e) =>
        {
            if (readyToClose) return;
            e.Cancel = true;
            if (closing) return;
            closing = true;
            // Yielding lets the current Closing event finish before shutdown proceeds, so the
            // later Close is not raised from inside this same handler.
            await Task.Yield();
            try { await StopAsync(); } finally { readyToClose = true; Close(); }
        };
        // A hidden or minimized window tells Chrome it is not visible, so sites stop
        // spending CPU on animations and decoding work the user cannot see.
        IsVisibleChanged += async (_, _) => { if (browser != null && !closing) await Run(() => browser.SetVisibleAsync(IsVisible && WindowState != WindowState.Minimized, lifetime.Token)); };
        // Minimize and restore change WindowState without changing IsVisible, so this handler
        // covers the cases the visibility handler misses.
        StateChanged += async (_, _) => { if (browser != null && !closing) await Run(() => browser.SetVisibleAsync(IsVisible && WindowState != WindowState.Minimized, lifetime.Token)); };
    }
    /// <summary>
    /// ??= gives every caller the same shutdown task, so the browser is disposed once however often
    /// StopAsync is called.
    /// </summary>
    public Task StopAsync() => stopping ??= StopCore();
    /// <summary>
    /// Order matters. Stopping the timer and cancelling the token end new and in-flight work, and
    /// completing the writer ends the pump loop. Awaiting the start makes the browser field final
    /// before it is disposed, and only then does the method wait for the pump.
    /// </summary>
    private async Task StopCore()
    {
        timer.Stop();
        lifetime.Cancel();
        inputQueue.Writer.TryComplete();
        if (starting is not null) await starting;
        if (browser is not null) await browser.DisposeAsync();
        try { await inputPump; } catch (OperationCanceledException) { }
    }
    private async Task StartAsync()
    {
        // The button is disabled for the whole operation, so a second click while starting or
        // stopping returns at once.
        if (!start.IsEnabled) return;
        start.IsEnabled = false;
        try
    {
        // The same button stops a running browser: it resets the controls and shows the
        // placeholder again.
        if (browser is not null)
        {
            timer.Stop();
            await browser.DisposeAsync();
            browser = null;
            go.IsEnabled = refresh.IsEnabled = false;
            screen.Source = null;
            if (placeholder is not null) placeholder.Visibility = Visibility.Visible;
            start.Content = TextCatalog.T("Chrome’u başlat");
            status.Text = TextCatalog.T("Uzak tarayıcı durduruldu. Profil sunucuda saklandı.");
            return;
        }
        // A root login needs approval before the first start; declining leaves the browser
        // unstarted.
        if (server.Profile.Username == "root" && !isolatedAccountApproved)
        {
            isolatedAccountApproved = ConfirmIsolatedAccount();
            if (!isolatedAccountApproved)
            {
                status.Text = TextCatalog.T("Tarayıcı hesabı hazırlığı iptal edildi. Sunucuda değişiklik yapılmadı.");
                return;
            }
        }
        await Run(async () =>
        {
            // Task.Run keeps any synchronous work before OpenAsync's first await off the UI
            // thread; the requested 1280×720 viewport matches the initial width and height.
            var session = await Task.Run(() => RemoteAppSession.OpenAsync(server.Factory, new RemoteAppStart(RemoteAppKind.Chrome, directory, null, 1280, 720, isolatedAccountApproved), lifetime.Token));
            browser = new RemoteBrowser(session);
            await browser.InitializeAsync(lifetime.Token);
            go.IsEnabled = refresh.IsEnabled = true;
            start.Content = TextCatalog.T("Tarayıcıyı durdur");
            timer.Start();
            // Not awaited: ObserveAsync waits in the background for the session to end and resets
            // the UI when it does.
            _ = ObserveAsync(browser);
            await browser.NavigateAsync(address.Text, lifetime.Token); await CaptureAsync();
        });
        // go becomes enabled only after InitializeAsync succeeds. If Run swallowed an earlier
        // failure, the browser that was created is disposed here. A failure during the first
        // navigation or capture keeps the browser and shows the error instead.
        if (!go.IsEnabled && browser is not null) { await browser.DisposeAsync(); browser = null; }
        }
        finally { if (!closing) start.IsEnabled = true; }
    }
    /// <summary>
    /// Returns true only for the accept button; the cancel button, Escape (IsCancel) and closing
    /// the dialog all yield false.
    /// </summary>
    bool ConfirmIsolatedAccount()
    {
        var dialog = Dialogs.Window(this, TextCatalog.T("Chrome için ayrı sunucu hesabı"), 640, 400);
        var root = new System.Windows.Controls.DockPanel { Margin = new(24) };
        dialog.Content = root;
        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = new Button { Content = TextCatalog.T("Vazgeç"), IsCancel = true };
        var ok = new Button { Content = TextCatalog.T("Hesabı hazırla ve başlat") };
        cancel.Click += (_, _) => dialog.DialogResult = false;
        ok.Click += (_, _) => dialog.DialogResult = true;
        buttons.Children.Add(cancel); buttons.Children.Add(ok);
        System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom); root.Children.Add(buttons);
        root.Children.Add(new TextBlock
        {
            Text = server.Profile.Host + "\n\n" + TextCatalog.T("Bu bağlantı root hesabını kullanıyor. Chrome için sunucuda rift-browser adlı, SSH girişi ve sudo yetkisi olmayan ayrı bir sistem hesabı hazırlanacak. Tarayıcı profili /var/lib/rift-browser altında saklanacak; Chrome bu hesabın yetkileriyle ve sandbox açık çalışacak. Chrome kurulu olmalıdır; paket kurulumu yapılmaz. Bu sunucuda hesabı hazırlayıp Chrome’u başlatmaya izin veriyor musunuz?"),
            TextWrapping = TextWrapping.Wrap, LineHeight = 24,
        });
        return dialog.ShowDialog() == true;
    }
    /// <summary>
    /// Only IOException messages are shown as they are; every other ending uses the generic
    /// message. Nothing is reset if the window is closing or a different browser has replaced this
    /// one.
    /// </summary>
    private async Task ObserveAsync(RemoteBrowser owned)
    {
        var error = TextCatalog.T("Uzak tarayıcı bağlantısı sona erdi. Yeniden başlatabilirsiniz.");
        try { await owned.Completion; } catch (Exception exception) { if (exception is IOException) error = exception.Message; }
        if (!closing && ReferenceEquals(browser, owned))
        {
            timer.Stop(); go.IsEnabled = refresh.IsEnabled = false; start.IsEnabled = true;
            start.Content = TextCatalog.T("Chrome’u başlat"); status.Text = error;
            // browser is cleared before DisposeAsync is awaited, so a click meanwhile starts a new one.
            browser = null; await owned.DisposeAsync();
        }
    }
    /// <summary>
    /// Binds the action to the browser that is current now and drops it when there is no connected
    /// browser or the window is closing. When the queue is full, the input is dropped and a status
    /// message is shown.
    /// </summary>
    void QueueInput(Func<RemoteBrowser, Task> action)
    {
        var active = browser;
        if (active is null || !active.IsConnected || closing) return;
        if (!inputQueue.Writer.TryWrite((active, action))) status.Text = TextCatalog.T("Tarayıcı giriş kuyruğu dolu. Son işlemi yeniden deneyin.");
    }
    /// <summary>
    /// Example: 20 queued keystrokes give 16 actions and one capture, then the remaining 4 and
    /// another capture. Run swallows failures, so one bad input cannot stop the loop.
    /// </summary>
    private async Task PumpInputsAsync()
    {
        try
        {
            // WaitToReadAsync returns false once the writer is completed and the queue is drained;
            // cancellation throws instead and is caught below.
            while (await inputQueue.Reader.WaitToReadAsync(lifetime.Token))
            {
                // Up to 16 queued inputs are applied before a single capture
                // refreshes the view.
                for (var count = 0; count < 16 && inputQueue.Reader.TryRead(out var input); count++)
                    if (ReferenceEquals(browser, input.Owner) && input.Owner.IsConnected)
                        await Run(() => input.Action(input.Owner));
                activity.Restart();
                if (browser is { } active && active.IsConnected) await Run(CaptureAsync);
            }
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Returns without doing anything while another capture is running or when CaptureAsync returns
    /// no frame, so the screen keeps its previous image.
    /// </summary>
    async Task CaptureAsync()
    {
        if (browser == null || capturing || closing) return;
        capturing = true;
        try
        {
            // The combo index is cast to BrowserQuality by its numeric value.
            browser.Quality = (BrowserQuality)mode.SelectedIndex;
            timer.Interval = TimeSpan.FromMilliseconds(mode.SelectedIndex == 0 ? 1000 : 500);
            if (await browser.CaptureAsync(lifetime.Token) is not { } frame) return;
            // Decoding runs on the thread pool. OnLoad reads the whole stream during EndInit, so
            // the stream can be disposed afterwards, and Freeze lets the bitmap be used on the UI
            // thread.
            var image = await Task.Run(() => { using var stream = new MemoryStream(frame); var bitmap = new System.Windows.Media.Imaging.BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze(); return bitmap; });
            // A browser stopped during the decode keeps its stopped screen.
            if (browser == null) return;
            width = image.PixelWidth; height = image.PixelHeight;
            screen.Source = image; if (placeholder is not null) placeholder.Visibility = Visibility.Collapsed;
            frames++; bytes += frame.Length; lastCapture = DateTimeOffset.UtcNow;
            status.Text = TextCatalog.F("UZAK CHROME · {0}@{1} · {2:N0} kare · {3} · {4}×{5} · RAM: {6} · {7} süreç",
                browser.RemoteUsername ?? server.Profile.Username, server.Profile.Host, frames, Units.Bytes(bytes), width, height, Units.Bytes(browser.RemoteMemoryBytes), browser.RemoteProcesses);
        }
        finally { capturing = false; }
    }
    /// <summary>
    /// Reverses the Uniform fit of the frame to the control. Example: a 1000×700 control showing a
    /// 1280×720 frame gives scale 0.78125 and a vertical offset of 68.75, so (500, 350) maps to
    /// (640, 360) and a point at y 30 maps to null. With zero size, scale is 0, the coordinates
    /// become NaN or infinity and the method returns null.
    /// </summary>
    Point? BrowserPoint(Point point)
    {
        var scale = Math.Min(screen.ActualWidth / width, screen.ActualHeight / height);
        var offsetX = (screen.ActualWidth - width * scale) / 2;
        var offsetY = (screen.ActualHeight - height * scale) / 2;
        var x = (point.X - offsetX) / scale;
        var y = (point.Y - offsetY) / scale;
        return x >= 0 && y >= 0 && x < width && y < height ? new(x, y) : null;
    }
    /// <summary>
    /// Cancellation is silent. IO, argument and security errors show their message; any other
    /// exception shows only its type name.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { status.Text = exception is IOException or ArgumentException or System.Security.SecurityException ? exception.Message : TextCatalog.T("Uzak tarayıcı işlemi tamamlanamadı: ") + exception.GetType().Name; }
    }

    // Tests need proof that opening the window alone cannot launch a VDS browser.
    internal bool FixtureHasStarted => browser != null || starting != null;
}
