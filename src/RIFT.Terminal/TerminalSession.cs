/*
 * Lets callers send text, raw bytes and resize requests to an SSH shell while one background task
 * writes them in arrival order. Send, SendBinary and Resize only enqueue; the writer task drains
 * the queue and zeroes each byte buffer after use. ReadAsync decodes output as UTF-8 and hands
 * each chunk to a callback. DisposeAsync stops the writer, closes the stream and client, then runs
 * the optional cleanup.
 */
using System.Text;
using System.Threading.Channels;
using Renci.SshNet;
using RIFT.Security;

namespace RIFT.Terminal;

public sealed class TerminalSession : IAsyncDisposable {
    /// <summary>
    /// Enqueue uses TryWrite, so when 128 commands are waiting it throws rather than waiting,
    /// despite the Wait mode.
    /// </summary>
    private readonly Channel<Command> input = Channel.CreateBounded<Command>(new BoundedChannelOptions(128) {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    private readonly CancellationTokenSource lifetime = new();
    private readonly SshClient client;
    private readonly ShellStream stream;
    private readonly Action? cleanup;
    private readonly Task writer;
    /// <summary>
    /// 0 while open; set to 1 once by DisposeAsync.
    /// </summary>
    private int disposed;

    public TerminalSession(SshClient client, string path, Action? cleanup = null) {
        this.client = client; this.cleanup = cleanup;
        stream = client.CreateShellStream("xterm-256color", 100, 28, 900, 560, 65536);
        writer = Task.Run(async () => {
            await foreach (Command command in input.Reader.ReadAllAsync(lifetime.Token)) {
                // A null Bytes marks a resize command; the buffer is zeroed in finally even if the
                // write fails.
                if (command.Bytes is not null) { try { await stream.WriteAsync(command.Bytes, lifetime.Token); await stream.FlushAsync(lifetime.Token); } finally { Array.Clear(command.Bytes); } }
                else stream.ChangeWindowSize(command.Columns, command.Rows, 0, 0);
            }
        });
        // Queued first, so it runs before any caller input.
        Send("cd -- " + Paths.QuotePosix(Paths.Remote(path)) + "\r");
    }
    public async Task ReadAsync(Func<string, CancellationToken, Task> output, CancellationToken ct) {
        byte[] bytes = new byte[8192]; char[] chars = new char[8192]; Decoder decoder = Encoding.UTF8.GetDecoder();
        while (!ct.IsCancellationRequested) {
            int count = await stream.ReadAsync(bytes, ct); if (count == 0) break;
            // The decoder keeps partial multi-byte sequences between reads, so a character split
            // across reads comes out whole later and charCount can be 0.
            int charCount = decoder.GetChars(bytes, 0, count, chars, 0); if (charCount > 0) await output(new string(chars, 0, charCount), ct);
        }
    }
    public void Send(string text) {
        if (!TerminalWebPolicy.ValidInput(text)) throw new ArgumentException("Terminal input size is invalid.");
        Enqueue(new Command(Encoding.UTF8.GetBytes(text)));
    }
    public void SendBinary(string text) {
        // Each char must fit in one byte: 'é' (233) becomes byte 233, while '€' (8364) is
        // rejected.
        if (!TerminalWebPolicy.ValidInput(text) || text.Any(c => c > 255)) throw new ArgumentException("Terminal binary input is invalid.");
        Enqueue(new Command(text.Select(c => (byte)c).ToArray()));
    }
    /// <summary>
    /// Example: Resize(5, 1000) enqueues 20 columns by 500 rows.
    /// </summary>
    public void Resize(uint columns, uint rows) => Enqueue(new Command(null, Math.Clamp(columns, 20u, 1000u), Math.Clamp(rows, 5u, 500u)));
    private void Enqueue(Command command) {
        if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException(nameof(TerminalSession));
        if (writer.IsFaulted) throw new IOException("Terminal writer stopped.", writer.Exception);
        if (!input.Writer.TryWrite(command)) { if (command.Bytes is not null) Array.Clear(command.Bytes); throw new IOException("Terminal input queue is full; input was not sent."); }
    }
    public async ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        input.Writer.TryComplete();
        try {
            await Task.Run(() => { stream.Dispose(); client.Dispose(); });
            // Awaited only after the stream is closed, so cancellation and disposal errors are
            // expected; leftover commands are then drained and zeroed.
            try { await writer; } catch (OperationCanceledException) { } catch (IOException) { } catch (ObjectDisposedException) { }
            finally {
                while (input.Reader.TryRead(out Command? stranded)) if (stranded.Bytes is not null) Array.Clear(stranded.Bytes);
            }
        } finally {
            lifetime.Dispose();
            cleanup?.Invoke();
        }
    }
    private sealed record Command(byte[]? Bytes, uint Columns = 0, uint Rows = 0);
}
