/*
 * Lends remote connections to callers and caps concurrent use at maximum semaphore slots. It
 * reuses idle connections from a stack before calling connect. A connection goes back on the stack
 * only after its action succeeds; a failed one is disposed.
 */
using System.Collections.Concurrent;
using RIFT.Core;
namespace RIFT.VirtualDrive;
public sealed class DriveRemotePool:IAsyncDisposable{
    readonly Func<CancellationToken,Task<IRemoteFileSystem>>connect;
    readonly ConcurrentStack<IRemoteFileSystem>idle=new();
    readonly SemaphoreSlim slots;readonly int maximum;readonly CancellationTokenSource lifetime=new();
    readonly TaskCompletionSource stopped=new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Allows 1 to 8 connections; the default is 4.
    /// </summary>
    int disposed;public DriveRemotePool(Func<CancellationToken,Task<IRemoteFileSystem>>connect,int maximum=4){if(maximum is<1 or>8)throw new ArgumentOutOfRangeException(nameof(maximum));this.connect=connect;this.maximum=maximum;slots=new(maximum,maximum);}
    public async Task<T>UseAsync<T>(Func<IRemoteFileSystem,CancellationToken,Task<T>>action,CancellationToken ct=default){
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed)!=0,this);
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,lifetime.Token);
        await slots.WaitAsync(linked.Token).ConfigureAwait(false);IRemoteFileSystem? remote=null;
        // The token is checked again after the slot wait, so a cancellation during the wait opens
        // no connection. If disposing a failed connection also throws, both errors are wrapped in
        // one IOException.
        try{linked.Token.ThrowIfCancellationRequested();if(!idle.TryPop(out remote))remote=await connect(linked.Token).ConfigureAwait(false);return await action(remote,linked.Token).ConfigureAwait(false);}
        catch(Exception primary){if(remote!=null){var doomed=remote;remote=null;try{await doomed.DisposeAsync().ConfigureAwait(false);}catch(Exception secondary){throw new IOException("Drive connection cleanup failed",new AggregateException(primary,secondary));}}throw;}
        finally{if(remote!=null)idle.Push(remote);slots.Release();}
    }
    /// <summary>
    /// A second call only awaits the first. The first call cancels the lifetime token and takes
    /// every slot, so in-use connections are back before the idle ones are disposed. It then
    /// releases the slots and completes the stopped task.
    /// </summary>
    public async ValueTask DisposeAsync(){if(Interlocked.Exchange(ref disposed,1)!=0){await stopped.Task.ConfigureAwait(false);return;}var errors=new List<Exception>();int acquired=0;try{lifetime.Cancel();for(int i=0;i<maximum;i++){await slots.WaitAsync().ConfigureAwait(false);acquired++;}while(idle.TryPop(out var remote)){try{await remote.DisposeAsync().ConfigureAwait(false);}catch(Exception e){errors.Add(e);}}}finally{for(int i=0;i<acquired;i++)slots.Release();lifetime.Dispose();stopped.TrySetResult();}if(errors.Count>0)throw new AggregateException(errors);}
}
