/*
 * Controls the single page of a remote browser through JSON commands sent over a
 * RemoteJsonConnection, and mirrors the memory and process figures that the remote side reports.
 * InitializeAsync must run first: it starts the connection's reader, finds the only page target
 * and attaches to it, and stores the session id. Every page command is tagged with that session
 * id. Input methods check their arguments before they send anything, so a bad value throws at the
 * call and not inside the returned task. Frame capture is limited to one request in flight, and a
 * tick is skipped instead of queued.
 */
using RIFT.Core;

namespace RIFT.RemoteApps;

public sealed class RemoteBrowser : IAsyncDisposable
{
    /// <summary>
    /// Messages in both directions end with a zero byte. Requests without their own timeout are
    /// cancelled after 20 seconds.
    /// </summary>
    private readonly RemoteJsonConnection connection;
    /// <summary>
    /// One slot, so only one screenshot request can be outstanding at a time.
    /// </summary>
    private readonly SemaphoreSlim screenshots = new(1, 1);
    /// <summary>
    /// Stays null until InitializeAsync attaches. PageRequestAsync refuses to send anything before
    /// then.
    /// </summary>
    private string? sessionId;
    /// <summary>
    /// Read again on each capture, so a change affects the next frame.
    /// </summary>
    public BrowserQuality Quality { get; set; }
    /// <summary>
    /// This and the following Remote* values keep their defaults (zero, null or "unknown") until
    /// the first process-info report arrives.
    /// </summary>
    public long RemoteMemoryBytes { get; private set; }
    public int RemoteProcesses { get; private set; }
    public int RemoteProcessId { get; private set; }
    public int? RemoteUserId { get; private set; }
    public string? RemoteUsername { get; private set; }
    public long RemoteRssSumBytes { get; private set; }
    public string RemoteMemoryMetric { get; private set; } = "unknown";
    public Task Completion { get => connection.Completion; }
    public bool IsConnected { get => connection.IsConnected; }

    public RemoteBrowser(IRemoteProcess process)
    {
        connection = new(process, 0, TimeSpan.FromSeconds(20))
        {
            ProcessInfo = info =>
            {
                // A field changes only when its key is present in the report, so a partial report
                // keeps the values from earlier reports.
                if (info.TryGetProperty("memoryBytes", out var memory)) RemoteMemoryBytes = memory.GetInt64();
                if (info.TryGetProperty("rssBytes", out var rss)) RemoteRssSumBytes = rss.GetInt64();
                if (info.TryGetProperty("memoryMetric", out var metric)) RemoteMemoryMetric = metric.GetString() ?? "unknown";
                if (info.TryGetProperty("processes", out var processes)) RemoteProcesses = processes.GetInt32();
                if (info.TryGetProperty("pid", out var pid)) RemoteProcessId = pid.GetInt32();
                if (info.TryGetProperty("uid", out var uid)) RemoteUserId = uid.GetInt32();
                if (info.TryGetProperty("username", out var user)) RemoteUsername = user.GetString();
            }
        };
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Start must come before any request, because the connection treats itself as disconnected
        // until its reader exists. A second call to InitializeAsync throws here.
        connection.Start();
        // Require exactly one page target. Service workers and other target types are
        // ignored here so a background worker cannot capture the wrong renderer.
        var targets = await connection.RequestAsync("Target.getTargets", new { }, ct, timeout: TimeSpan.FromSeconds(90)).ConfigureAwait(false);
        // Only this first request gets 90 seconds; later ones use the 20-second default.
        var pages = targets.GetProperty("targetInfos").EnumerateArray().Where(t => t.GetProperty("type").GetString() == "page").ToArray();
        if (pages.Length != 1)
            throw new IOException("The dedicated browser must contain exactly one page");
        var targetId = pages[0].GetProperty("targetId").GetString()!;
        // Flatten makes later page commands travel over this same connection, each tagged with the
        // returned session id.
        var attached = await connection.RequestAsync("Target.attachToTarget", new { targetId, flatten = true }, ct).ConfigureAwait(false);
        sessionId = attached.GetProperty("sessionId").GetString()!;
        // Sent without a session id, so it goes to the browser as a whole and not to the page.
        await connection.RequestAsync("Browser.setDownloadBehavior", new { behavior = "deny" }, ct).ConfigureAwait(false);
        await PageRequestAsync("Page.enable", new { }, ct).ConfigureAwait(false);
    }

    private Task<System.Text.Json.JsonElement> PageRequestAsync(string method, object parameters, CancellationToken ct)
        => sessionId is null ? throw new InvalidOperationException("Remote browser not initialized") : connection.RequestAsync(method, parameters, ct, sessionId);

    public Task NavigateAsync(string address, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            uri.UserInfo.Length != 0 ||
            address.Length > 4096)
            throw new ArgumentException("Enter an HTTP or HTTPS address without embedded credentials");
        return NavigateCoreAsync();

