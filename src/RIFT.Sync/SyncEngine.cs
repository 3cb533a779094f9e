/*
 * Builds a per-file sync plan from two inventories, one walked from a local folder and one from a
 * remote file system, each mapping a relative path to a size-and-time stamp. Both walks use
 * Excluded, so excluded subtrees are never listed. The two hash methods can hash those same
 * inventories. Plan uses the resulting hashes to skip identical files and to judge changes against
 * a baseline. Plan then visits every path in sorted order and picks one SyncAction per file.
 */
using System.Security.Cryptography;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sync;
namespace RIFT.Sync;
public enum SyncDirection { LocalToRemote, RemoteToLocal, Bidirectional }
public enum SyncAction { Upload, Download, Keep, Conflict, DeleteLocal, DeleteRemote }
public sealed class SyncPlanner
{
    /// <summary>
    /// .env, .ssh and the key names are listed here as well as in Sensitive, so they stay excluded
    /// even when IncludeSensitiveFiles is true.
    /// </summary>
    public HashSet<string> Exclusions { get; } = new(StringComparer.OrdinalIgnoreCase){".git","node_modules","__pycache__",".env",".ssh","id_rsa","id_ed25519"};
    public bool IncludeSensitiveFiles { get; set; }
    /// <summary>
    /// A path is sensitive if any segment, split on either slash, matches; for example
    /// config/.env.local matches through its .env.local segment.
    /// </summary>
    public static bool Sensitive(string relative)=>relative.Split('/','\\').Any(x=>x.Equals(".env",StringComparison.OrdinalIgnoreCase)||
        x.StartsWith(".env.",StringComparison.OrdinalIgnoreCase)||x.EndsWith(".pem",StringComparison.OrdinalIgnoreCase)||x.EndsWith(".key",StringComparison.OrdinalIgnoreCase)||
        new[]{".ssh",".aws",".kube","credentials","id_rsa","id_ed25519",".npmrc",".pypirc"}.Contains(x,StringComparer.OrdinalIgnoreCase));
    public bool Excluded(string relative)
    {
        if(!IncludeSensitiveFiles&&Sensitive(relative))return true;
        var parts=relative.Split('/','\\');
        // Trash, backup, edit, sync and partial-transfer names are always skipped, whatever
        // IncludeSensitiveFiles says.
        if(parts.Any(x=>x.Equals(".rift-trash",StringComparison.OrdinalIgnoreCase)||x.Contains(".rift-backup-",StringComparison.Ordinal)||
           x.Contains(".riftedit-",StringComparison.Ordinal)||x.Contains(".riftsync-",StringComparison.Ordinal)||x.EndsWith(".riftpart",StringComparison.Ordinal)))return true;
        foreach(var pattern in Exclusions)
        {
            if(pattern.Contains('/')&&System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern,relative.Replace('\\','/')))return true;
            // MatchesSimpleExpression ignores case by default, so *.log excludes logs/App.LOG and
            // also a folder named x.log with everything under it.
            if(parts.Any(name=>System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern,name))) return true;
        }return false;
    }
    /// <summary>
    /// Map keys are relative paths with forward slashes; hashes count as known only when both hash
    /// maps hold the path.
    /// </summary>
    public IReadOnlyList<SyncItem> Plan(IReadOnlyDictionary<string,FileStamp> local,IReadOnlyDictionary<string,FileStamp> remote,
        SyncDirection direction, IReadOnlyDictionary<string, SyncBaselineEntry>? baseline=null, bool mirror=false,
        IReadOnlyDictionary<string,string>? localHashes=null, IReadOnlyDictionary<string,string>? remoteHashes=null)
    {
        // Mirror deletions need a single source side, so Bidirectional is rejected before any
        // work.
        if(mirror&&direction==SyncDirection.Bidirectional)throw new ArgumentException(TextCatalog.T("Mirror yalnızca tek yönlü senkronizasyonda kullanılabilir."));
        var result=new List<SyncItem>();
        foreach(var path in local.Keys.Union(remote.Keys,StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            if(Excluded(path))continue;
            local.TryGetValue(path,out var localStamp);remote.TryGetValue(path,out var remoteStamp);
            string? localHash=null,remoteHash=null;
            if(localHashes!=null)localHashes.TryGetValue(path,out localHash);
            if(remoteHashes!=null)remoteHashes.TryGetValue(path,out remoteHash);
            bool hashesKnown = localHash!=null && remoteHash!=null;
            if(hashesKnown && localHash==remoteHash) continue;
            SyncBaselineEntry? prior=null; if(baseline!=null)baseline.TryGetValue(path,out prior);
            // A file with no baseline and no equal hashes or stamps becomes a conflict, because
            // nothing records which side changed. A file on one side only is a deletion conflict
            // in a bidirectional run with a baseline. Otherwise the direction decides, e.g. a
            // remote-only file under LocalToRemote gives DeleteRemote with mirror, Keep without
            // it.
            if(localStamp!=null&&remoteStamp!=null)
            {
                if(!hashesKnown&&localStamp==remoteStamp&&prior==null)continue;
                if(prior==null){result.Add(new(path,localStamp,remoteStamp,SyncAction.Conflict,true));continue;}
                bool localChanged=localStamp!=prior.Local; bool remoteChanged=remoteStamp!=prior.Remote;
                // With a baseline hash, content decides; if hashes differ but neither stamp moved,
                // both sides are marked changed, so the file ends as a conflict.
                if(hashesKnown&&prior.Hash!=null){localChanged=localHash!=prior.Hash;remoteChanged=remoteHash!=prior.Hash;}
                else if(hashesKnown&&!localChanged&&!remoteChanged){localChanged=remoteChanged=true;}
                if(!localChanged&&!remoteChanged)continue;
                // A one-sided change that the direction doesn't carry, or a change on both sides,
                // becomes a conflict.
                var action=localChanged&&!remoteChanged&&(direction is SyncDirection.LocalToRemote or SyncDirection.Bidirectional)?SyncAction.Upload :
                    remoteChanged&&!localChanged&&direction is SyncDirection.RemoteToLocal or SyncDirection.Bidirectional?SyncAction.Download:SyncAction.Conflict;
                result.Add(new(path,localStamp,remoteStamp,action,action==SyncAction.Conflict));
            } else if(direction==SyncDirection.Bidirectional&&prior!=null)
                result.Add(new(path,localStamp,remoteStamp,SyncAction.Conflict,true,TextCatalog.T("Bir tarafta silinme algılandı.")));
            else{var action=direction switch{SyncDirection.LocalToRemote=>localStamp!=null?SyncAction.Upload:mirror?SyncAction.DeleteRemote:SyncAction.Keep,SyncDirection.RemoteToLocal=>remoteStamp!=null?SyncAction.Download:mirror?SyncAction.DeleteLocal:SyncAction.Keep,_=>localStamp!=null?SyncAction.Upload:SyncAction.Download};result.Add(new(path,localStamp,remoteStamp,action,false));}
        }return result;
    }
    /// <summary>
    /// Reads remote files one at a time into an ordinal map of uppercase hex SHA-256 strings.
    /// </summary>
    public async Task<Dictionary<string,string>> RemoteHashesAsync(IRemoteFileSystem fs,string root,IReadOnlyDictionary<string,FileStamp>inventory,CancellationToken ct=default)
    {
        Dictionary<string,string> hashes=new(StringComparer.Ordinal);
        foreach(var (relative,stamp)in inventory)
        {
            string path=Paths.Remote(root.TrimEnd('/')+"/"+relative);await using var stream=await fs.OpenReadAsync(path,ct);
            hashes[relative]=Convert.ToHexString(await StreamIntegrity.Sha256Async(stream,stamp.Size,ct));
            // Re-reading the stamp catches a file edited during hashing and aborts the whole scan.
            var after=await fs.StatAsync(path,ct);if(after!=stamp)throw new IOException(TextCatalog.T("Hash taraması sırasında uzak dosya değişti."));
        }return hashes;
    }
    public async Task<Dictionary<string,string>> LocalHashesAsync(string root,IReadOnlyDictionary<string,FileStamp>inventory,CancellationToken ct=default)
    {
        Dictionary<string,string> hashes=new(StringComparer.Ordinal);foreach(var (relative,stamp)in inventory)
        {
            string path=Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar));Paths.NoReparse(path);
            await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,262144,FileOptions.Asynchronous);
            hashes[relative]=Convert.ToHexString(await StreamIntegrity.Sha256Async(stream,stamp.Size,ct));
            // The stamp is rebuilt the same way LocalInventory builds it, so an untouched file
            // compares equal.
            var after=new FileInfo(path);if(new FileStamp(after.Length,after.LastWriteTimeUtc)!=stamp)throw new IOException(TextCatalog.T("Hash taraması sırasında yerel dosya değişti."));
        }return hashes;
    }
    /// <summary>
    /// Depth-first walk with an explicit stack; a file a.txt inside folder docs gets the key
    /// docs/a.txt.
    /// </summary>
    public async Task<Dictionary<string, FileStamp>> RemoteInventoryAsync(IRemoteFileSystem fs, string root, CancellationToken ct = default)
        {
            var map = new Dictionary<string, FileStamp>(StringComparer.Ordinal);
            var pending = new Stack<(string Path, string RelativeBase, int Depth)>();
            pending.Push((Paths.Remote(root), "", 0));
            var scanned = 0;
            while (pending.TryPop(out var item))
            {
                ct.ThrowIfCancellationRequested();
                // Depth counts folder levels below the root; more than 64 levels throws.
                if (item.Depth > 64) throw new IOException(TextCatalog.T("Klasör derinliği sınırı aşıldı."));
                foreach (var entry in await fs.ListAsync(item.Path, ct))
                {
                    ct.ThrowIfCancellationRequested();
                    // Excluded entries and folders count too, so 200,000 listed entries end the
                    // walk even if few files are kept.
                    if (++scanned > 200_000) throw new IOException(TextCatalog.T("Envanter sınırı aşıldı."));
                    Paths.Leaf(entry.Name);
                    var relative = item.RelativeBase + entry.Name;
                    if (Excluded(relative)) continue;
                    // The check comes after the exclusion check, so an excluded link is skipped
                    // instead of failing the walk.
                    if (entry.IsSymlink) throw new IOException(TextCatalog.T("Senkronizasyon envanterinde sembolik bağlantı bulundu."));
                    if (entry.IsDirectory) pending.Push((entry.FullPath, relative + "/", item.Depth + 1)); else map.Add(relative, new FileStamp(entry.Size, entry.ModifiedUtc));
                }
            }
            return map;
        }
    /// <summary>
    /// Same limits as the remote walk; backslashes become forward slashes so the keys match the
    /// remote side.
    /// </summary>
    public Dictionary<string, FileStamp> LocalInventory(string root, CancellationToken ct = default)
        {
            Paths.NoReparse(root);
            var map = new Dictionary<string, FileStamp>(StringComparer.Ordinal);
            var pending = new Stack<(string Path,int Depth)>(); pending.Push((root,0));var scanned=0;
            while (pending.TryPop(out var item))
            {
                if(item.Depth>64)throw new IOException(TextCatalog.T("Klasör derinliği sınırı aşıldı."));
                foreach(var path in Directory.EnumerateFileSystemEntries(item.Path))
                {
                    // Cancellation is checked only per entry here.
                    ct.ThrowIfCancellationRequested(); if(++scanned>200_000)throw new IOException(TextCatalog.T("Envanter sınırı aşıldı."));
                    var relative=Path.GetRelativePath(root,path).Replace('\\','/');
                    // As in the remote walk, an excluded link is skipped before the link check.
                    if(Excluded(relative))continue; Paths.NoReparse(path);
                    if (Directory.Exists(path)) pending.Push((path,item.Depth+1));
                    else { var info=new FileInfo(path); map.Add(relative,new FileStamp(info.Length,info.LastWriteTimeUtc)); }
                }
            }
            return map;
        }
}
