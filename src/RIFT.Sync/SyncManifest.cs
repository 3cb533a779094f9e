/*
 * Stores the last agreed state of one local/remote folder pair as a JSON file named by a hash of
 * its scope, and re-syncs in the background when the local folder changes. Read refuses stored
 * state from another scope, while SyncMonitor funnels watcher events and a timer into one
 * debounced worker.
 */
using System.Text.Json;
using RIFT.Core;
using RIFT.Security;
namespace RIFT.Sync;

public sealed record SyncManifest(int Version, Guid ProfileId, string LocalRoot, string RemoteRoot, string PeerIdentity, Dictionary<string, SyncBaselineEntry> Entries);

/// Keeps each synchronization root's last successful shared state, independently of other roots/profiles.
public sealed class SyncManifestStore
{
    string path, local, remote, identity;
    public SyncManifestStore(string storageRoot, Guid profile, string local, string remote, string peerIdentity="")
    {path=storageRoot; this.profile=profile; this.local=local; this.remote=remote; this.identity=peerIdentity;}
    private Guid profile;
    /// <summary>
    /// Made absolute and stripped of a trailing separator, so a root given with or without its
    /// final separator maps to the same file.
    /// </summary>
    string LocalRoot=>Path.GetFullPath(local).TrimEnd(Path.DirectorySeparatorChar); string RemoteRoot=>Paths.Remote(remote);
    /// <summary>
    /// Uppercasing the local root makes, for example, C:\Data and c:\data share one file, matching
    /// the case-insensitive check in Read; a different profile, peer identity or remote root
    /// selects another file.
    /// </summary>
    public string ScopeToken=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(profile+"\n"+identity+"\n"+LocalRoot.ToUpperInvariant()+"\n"+RemoteRoot)));
    string FilePath=>Path.Combine(path, ScopeToken+".json");
    public SyncManifest Read()
    {
        // An empty version-2 manifest for this scope is the fallback. A stored manifest with any
        // other version, profile, root or identity, with null entries, or with over 200000 entries
        // throws rather than being merged.
        var manifest = JsonStore.Read(FilePath,new SyncManifest(2,profile,LocalRoot,RemoteRoot,identity,new())); if(manifest.Version!=2||manifest.ProfileId!=profile||!manifest.LocalRoot.Equals(LocalRoot,StringComparison.OrdinalIgnoreCase)||manifest.RemoteRoot!=RemoteRoot||manifest.PeerIdentity!=identity||manifest.Entries==null||manifest.Entries.Count>200000)throw new InvalidDataException(TextCatalog.T("Senkronizasyon geçmişi farklı bir konuma ait.")); return manifest;
    }
    public void Save(Dictionary<string,SyncBaselineEntry> entries)=>JsonStore.Write(FilePath,new SyncManifest(2,profile,LocalRoot,RemoteRoot,identity,entries));
    public static string Identity(ConnectionProfile profile,string? fingerprint)=>ConnectionIdentity.Canonical(profile,fingerprint);
}

/// Mirrors changed local files continuously when enabled.
public sealed class SyncMonitor:IAsyncDisposable
{
    readonly FileSystemWatcher watcher; readonly CancellationTokenSource lifetime=new(); readonly Task worker,poll;
    /// <summary>
    /// One slot with DropOldest collapses a burst of watcher events into at most one pending
    /// signal, so writes never block.
    /// </summary>
    readonly System.Threading.Channels.Channel<bool> events=System.Threading.Channels.Channel.CreateBounded<bool>(new System.Threading.Channels.BoundedChannelOptions(1){FullMode=System.Threading.Channels.BoundedChannelFullMode.DropOldest,SingleReader=true});
    int disposed;
    bool paused;
    public bool Paused {get=>Volatile.Read(ref paused);private set=>Volatile.Write(ref paused,value);}
    public event Action<SyncResult>? Completed;
    public event Action<string>? Stopped;
    public SyncMonitor(string localRoot,Func<CancellationToken,Task<SyncResult>> cycle,TimeSpan? pollInterval=null)
    {
        Paths.NoReparse(localRoot);
        watcher=new FileSystemWatcher(localRoot){IncludeSubdirectories=true,NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|NotifyFilters.Size|NotifyFilters.LastWrite,EnableRaisingEvents=true};
        watcher.Changed+=(_,_)=>Mark(); watcher.Created+=(_,_)=>Mark(); watcher.Deleted+=(_,_)=>Mark(); watcher.Renamed+=(_,_)=>Mark(); watcher.Error+=(_,_)=>{Paused=true;Notify(Stopped,TextCatalog.T("Dosya izleyicisi taşma veya erişim hatası bildirdi. Yeniden tarama gerekli."));};
        // Waits 1200 ms after a signal, then drains any signals that arrived meanwhile, so one
        // cycle covers the whole burst. Any conflict, failed or paused item, or exception pauses
        // monitoring, and cancellation from disposal ends quietly.
        worker=Task.Run(async()=>{try{while(await events.Reader.WaitToReadAsync(lifetime.Token)){await Task.Delay(TimeSpan.FromMilliseconds(1200),lifetime.Token);while(events.Reader.TryRead(out _));if(Paused)continue;try{var result=await cycle(lifetime.Token);Notify(Completed,result);if(result.Conflicts>0||result.Failed>0||result.Paused>0){Paused=true;Notify(Stopped,TextCatalog.T("Çakışma veya tamamlanamayan işlem nedeniyle otomatik senkronizasyon durdu."));}}catch(OperationCanceledException)when(lifetime.IsCancellationRequested){}catch(Exception ex){Paused=true;Notify(Stopped,ex.Message);}}}catch(OperationCanceledException){}});
        // A periodic signal, every 30 seconds by default, catches changes the watcher did not
        // report.
        poll=Task.Run(async()=>{try{while(!lifetime.IsCancellationRequested){await Task.Delay(pollInterval??TimeSpan.FromSeconds(30),lifetime.Token);Mark();}}catch(OperationCanceledException){}});
        Mark();
    }
    void Mark(){if(!Paused)events.Writer.TryWrite(true);}
    /// <summary>
    /// Each handler runs separately and its exceptions are swallowed, so one subscriber cannot stop
    /// the others or the worker.
    /// </summary>
    static void Notify<T>(Action<T>? handlers,T value){if(handlers==null)return;foreach(Action<T> handler in handlers.GetInvocationList())try{handler(value);}catch(Exception){}}
    /// <summary>
    /// Runs only once. The watcher stops before cancellation, and the token source is disposed only
    /// after both loops have finished using it.
    /// </summary>
    public async ValueTask DisposeAsync(){if(Interlocked.Exchange(ref disposed,1)!=0)return;watcher.EnableRaisingEvents=false;watcher.Dispose();lifetime.Cancel();events.Writer.TryComplete();await Task.WhenAll(worker,poll);lifetime.Dispose();}
}