        async Task NavigateCoreAsync()
        {
            // Sends the parsed, normalised AbsoluteUri and not the raw input string.
            var result = await PageRequestAsync("Page.navigate", new { url = uri.AbsoluteUri }, ct).ConfigureAwait(false);
            // A failed navigation comes back as a normal result with errorText. RequestAsync
            // throws only on an error member, so this case needs its own check.
            if (result.TryGetProperty("errorText", out var error))
                throw new IOException("Chrome navigation failed: " + error.GetString());
        }
    }

    public async Task<byte[]?> CaptureAsync(CancellationToken ct = default)
    {
        // Keep CDP receive/dispatch independent of frame delivery. If the client still owns the previous
        // slot, skip this tick instead of queueing a large frame and allowing memory to grow under load.
        if (!await screenshots.WaitAsync(0, ct).ConfigureAwait(false)) return null;
        try
        {
            // Eco gives 45, Balanced gives 60, and any other value, including an undefined one,
            // gives 78.
            var quality = Quality switch
            {
                BrowserQuality.Eco => 45,
                BrowserQuality.Balanced => 60,
                _ => 78
            };
            // The page target can transiently detach while Chrome recreates its renderer after
            // a long-idle wake even though the dedicated context, process, and CDP transport
            // are still valid. Perform only a bounded retry for that specific lifecycle race.
            System.Text.Json.JsonElement result;
            // Attempts 0 to 4 are caught on this exact message; the sixth attempt lets the
            // exception through. That is at most six requests with five 200 ms pauses, about one
            // second in total. Any other IOException is rethrown at once.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    result = await PageRequestAsync("Page.captureScreenshot", new { format = "jpeg", quality, fromSurface = true, captureBeyondViewport = false }, ct).ConfigureAwait(false);
                    break;
                }
                catch (IOException ex) when (attempt < 5 && ex.Message == "Not attached to an active page")
                {
                    await Task.Delay(200, ct).ConfigureAwait(false);
                }
            }
            var data = result.GetProperty("data").GetString() ?? throw new IOException("Chrome did not return a frame");
            // Reject an oversized payload before allocating its decoded frame.
            if (data.Length > 1_800_000) throw new IOException("Browser frame size limit");
            // The limit counts base64 characters, so a decoded frame is at most about 1,350,000
            // bytes.
            return Convert.FromBase64String(data);
        }
        finally
        {
            // Reached only after the slot was taken, because skipped ticks return before the try.
            // A failed capture therefore never blocks later ones.
            screenshots.Release();
        }
    }

    public Task ClickAsync(double x, double y, CancellationToken ct = default)
    {
        Coordinates(x, y);
        return ClickCoreAsync();

        async Task ClickCoreAsync()
        {
            // A press and then a release at the same point make one left click. If the press
            // fails, the release is not sent.
            await PageRequestAsync("Input.dispatchMouseEvent", new { type = "mousePressed", x, y, button = "left", clickCount = 1 }, ct).ConfigureAwait(false);
            await PageRequestAsync("Input.dispatchMouseEvent", new { type = "mouseReleased", x, y, button = "left", clickCount = 1 }, ct).ConfigureAwait(false);
        }
    }

    public Task ScrollAsync(double x, double y, double delta, CancellationToken ct = default)
    {
        Coordinates(x, y);
        if (!double.IsFinite(delta)) throw new ArgumentException();
        // The horizontal delta is always 0. A delta of 5000 is sent as 1200, and -3000 as -1200.
        return PageRequestAsync("Input.dispatchMouseEvent", new { type = "mouseWheel", x, y, deltaX = 0, deltaY = Math.Clamp(delta, -1200, 1200) }, ct);
    }

    public Task InsertTextAsync(string text, CancellationToken ct = default)
    {
        // The limit counts UTF-16 characters, and any text containing a NUL character is rejected.
        if (text.Length > 16384 || text.Contains('\0')) throw new ArgumentException("Browser text size limit");
        return PageRequestAsync("Input.insertText", new { text }, ct);
    }

    /// <summary>
    /// "frozen" suspends the page while it is hidden; "active" resumes it.
    /// </summary>
    public Task SetVisibleAsync(bool visible, CancellationToken ct = default)
        => PageRequestAsync("Page.setWebLifecycleState", new { state = visible ? "active" : "frozen" }, ct);

    public Task KeyAsync(string key, CancellationToken ct = default)
    {
        // Only these eight key names are accepted, each with a fixed virtual key code. Any other
        // name throws before anything is sent.
        var code = key switch { "Enter" => 13, "Backspace" => 8, "Tab" => 9, "Escape" => 27,
            "ArrowLeft" => 37, "ArrowRight" => 39, "ArrowUp" => 38, "ArrowDown" => 40, _ => throw new ArgumentException("Unsupported browser key") };
        return KeyCoreAsync();

        async Task KeyCoreAsync()
        {
            await PageRequestAsync("Input.dispatchKeyEvent", new { type = "keyDown", key, windowsVirtualKeyCode = code }, ct).ConfigureAwait(false);
            await PageRequestAsync("Input.dispatchKeyEvent", new { type = "keyUp", key, windowsVirtualKeyCode = code }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The bounds are inclusive, so 1920 and 1080 are allowed. NaN and infinities fail the IsFinite
    /// check first.
    /// </summary>
    private static void Coordinates(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y) || x is < 0 or > 1920 || y is < 0 or > 1080)
            throw new ArgumentOutOfRangeException();
    }

    /// <summary>
    /// Disposing the connection also disposes the remote process.
    /// </summary>
    public ValueTask DisposeAsync() => connection.DisposeAsync();
}
