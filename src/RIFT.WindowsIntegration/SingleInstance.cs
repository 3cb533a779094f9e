/*
 * Keeps one running copy per user and session. The first copy owns a named mutex and listens on a
 * named pipe that only the same user can open; a later copy finds the mutex taken and, through
 * ActivatePrimaryAsync, asks the first copy over the pipe to come forward. The primary answers only
 * after it has run onActivated, so true means the request was handled.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace RIFT.WindowsIntegration;

public sealed class SingleInstance : IDisposable
{
    private static readonly string Name = $"RIFT.SingleInstance.{Environment.UserName}.{Process.GetCurrentProcess().SessionId}";
    private readonly Mutex mutex;
    private readonly CancellationTokenSource stop = new();
    public bool IsPrimary { get; }

    public SingleInstance(Action onActivated)
    {
        // The mutex is owned by the thread that created it, which must also dispose this object.
        mutex = new Mutex(true, @"Local\" + Name, out var created);
        IsPrimary = created;
        if (IsPrimary) _ = ListenAsync(onActivated);
    }

    private async Task ListenAsync(Action onActivated)
    {
        var request = new byte[1];
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(stop.Token);
                if (await pipe.ReadAsync(request, stop.Token) != 1 || request[0] != 1) continue;
                onActivated();
                await pipe.WriteAsync(request, stop.Token);
            }
            catch (OperationCanceledException) { return; }
            // A client that went away mid-request only ends that one exchange.
            catch (IOException) { }
        }
    }

    /// <summary>
    /// False when no primary answered within three seconds, so the caller may go on starting.
    /// </summary>
    public async Task<bool> ActivatePrimaryAsync()
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await pipe.ConnectAsync(timeout.Token);
            var message = new byte[] { 1 };
            await pipe.WriteAsync(message, timeout.Token);
            return await pipe.ReadAsync(message, timeout.Token) == 1 && message[0] == 1;
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or TimeoutException or UnauthorizedAccessException) { return false; }
    }

    public void Dispose()
    {
        stop.Cancel();
        if (IsPrimary) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
