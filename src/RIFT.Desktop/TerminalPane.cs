/*
 * Hosts a remote shell inside an embedded browser page that is served only from resources compiled
 * into the assembly, and relays data both ways as JSON web messages. InitializeAsync must finish
 * before Attach, and it only finishes once the page sends its "ready" message. Attach then starts
 * a background loop that pushes session output to the page one acknowledged chunk at a time.
 * Messages from the page carry keystrokes, resizes, copies and paste requests back to the session.
 * One cancellation source ties everything together: Fail, Cancel and disposal all trip it, which
 * stops the read loop and silences further posts.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RIFT.Core;
using RIFT.Security;
using RIFT.Terminal;

namespace RIFT.Desktop;

internal sealed class TerminalPane : Grid, IAsyncDisposable
{
    /// <summary>
    /// Set once by Attach; a second Attach throws.
    /// </summary>
    private RIFT.Terminal.TerminalSession? session;
    /// <summary>
    /// Holds the shared shutdown task once DisposeAsync runs, so later disposals await the same
    /// work and Cancel becomes a no-op.
    /// </summary>
    private Task? stopping;
    public string FontFamilyName => fontFamily;
    private readonly WebView2 view = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Embedded-resource streams handed to the browser as response bodies; they stay open until
    /// StopCore disposes them.
    /// </summary>
    private readonly List<Stream> resources = [];
    private Task reading = Task.CompletedTask;
    /// <summary>
    /// The pending acknowledgement for the one output chunk currently posted to the page; Fail and
    /// shutdown cancel it so a waiting OutputAsync wakes up.
    /// </summary>
    private TaskCompletionSource? acknowledgement;
    /// <summary>
    /// Id of the latest output chunk; only an ack carrying this exact id completes the wait.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Stays false until the page has reported ready, which keeps Appearance and FocusTerminal from
    /// posting to a page that cannot receive yet.
    /// </summary>
    private bool initialized;
    private int fontSize = 14;
    private string fontFamily = "Cascadia Mono";

    public Task Completion => reading;
    public event Action<string>? Status;
    internal bool HasSession => session is not null;
    public CancellationToken CancellationToken => lifetime.Token;

    public void Cancel()
    {
        // Once disposal starts, the cancellation source may already be disposed, so cancelling it
        // again would throw.
        if (stopping is not null) return;
        lifetime.Cancel();
        acknowledgement?.TrySetCanceled();
    }

    public TerminalPane()
    {
        Children.Add(view);
        view.DefaultBackgroundColor = ThemeService.IsDark
            ? System.Drawing.Color.FromArgb(255, 21, 21, 24)
            : System.Drawing.Color.FromArgb(255, 250, 250, 252);
        // The handler returns early until initialization completes, so subscribing this early
        // posts nothing.
        ThemeService.Changed += Appearance;
    }

    public async Task InitializeAsync()
    {
        var preferences = await TerminalPreferences.LoadAsync();
        fontSize = preferences.FontSize;
        fontFamily = preferences.FontFamily;
        var folder = Path.Combine(Paths.DataRoot, "terminal-runtime");
        // The reparse-point check runs before the folder is created and off the UI thread, and
        // cancellation abandons setup before any browser is created.
        await Task.Run(() => { Paths.NoReparse(folder); Directory.CreateDirectory(folder); }, lifetime.Token);
        var environment = await CoreWebView2Environment.CreateAsync(
            null,
            folder,
            new CoreWebView2EnvironmentOptions(null, null, null, false, null)
            {
                AllowSingleSignOnUsingOSPrimaryAccount = false,
                IsCustomCrashReportingEnabled = true,
            });
        var options = environment.CreateCoreWebView2ControllerOptions();
        // An InPrivate profile keeps browsing data from persisting between sessions.
        options.IsInPrivateModeEnabled = true;
        options.ProfileName = "RIFTTerminal";
        await view.EnsureCoreWebView2Async(environment, options);
        // A Cancel or dispose during browser startup stops here, before any handlers are attached.
        lifetime.Token.ThrowIfCancellationRequested();
        var core = view.CoreWebView2;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        // Accelerators can call trusted browser/devtools commands outside the
        // web content; disable the complete native accelerator table.
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsPinchZoomEnabled = false;
        core.Profile.IsPasswordAutosaveEnabled = false;
        core.Profile.IsGeneralAutofillEnabled = false;
        // Only the terminal document itself may be navigated to; frames, popups, downloads and
        // permission prompts below are all refused outright.
        core.NavigationStarting += (_, e) =>
        {
            if (!TerminalWebPolicy.IsDocument(e.Uri)) e.Cancel = true;
        };
        core.FrameNavigationStarting += (_, e) => e.Cancel = true;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.PermissionRequested += (_, e) =>
        {
            e.State = CoreWebView2PermissionState.Deny;
            e.SavesInProfile = false;
        };
        core.ProcessFailed += (_, _) => Fail(TextCatalog.T("Terminal görüntüleyicisi kapandı; yeniden bağlanın."));
        // Every request of every kind is routed to the handler below, so nothing is fetched from
        // the network; a URI that maps to no embedded asset gets an empty 403.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) =>
        {
            var asset = TerminalWebPolicy.Asset(e.Request.Uri);
            var stream = asset is null
                ? null
                : typeof(TerminalPane).Assembly.GetManifestResourceStream("RIFT.TerminalAssets." + asset);
            if (stream is null)
            {
                e.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "Content-Type: text/plain");
                return;
            }
            // Kept so the stream can be disposed on shutdown, since the browser reads it after the
            // handler returns.
            resources.Add(stream);
            // The content type comes from the asset's extension; anything neither .js nor .css is
            // served as HTML.
            var type = asset!.EndsWith(".js", StringComparison.Ordinal) ? "text/javascript"
                : asset.EndsWith(".css", StringComparison.Ordinal) ? "text/css" : "text/html";
            e.Response = environment.CreateWebResourceResponse(
                stream, 200, "OK",
                "Content-Type: " + type + "; charset=utf-8\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n" +
                "Content-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; connect-src 'none'; img-src 'none'; font-src 'none'; frame-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'; worker-src 'none'");
        };
        core.WebMessageReceived += Message;
        core.Navigate("https://terminal.rift.invalid/index.html");
        // Fail faults this wait with an IOException, and cancellation or a 20-second timeout also
        // throws, so initialized is set only after a real ready message.
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(20), lifetime.Token);
        initialized = true;
        // Pushes the loaded font and current theme now that the page can receive them.
        Appearance();
    }

    public void Attach(RIFT.Terminal.TerminalSession terminal)
    {
        // Precondition: the pane is initialized and not yet attached.
        if (!initialized || session is not null) throw new InvalidOperationException();
        session = terminal;
        // The loop runs off the UI thread and ends when the session stream ends, on error, or on
        // cancellation; in every case it disposes the session. Completion exposes this task.
        reading = Task.Run(async () =>
        {
            try
            {
                await terminal.ReadAsync(OutputAsync, lifetime.Token);
                // A normal end is reported as a status only when the pane was not deliberately
                // cancelled; an unexpected exception goes through Fail instead, which also tears
                // the pane down.
                if (!lifetime.IsCancellationRequested)
                    await Dispatcher.InvokeAsync(() => Status?.Invoke(TextCatalog.T("SSH bağlantısı kapandı.")));
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (!lifetime.IsCancellationRequested)
                    await Dispatcher.InvokeAsync(() => Fail(TextCatalog.T("Terminal bağlantısı kesildi: ") + ex.GetType().Name));
            }
            finally { await terminal.DisposeAsync(); }
        });
        FocusTerminal();
    }

    /// <summary>
    /// Flow control: each chunk is posted from the UI thread with a fresh id, and the method
    /// returns only when the page acknowledges that id, so the read loop never gets more than one
    /// chunk ahead of rendering. For example, with sequence at 6 the chunk goes out as id 7, and a
    /// late ack for 6 is ignored. No ack within 20 seconds throws a TimeoutException, which the
    /// read loop turns into Fail.
    /// </summary>
    private async Task OutputAsync(string text, CancellationToken ct)
    {
        TaskCompletionSource? ack = null;
        await Dispatcher.InvokeAsync(() =>
        {
            // A cancelled token stops here, before a new acknowledgement can replace the cancelled
            // one.
            ct.ThrowIfCancellationRequested();
            ack = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            acknowledgement = ack;
            Post(new { type = "output", data = text, id = ++sequence });
        });
        await ack!.Task.WaitAsync(TimeSpan.FromSeconds(20), ct);
    }

    private void Message(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages from any other origin, or any that arrive after the pane has been cancelled,
        // are dropped without a reply.
        if (!TerminalWebPolicy.IsDocument(args.Source) || lifetime.IsCancellationRequested) return;
        // Any malformed message, unknown type, missing property or out-of-range value lands in the
        // catch and fails the whole pane, not just that one message.
        try
        {
            var json = args.WebMessageAsJson;
            // Oversized payloads are rejected before parsing; MaxDepth 4 then bounds nesting.
            if (json.Length > 400_000) throw new InvalidDataException();
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
            var root = doc.RootElement;
            var type = root.GetProperty("type").GetString();
            switch (type)
            {
                case "ready":
                    ready.TrySetResult();
                    break;
                case "ack":
                    // An ack whose id is not the latest chunk's is ignored, so a stale ack cannot
                    // release a newer wait.
                    if (root.GetProperty("id").GetInt64() == sequence) acknowledgement?.TrySetResult();
                    break;
                case "input":
                case "binary":
                    var data = root.GetProperty("data").GetString();
                    // Input is validated even when no session is attached, so a bad message still
                    // fails the pane.
                    if (!TerminalWebPolicy.ValidInput(data)) throw new InvalidDataException();
                    // Before Attach, valid input is accepted and discarded.
                    if (session is not null)
                    {
                        if (type == "input") session.Send(data);
                        else session.SendBinary(data!);
                    }
                    break;
                case "resize":
                    if (session is not null)
                    {
                        var columns = root.GetProperty("columns").GetInt32();
                        var rows = root.GetProperty("rows").GetInt32();
                        // For example, 80 columns by 24 rows passes, while 0 or 1001 columns fails
                        // the pane.
                        if (columns is < 1 or > 1000 || rows is < 1 or > 500) throw new InvalidDataException();
                        session.Resize((uint)columns, (uint)rows);
                    }
                    break;
                case "copy":
                    var selected = root.GetProperty("data").GetString();
                    // Empty selections and selections over 1 MiB are ignored silently.
                    if (selected is { Length: > 0 and <= 1024 * 1024 }) System.Windows.Clipboard.SetText(selected);
                    break;
                case "paste":
                    // The page only asks; the text is read from the host clipboard and checked in
                    // Paste.
                    Paste();
                    break;
                default:
                    throw new InvalidDataException();
            }
        }
        catch (Exception ex)
        {
            Fail(TextCatalog.T("Terminal girişi gönderilemedi: ") + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Reports the message, then cancels everything: the read loop stops, a pending chunk wait is
    /// cancelled, and if initialization is still waiting it throws an IOException carrying this
    /// message.
    /// </summary>
    private void Fail(string message)
    {
        Status?.Invoke(message);
        lifetime.Cancel();
        acknowledgement?.TrySetCanceled();
        ready.TrySetException(new IOException(message));
    }

    private void Post(object value)
    {
        // Posting is skipped silently after cancellation, before the browser exists, or when the
        // view is showing anything other than the terminal document.
        if (lifetime.IsCancellationRequested || view.CoreWebView2 is null ||
            !TerminalWebPolicy.IsDocument(view.CoreWebView2.Source)) return;
        view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(value));
    }
    public void FocusTerminal()
    {
        if (!initialized) return;
        view.Focus();
        Post(new { type = "focus" });
    }
    public async Task ChangeFontAsync(int delta)
    {
        // Clamped to 10..30, so at 28 a delta of +5 gives 30; the change is shown before it is
        // saved.
        fontSize = Math.Clamp(fontSize + delta, 10, 30);
        Appearance();
        await SaveFont();
    }

    public async Task ChangeFontFamilyAsync(string family)
    {
        // Only names in the preferences list are accepted; any other name is ignored without a
        // message.
        if (!TerminalPreferences.Fonts.Contains(family)) return;
        fontFamily = family;
        Appearance();
        await SaveFont();
    }
    /// <summary>
    /// A failed save is reported as a status and does not undo the change already shown.
    /// </summary>
    private async Task SaveFont()
    {
        try { await TerminalPreferences.SaveAsync(new TerminalPreferences(fontSize, fontFamily)); }
        catch (Exception ex) { Status?.Invoke(TextCatalog.T("Terminal görünümü kaydedilemedi: ") + ex.GetType().Name); }
    }
    public void Copy() => Post(new { type = "copy" });
    public void Paste()
    {
        // Does nothing before a session exists or when the clipboard holds no text.
        if (session is null || !System.Windows.Clipboard.ContainsText()) return;
        var text = System.Windows.Clipboard.GetText();
        if (!TerminalWebPolicy.ValidInput(text))
        {
            Status?.Invoke(TextCatalog.T("Yapıştırılacak metin 64 KiB sınırını aşıyor."));
            return;
        }
        // Text with a line break could run commands on arrival, so it needs an explicit Yes; the
        // dialog defaults to No, and closing it also cancels.
        if ((text.Contains('\r') || text.Contains('\n')) &&
            System.Windows.MessageBox.Show(
                System.Windows.Window.GetWindow(this),
                TextCatalog.T("Metin birden fazla satır içeriyor ve uzak terminalde komut çalıştırabilir. Yapıştırılsın mı?"),
                "RIFT Terminal",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) return;
        // The text goes to the page rather than straight to the session.
        Post(new { type = "paste", data = text });
    }

    private void Appearance()
    {
        if (!initialized) return;
        var dark = ThemeService.IsDark;
        // Background colours match the constructor's default for each theme, and a generic
        // monospace fallback is appended to the chosen family.
        Post(new
        {
            type = "appearance",
            fontSize,
            fontFamily = fontFamily + ", monospace",
            theme = new
            {
                background = dark ? "#151518" : "#FAFAFC",
                foreground = dark ? "#E8E8EB" : "#232329",
                cursor = dark ? "#B9BDFF" : "#454A98",
                selectionBackground = dark ? "#39394A" : "#DEDEF5",
                black = dark ? "#202020" : "#242429",
                red = dark ? "#F27983" : "#A12D38",
                green = dark ? "#8ED09B" : "#2B6D3C",
                yellow = dark ? "#E9D68D" : "#88631A",
                blue = dark ? "#8DB7EF" : "#31578E",
                magenta = dark ? "#CC9BEF" : "#7E398F",
                cyan = dark ? "#8BD7DC" : "#24717A",
                white = dark ? "#E0E0E0" : "#34343C",
            },
        });
    }

    // UI-test only; rejected unless started with --ui-test.
    internal async Task<JsonElement> SnapshotFixtureAsync()
    {
        // Each fixture throws unless the process was started with the UI-test argument.
        if (!Environment.GetCommandLineArgs().Contains("--ui-test")) throw new InvalidOperationException();
        var json = await view.ExecuteScriptAsync("window.riftSnapshot()");
        return JsonSerializer.Deserialize<JsonElement>(json);
    }
    internal async Task CaptureFixtureAsync(string path)
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test")) throw new InvalidOperationException();
        using var stream = new MemoryStream();
        await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        await File.WriteAllBytesAsync(path, stream.ToArray());
    }

    internal void SendFixture(string text)
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test")) throw new InvalidOperationException();
        session!.Send(text);
    }

    internal async Task<bool> IsolationFixtureAsync()
    {
        if (!Environment.GetCommandLineArgs().Contains("--ui-test")) throw new InvalidOperationException();
        // The script starts a request to an unreachable address and sets the flag only after that
        // request fails; the flag is true when the page has no global named compromised and no
        // links.
        await view.ExecuteScriptAsync("window.riftIsolation=false;fetch('https://example.invalid/never-connect').catch(()=>{window.riftIsolation=globalThis.compromised===undefined&&document.querySelectorAll('a').length===0})");
        // Gives the blocked request time to fail before the flag is read; a slower failure reads
        // as false.
        await Task.Delay(150);
        return await view.ExecuteScriptAsync("window.riftIsolation") == "true";
    }

    /// <summary>
    /// The ??= makes disposal idempotent: every call returns the same shutdown task.
    /// </summary>
    public ValueTask DisposeAsync() => new(stopping ??= StopCore());
    private async Task StopCore()
    {
        // Order matters: unsubscribing and cancelling first stops new posts, cancelling the
        // acknowledgement unblocks OutputAsync, and disposing the session ends the read loop so
        // awaiting it can finish.
        ThemeService.Changed -= Appearance;
        lifetime.Cancel();
        acknowledgement?.TrySetCanceled();
        try
        {
            if (session is not null) await session.DisposeAsync();
            // The finally below releases the view, the resource streams and the cancellation
            // source even if disposal or the loop throws.
            await reading;
        }
        finally
        {
            view.Dispose();
            foreach (var stream in resources) stream.Dispose();
            resources.Clear();
            lifetime.Dispose();
        }
    }
}
