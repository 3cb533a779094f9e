/*
 * Wraps a remote agent process behind a JSON message connection and gives the UI start-up, prompt
 * sending, stopping and approval handling. InitializeAsync starts the connection and a watcher
 * task, then runs the provider's handshake and fills Models. After that, SendPromptAsync and
 * StopAsync send requests, while MessageAsync, called by the connection for every incoming
 * message, turns replies and notifications into Notice events and flips the shared busy flag. Two
 * dialects are handled: one uses method/params requests with thread and turn ids, the other uses
 * typed control_request/control_response messages matched by request id through the controls
 * table. Approval requests run as tracked background tasks, and DisposeAsync cancels the lifetime
 * token and waits for them and the watcher.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace RIFT.RemoteApps;

/// <summary>
/// Kind is one of "diagnostic", "ready", "error", "thread", "text", "completed" or "activity"; Id
/// is set only for streamed text in the method/params dialect, where it carries the item id.
/// </summary>
public sealed record AgentNotice(string Kind, string Text, string? Id = null);
public sealed record AgentApproval(string Title, string Details);

public sealed class AgentSession : IAsyncDisposable
{
    private readonly RemoteJsonConnection connection;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Serialises SendPromptAsync calls so the busy check and thread creation cannot interleave;
    /// StopAsync and incoming-message handling do not take it.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    /// <summary>
    /// Pending control requests keyed by their "rift_N" id: completed by MessageAsync on a
    /// control_response, faulted by ObserveAsync on disconnect, cancelled on disposal.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> controls = new();
    /// <summary>
    /// Running approval tasks keyed by a counter; each removes itself when done, and the count caps
    /// pending approvals at 8.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> approvals = new();
    private readonly object disposalGate = new();
    private readonly AgentProvider provider; private readonly string cwd;
    /// <summary>
    /// thread is the thread or session id reported by the agent and is reused for later prompts;
    /// turn is the running turn's id, needed to interrupt it; currentModel is the model last chosen
    /// explicitly, null meaning the provider default.
    /// </summary>
    private string? thread, turn; private long nextControl; private volatile bool busy; private string? currentModel;
    private long nextApproval; private Task? observing, disposal; private string? defaultModel;
    /// <summary>
    /// With no handler assigned, every supported approval is declined.
    /// </summary>
    public Func<AgentApproval, CancellationToken, Task<bool>> Approve { get; set; } = (_, _) => Task.FromResult(false);
    public event Action<AgentNotice>? Notice;
    public IReadOnlyList<string> Models { get; private set; } = Array.Empty<string>();
    public bool IsBusy => busy;
    public bool IsConnected => connection.IsConnected;
    public AgentSession(Core.IRemoteProcess process, AgentProvider provider, string cwd)
    {
        this.provider = provider; this.cwd = cwd;
        connection = new(process, (byte)HostMessageType.AgentData);
        connection.Message = MessageAsync;
        // The diagnostic payload is discarded; only a fixed text is raised.
        connection.Diagnostic = _ => Notice?.Invoke(new("diagnostic", "Agent process diagnostics are available in its terminal; RIFT does not persist them."));
    }
    /// <summary>
    /// Call once before SendPromptAsync; Models stays empty until this finishes, so any non-null
    /// model is rejected before then.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        connection.Start();
        // Started before the handshake so a connection that ends mid-handshake still faults
        // pending control requests.
        observing = ObserveAsync();
        if (provider == AgentProvider.Codex)
        {
            await connection.RequestAsync("initialize", new { clientInfo = new { name = "rift", title = "RIFT Remote Agents", version = "0.1.0" } }, ct).ConfigureAwait(false);
            await connection.SendAsync(new { method = "initialized", @params = new { } }, ct).ConfigureAwait(false);
            var models = await connection.RequestAsync("model/list", new { limit = 100 }, ct).ConfigureAwait(false);
            if (models.TryGetProperty("data", out var data))
            {
                // Entries without a "model" key or with an invalid name are skipped, and the list
                // is deduplicated ordinally and capped at 100.
                Models = data.EnumerateArray().Where(m => m.TryGetProperty("model", out _)).Select(m => m.GetProperty("model").GetString()!).Where(ValidModel).Distinct(StringComparer.Ordinal).Take(100).ToArray();
                // Only the first valid entry flagged isDefault true is kept; if none is flagged,
                // defaultModel stays null, and switching back to the default after an explicit
                // model then throws.
                defaultModel = data.EnumerateArray().Where(m => m.TryGetProperty("isDefault", out var isDefault) && isDefault.ValueKind == JsonValueKind.True).Select(m => String(m, "model")).FirstOrDefault(ValidModel);
            }
        }
        else
        {
            var response = await ClaudeControlAsync(new { subtype = "initialize", hooks = (object?)null }, ct).ConfigureAwait(false);
            if (response.TryGetProperty("models", out var data) && data.ValueKind == JsonValueKind.Array) Models = data.EnumerateArray().Where(m => m.TryGetProperty("value", out _)).Select(m => m.GetProperty("value").GetString()!).Where(ValidModel).Distinct(StringComparer.Ordinal).Take(100).ToArray();
        }
        Notice?.Invoke(new("ready", "Ready"));
    }
    private async Task ObserveAsync()
    {
        try
        {
            await connection.Completion.ConfigureAwait(false);
            // A normal end after disposal has begun stays silent; otherwise the user is told to
            // reconnect.
            if (!lifetime.IsCancellationRequested) Notice?.Invoke(new("error", "The remote agent disconnected. Reconnect before sending another task."));
        }
        catch (Exception ex)
        {
            // IOException messages are shown as they are; any other exception gets a generic text.
            if (!lifetime.IsCancellationRequested) Notice?.Invoke(new("error", ex is IOException ? ex.Message : "The remote agent protocol ended unexpectedly."));
        }
        finally
        {
            // Clearing busy and faulting pending controls releases anything waiting on the control
            // helper instead of leaving it until the 90-second timeout.
            busy = false;
            foreach (var pending in controls.Values) pending.TrySetException(new IOException("The remote agent disconnected"));
        }
    }
    public async Task SendPromptAsync(string prompt, string? model, bool readOnly, CancellationToken ct = default)
    {
        // Checked before taking the lock, so an invalid prompt never waits.
        if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > 32_000) throw new ArgumentException("Prompt must contain between 1 and 32000 characters");
        await operations.WaitAsync(ct).ConfigureAwait(false);
        try {
            if (busy) throw new InvalidOperationException("A task is already running");
            // Only names from Models are accepted; null means the provider default.
            if (model is not null && !Models.Contains(model, StringComparer.Ordinal)) throw new ArgumentException("Choose an advertised model");
            if (!connection.IsConnected) throw new IOException("The remote agent disconnected. Reconnect before sending another task.");
            if (provider == AgentProvider.Codex)
            {
            // The thread is created once, with the first prompt's sandbox and model; later prompts
            // reuse it and pass their own sandbox policy per turn.
            if (thread is null)
            {
                var start = new Dictionary<string, object?> { ["cwd"] = cwd, ["sandbox"] = readOnly ? "read-only" : "workspace-write", ["approvalPolicy"] = "on-request" };
                if (model is not null) start["model"] = model;
                var response = await connection.RequestAsync("thread/start", start, ct).ConfigureAwait(false);
                thread = response.GetProperty("thread").GetProperty("id").GetString();
                Notice?.Invoke(new("thread", thread ?? ""));
            }
            // Set before turn/start so a turn/completed notification arriving during the request
            // clears it afterwards rather than being overwritten.
            busy = true;
            // Any failure from here resets busy and rethrows, so a failed request does not leave
            // the session marked busy.
            try {
            // Network access is off in both modes; write mode limits writes to cwd and excludes
            // the temp directories.
            object sandbox = readOnly ? new { type = "readOnly", networkAccess = false } : new { type = "workspaceWrite", networkAccess = false, writableRoots = new[] { cwd }, excludeSlashTmp = true, excludeTmpdirEnvVar = true };
            var parameters = new Dictionary<string, object?> { ["threadId"] = thread, ["input"] = new[] { new { type = "text", text = prompt } }, ["approvalPolicy"] = "on-request", ["sandboxPolicy"] = sandbox };
            if (model is not null) parameters["model"] = model;
            else if (currentModel is not null) parameters["model"] = defaultModel ?? throw new ArgumentException("The provider default model was not advertised. Reconnect to restore the default.");
            var result = await connection.RequestAsync("turn/start", parameters, ct).ConfigureAwait(false);
            currentModel = model;
            // If turn/completed already arrived and cleared busy, turn is not set, so StopAsync
            // will not interrupt a finished turn.
            if (busy) turn = result.TryGetProperty("turn", out var value) ? value.GetProperty("id").GetString() : null;
            } catch { busy = false; throw; }
            }
            else
            {
                // Permission mode is sent before every prompt: read-only maps to "plan", write
                // mode to "default".
                await ClaudeControlAsync(new { subtype = "set_permission_mode", mode = readOnly ? "plan" : "default" }, ct).ConfigureAwait(false);
                // set_model is sent only when the choice changed; a null choice is sent as a null
                // model.
                if (model != currentModel)
                {
                    await ClaudeControlAsync(new { subtype = "set_model", model }, ct).ConfigureAwait(false);
                    currentModel = model;
                }
                busy = true;
                // session_id is empty until the system init message supplies it.
                try { await connection.SendAsync(new { type = "user", message = new { role = "user", content = prompt }, parent_tool_use_id = (string?)null, session_id = thread ?? "" }, ct).ConfigureAwait(false); }
                catch { busy = false; throw; }
            }
        } finally { operations.Release(); }
    }
    /// <summary>
    /// Returns at once when idle and never clears busy itself; busy drops only when the agent
    /// reports completion. In the method/params dialect nothing is sent while the turn id is
    /// unknown.
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        if (!busy) return;
        if (provider == AgentProvider.Codex && thread is not null && turn is not null) await connection.RequestAsync("turn/interrupt", new { threadId = thread, turnId = turn }, ct).ConfigureAwait(false);
        else if (provider == AgentProvider.Claude) await ClaudeControlAsync(new { subtype = "interrupt" }, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Called by the connection for each message and works synchronously, so it always returns a
    /// completed task; an IOException from HandleApproval propagates out of it.
    /// </summary>
    private Task MessageAsync(JsonElement message, CancellationToken ct)
    {
        if (provider == AgentProvider.Codex)
        {
            if (message.TryGetProperty("method", out var methodValue))
            {
                var method = methodValue.GetString() ?? "";
                var parameters = message.TryGetProperty("params", out var p) ? p : default;
                // Any message carrying both method and id is a request from the agent and goes to
                // approval handling whatever its method.
                if (message.TryGetProperty("id", out var id)) HandleApproval(message, id, method, parameters);
                else if (method == "item/agentMessage/delta") Notice?.Invoke(new("text", String(parameters, "delta"), String(parameters, "itemId")));
                else if (method == "turn/completed") { busy = false; turn = null; Notice?.Invoke(new("completed", parameters.TryGetProperty("turn", out var t) ? String(t, "status") : "unknown")); }
                else if (method == "item/started" && parameters.TryGetProperty("item", out var item)) { var type = String(item, "type"); if (type is "commandExecution" or "fileChange") Notice?.Invoke(new("activity", item.GetRawText())); }
                else if (method == "error") Notice?.Invoke(new("error", parameters.GetRawText()));
            }
        }
        else
        {
            var type = String(message, "type");
            if (type == "control_response")
            {
                // Responses for unknown or already removed ids (timed out or cancelled) are
                // ignored; a success resolves with the inner "response" when present, else the
                // whole object.
                var response = message.GetProperty("response"); var request = String(response, "request_id");
                if (controls.TryRemove(request, out var completion))
                    if (String(response, "subtype") == "success") completion.TrySetResult(response.TryGetProperty("response", out var r) ? r : response);
                    else completion.TrySetException(new IOException(String(response, "error")));
            }
            else if (type == "control_request") { var request = message.GetProperty("request"); HandleApproval(message, message.GetProperty("request_id"), String(request, "subtype"), request); }
            else if (type == "stream_event" && message.TryGetProperty("event", out var evt) && evt.TryGetProperty("delta", out var delta) && String(delta, "type") == "text_delta") Notice?.Invoke(new("text", String(delta, "text")));
            else if (type == "system" && String(message, "subtype") == "init") { thread = String(message, "session_id"); Notice?.Invoke(new("thread", thread)); }
            else if (type == "result") { busy = false; var error = message.TryGetProperty("is_error", out var e) && e.ValueKind == JsonValueKind.True; Notice?.Invoke(new(error ? "error" : "completed", error ? String(message, "result") : "completed")); }
            else if (type == "assistant" && message.TryGetProperty("message", out var claudeMessage) && claudeMessage.TryGetProperty("content", out var contents)) foreach (var item in contents.EnumerateArray()) if (String(item, "type") == "tool_use") Notice?.Invoke(new("activity", item.GetRawText()));
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// The decision runs in the background so message handling never waits on the user; a ninth
    /// concurrent approval throws instead of queueing. Elements are cloned so they outlive the
    /// incoming message.
    /// </summary>
    private void HandleApproval(JsonElement message, JsonElement id, string method, JsonElement parameters)
    {
        if (approvals.Count >= 8) throw new IOException("Too many pending agent approvals");
        var key = Interlocked.Increment(ref nextApproval);
        var task = ResolveApprovalAsync(id.Clone(), method, parameters.Clone(), lifetime.Token);
        approvals[key] = task;
        // Registered after the task is stored, so even an approval that completes immediately is
        // removed.
        task.ContinueWith(_ => approvals.TryRemove(key, out _), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
    private async Task ResolveApprovalAsync(JsonElement id, string method, JsonElement parameters, CancellationToken ct)
    {
        try
        {
        // Only command and file-change approvals, or can_use_tool other than AskUserQuestion,
        // reach the user; other requests are refused without asking, as a -32601 error or a deny.
        var supported = provider == AgentProvider.Codex ? method is "item/commandExecution/requestApproval" or "item/fileChange/requestApproval"
            : method == "can_use_tool" && String(parameters, "tool_name") != "AskUserQuestion";
        var approved = supported && await Approve(new($"{provider} · {method}", parameters.GetRawText()), ct).ConfigureAwait(false);
        if (provider == AgentProvider.Codex)
        {
            if (supported) await connection.SendAsync(new { id, result = new { decision = approved ? "accept" : "decline" } }, ct).ConfigureAwait(false);
            else await connection.SendAsync(new { id, error = new { code = -32601, message = "This approval/input type is not supported by RIFT; the request was refused" } }, ct).ConfigureAwait(false);
        }
        else
        {
            // An approval echoes the original input unchanged as updatedInput.
            object result = approved ? new { behavior = "allow", updatedInput = parameters.GetProperty("input") } : new { behavior = "deny", message = "The user declined or RIFT does not support this request" };
            await connection.SendAsync(new { type = "control_response", response = new { subtype = "success", request_id = id.GetString(), response = result } }, ct).ConfigureAwait(false);
        }
        }
        catch (Exception ex)
        {
            // Cancellation from disposal stays silent; any other delivery failure is reported.
            if (ex is not OperationCanceledException) Notice?.Invoke(new("error", "Approval could not be delivered. Stop and reconnect the agent."));
        }
    }
    /// <summary>
    /// Ids run "rift_1", "rift_2", and so on; asynchronous continuations keep awaiting code off the
    /// message handler. The wait is capped at 90 seconds, and the entry is removed on every
    /// outcome.
    /// </summary>
    private async Task<JsonElement> ClaudeControlAsync(object request, CancellationToken ct)
    {
        var id = "rift_" + Interlocked.Increment(ref nextControl);
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously); controls[id] = completion;
        try { await connection.SendAsync(new { type = "control_request", request_id = id, request }, ct).ConfigureAwait(false); return await completion.Task.WaitAsync(TimeSpan.FromSeconds(90), ct).ConfigureAwait(false); }
        finally { controls.TryRemove(id, out _); }
    }
    /// <summary>
    /// Rejects blank names, names over 256 characters and any control character.
    /// </summary>
    private static bool ValidModel(string? value) => !string.IsNullOrWhiteSpace(value) && value!.Length <= 256 && value.All(c => !char.IsControl(c));
    /// <summary>
    /// Returns "" when the element is not an object, lacks the key or holds a non-string, including
    /// a default JsonElement.
    /// </summary>
    private static string String(JsonElement element, string key) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
    public ValueTask DisposeAsync()
    {
        // The lock and ??= make concurrent or repeated calls share one disposal task.
        lock (disposalGate) return new(disposal ??= DisposeCoreAsync());
    }
    private async Task DisposeCoreAsync()
    {
        // Cancelling first makes the watcher and approval tasks treat the shutdown as intended and
        // stay silent.
        lifetime.Cancel(); await connection.DisposeAsync().ConfigureAwait(false);
        foreach (var pending in controls.Values) pending.TrySetCanceled();
        try
        {
            // Errors are ignored here, and the token source is disposed only after every task
            // using its token has finished.
            await Task.WhenAll(approvals.Values).ConfigureAwait(false);
            if (observing is not null) await observing.ConfigureAwait(false);
        }
        catch { }
        lifetime.Dispose();
    }
}
