/*
 * Carries request/response JSON over a remote process that delivers data in numbered channels.
 * Start launches one reader task. It splits channel 1 into messages at the delimiter byte,
 * completes a waiting request when an id matches, and passes every other message to Message.
 * Channel 2 goes to Diagnostic, channel 3 to ProcessInfo, and channel 4 reports the exit status.
 * RequestAsync registers a completion source under a fresh id before sending, then waits for the
 * reply, the timeout, the caller's cancellation, disposal or the end of the reader. When the
 * reader ends, every request still waiting fails.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using RIFT.Core;

namespace RIFT.RemoteApps;

public sealed class RemoteJsonConnection : IAsyncDisposable
{
    private readonly IRemoteProcess process;
    /// <summary>
    /// Ends each outgoing message, and splits incoming channel 1 data into messages.
    /// </summary>
    private readonly byte delimiter;
    private readonly TimeSpan requestTimeout;
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationTokenSource ended = new();
    /// <summary>
    /// Keyed by the decimal text of the request id, for example "7".
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> pending = new();
    /// <summary>
    /// Holds the bytes of the partial message. It is touched only from the reader callback.
    /// </summary>
    private readonly List<byte> incoming = [];
    /// <summary>
    /// Allows at most 32 requests waiting for replies at the same time.
    /// </summary>
    private readonly SemaphoreSlim requestSlots = new(32, 32);
    private readonly object disposalGate = new();
    private Task? reader;
    /// <summary>
    /// Incremented atomically before use, so the first id is 1.
    /// </summary>
    private long next;
    private Task? disposal;

    /// <summary>
    /// Awaited inside the reader, so a slow handler delays the reading of everything behind it.
    /// </summary>
    public Func<JsonElement, CancellationToken, Task>? Message { get; set; }
    public Action<string>? Diagnostic { get; set; }
    public Action<JsonElement>? ProcessInfo { get; set; }
    public Task Completion => reader ?? Task.CompletedTask;
    public bool IsConnected => reader is not null && !ended.IsCancellationRequested && !lifetime.IsCancellationRequested;

    public RemoteJsonConnection(IRemoteProcess process, byte delimiter = 10, TimeSpan? requestTimeout = null)
    {
        this.process = process;
        this.delimiter = delimiter;
        this.requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(90);
    }

    public void Start()
    {
        if (reader is not null) throw new InvalidOperationException("Already reading remote JSON");
        reader = ReadAsync();
    }

    private async Task ReadAsync()
    {
        try
        {
            await process.ReadAsync(async (frame, ct) =>
            {
                if (frame.Channel == 1)
                {
                    // The frame is copied to an array and scanned one byte at a time, so one frame
                    // may finish several messages or only part of one.
                    foreach (var value in frame.Data.ToArray())
                    {
                        if (value == delimiter)
                        {
                            // Back-to-back delimiters produce no message.
                            if (incoming.Count == 0) continue;
                            using var json = JsonDocument.Parse(incoming.ToArray(), new JsonDocumentOptions { MaxDepth = 64 });
                            incoming.Clear();
                            // Clone keeps the element valid after the document is disposed at the
                            // end of this scope.
                            var message = json.RootElement.Clone();
                            // A reply must have an id, no method, and a pending entry. For
                            // example, an id of 7 has raw text "7", which matches the key. A late
                            // reply whose entry is already gone goes to Message instead.
                            if (message.TryGetProperty("id", out var messageId) &&
                                !message.TryGetProperty("method", out _) &&
                                pending.TryRemove(messageId.GetRawText(), out var request))
                            {
                                request.TrySetResult(message);
                                continue;
                            }
                            if (Message is not null) await Message(message, ct).ConfigureAwait(false);
                        }
                        else
                        {
                            incoming.Add(value);
                            // The 2 MiB limit applies before a delimiter is seen. Throwing here
                            // ends the reader, and the finally block then fails every waiting
                            // request.
                            if (incoming.Count > 2 * 1024 * 1024) throw new IOException("Remote JSON message limit exceeded");
                        }
                    }
                }
                else if (frame.Channel == 2)
                {
                    Diagnostic?.Invoke(Encoding.UTF8.GetString(frame.Data.Span));
                }
                else if (frame.Channel == 3)
                {
                    // Each channel 3 frame is parsed as one whole JSON document, without the
                    // delimiter.
                    using var document = JsonDocument.Parse(frame.Data);
                    ProcessInfo?.Invoke(document.RootElement.Clone());
                }
                else if (frame.Channel == 4)
                {
                    var text = Encoding.ASCII.GetString(frame.Data.Span);
                    // Only the text "0" counts as a normal exit. Any other code ends the reader
                    // with an error.
                    if (text != "0") throw new IOException("Remote application exited with code " + text);
                }
            }, lifetime.Token).ConfigureAwait(false);
            // Bytes left over after the stream ends mean the last message had no delimiter.
            if (incoming.Count != 0)
                throw new EndOfStreamException("The remote application ended with an incomplete message");
        }
        finally
        {
            // Cancelling ended wakes every request waiting on its linked token. Entries still
            // present are then failed directly.
            ended.Cancel();
            foreach (var request in pending)
                if (pending.TryRemove(request.Key, out var value))
                    value.TrySetException(new IOException("Remote application connection ended"));
        }
    }

    public Task SendAsync(object message, CancellationToken ct = default)
    {
        if (!IsConnected) throw new IOException("The remote application is no longer connected");
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        // The limit applies to the serialised body, before the delimiter byte is added.
        if (body.Length > 250_000) throw new IOException("Remote request size limit exceeded");
        var frame = new byte[body.Length + 1];
        body.CopyTo(frame, 0);
        frame[^1] = delimiter;
        return process.SendAsync(frame, ct);
    }

    public async Task<JsonElement> RequestAsync(string method, object? parameters = null, CancellationToken ct = default, string? sessionId = null, TimeSpan? timeout = null)
    {
        try
        {
            return await RequestCoreAsync(method, parameters, ct, sessionId, timeout).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && !lifetime.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for, and that disposal did not cause, means
            // either the reader ended or the timer fired. If the reader ended, its own exception,
            // if any, becomes the message.
            if (ended.IsCancellationRequested)
            {
                try { await Completion.ConfigureAwait(false); }
                catch (Exception ex) { throw new IOException("Remote application connection ended: " + ex.Message, ex); }
                throw new IOException("Remote application connection ended");
            }
            throw new IOException("The remote application did not respond before the request timeout");
        }
    }

    private async Task<JsonElement> RequestCoreAsync(string method, object? parameters, CancellationToken ct, string? sessionId, TimeSpan? timeoutOverride)
    {
        if (!IsConnected) throw new IOException("The remote application is no longer connected");
        // One token covers the caller, disposal, the end of the connection and the timeout timer.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token, ended.Token);
        timeout.CancelAfter(timeoutOverride ?? requestTimeout);
        // Time spent waiting for a slot counts against the same timeout.
        await requestSlots.WaitAsync(timeout.Token).ConfigureAwait(false);
        var id = Interlocked.Increment(ref next);
        var key = id.ToString(CultureInfo.InvariantCulture);
        var response = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so a fast reply cannot arrive before anyone is
        // waiting for it.
        pending[key] = response;
        try
        {
            // The sessionId member is included only when a session is given.
            object message = sessionId is null
                ? new { id, method, @params = parameters ?? new { } }
                : new { id, method, @params = parameters ?? new { }, sessionId };
            await SendAsync(message, timeout.Token).ConfigureAwait(false);
            var result = await response.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            if (result.TryGetProperty("error", out var error))
                throw new IOException(error.TryGetProperty("message", out var errorMessage) ? errorMessage.GetString() : "Remote request was rejected");
            // Returns the result member when there is one, otherwise the whole reply.
            return result.TryGetProperty("result", out var value) ? value : result;
        }
        finally
        {
            // Runs on success, error and timeout alike, so neither the entry nor the slot is left
            // behind.
            pending.TryRemove(key, out _);
            requestSlots.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        // The lock and ??= make every call share a single disposal task.
        lock (disposalGate) return new(disposal ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // Cancelling the local read does not necessarily terminate the remote process, so the
        // process is disposed before waiting for the reader to finish.
        lifetime.Cancel();
        await process.DisposeAsync().ConfigureAwait(false);
        // Reader errors are ignored here, but Completion still exposes them.
        if (reader is not null) try { await reader.ConfigureAwait(false); } catch { }
        lifetime.Dispose();
        ended.Dispose();
    }
}
