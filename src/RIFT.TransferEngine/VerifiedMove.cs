/*
 * Moves already-copied selections into a hidden recycle folder only after proving the copies and
 * originals match. A capture walks each selection and records every path with its size and
 * modification stamp. A finish call then runs these checks in order: delivery check against the
 * transfer jobs, fresh capture and comparison, hash of every file against the delivered hash, and
 * another capture and comparison. It then moves each root into a ".rift-trash" folder beside it. A
 * journal receipt is written before each move, and the first failed root stops the remaining
 * moves.
 */
namespace RIFT.TransferEngine;

using RIFT.Core;
using RIFT.Security;
using System.Security.Cryptography;

/// <summary>
/// Stamp is null for directories and set for files, so stamp comparisons only bite on files.
/// </summary>
public sealed record MoveNode(string Path, bool Directory, FileStamp? Stamp);
/// <summary>
/// Nodes lists every visited path depth-first with each root ahead of its children; Remote switches
/// path comparison to case-sensitive.
/// </summary>
public sealed record MoveInventory(IReadOnlyList<MoveNode> Roots, IReadOnlyList<MoveNode> Nodes, bool Remote);
public sealed record MoveReceipt(string Source,string Trash,bool Remote);
public sealed record MoveResult(IReadOnlyList<MoveReceipt> Receipts,IReadOnlyList<string> Errors);
public static class VerifiedMove
{
 public static MoveInventory CaptureLocal(IEnumerable<string> sources,CancellationToken ct=default){
  List<MoveNode> nodes=new(); List<MoveNode> roots=new(); HashSet<string> seen=new(StringComparer.OrdinalIgnoreCase);
  // Rejects trees deeper than 64 levels or larger than 100000 nodes; the seen set makes
  // overlapping selections such as "C:\a" and "C:\a\b" fail on the second visit of "C:\a\b".
  void Visit(string path,int depth){ ct.ThrowIfCancellationRequested(); if(depth>64 || nodes.Count>=100000)throw new IOException("Move inventory limit exceeded."); Paths.NoReparse(path); if(!seen.Add(path))throw new IOException("Move selections overlap."); bool dir=Directory.Exists(path); FileInfo info=new(path); if(!dir&&!info.Exists)throw new FileNotFoundException(); nodes.Add(new MoveNode(path,dir,dir?null:new FileStamp(info.Length,info.LastWriteTimeUtc))); if(dir)foreach(string child in Directory.EnumerateFileSystemEntries(path))Visit(child,depth+1); }
  foreach(string source in sources)
  {
   // For "C:\" both sides trim to "C:" and match, so a drive root is refused.
   string full=Path.GetFullPath(source); if(Path.GetPathRoot(full)!.TrimEnd('\\').Equals(full.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new IOException("A drive root cannot be moved.");
   // Visit adds the selection itself before its children, so the node at index first is always the
   // root.
   int first=nodes.Count; Visit(full,0); roots.Add(nodes[first]);
  }
  return new MoveInventory(roots,nodes,false);
 }
 public static async Task<MoveInventory> CaptureRemoteAsync(IRemoteFileSystem fs,IEnumerable<RemoteEntry> sources,CancellationToken ct=default)
 {
  List<MoveNode> nodes=new(); List<MoveNode> roots=new(); HashSet<string> seen=new(StringComparer.Ordinal);
  // A stat is taken for every node but kept only for files; "/" itself is refused like an overlap.
  async Task Visit(RemoteEntry entry,int depth){ ct.ThrowIfCancellationRequested(); if(depth>64 || nodes.Count>=100000)throw new IOException("Move inventory limit exceeded."); if(entry.IsSymlink)throw new IOException(TextCatalog.T("Sembolik bağlantı aktarımı desteklenmiyor.")); string path=Paths.Remote(entry.FullPath); if(path=="/"||!seen.Add(path))throw new IOException("Move selections overlap or include root."); FileStamp stamp=await fs.StatAsync(path,ct); nodes.Add(new MoveNode(path,entry.IsDirectory,entry.IsDirectory?null:stamp)); if(entry.IsDirectory)foreach(RemoteEntry child in await fs.ListAsync(path,ct))await Visit(child,depth+1); }
  foreach(RemoteEntry source in sources){int first=nodes.Count;await Visit(source,0);roots.Add(nodes[first]);}
  return new MoveInventory(roots,nodes,true);
 }
 /// <summary>
 /// Records compare by value, so any changed size, timestamp or kind, or any added or removed path,
 /// fails the check.
 /// </summary>
 static void Same(MoveInventory original,MoveInventory current){var map=current.Nodes.ToDictionary(x=>x.Path,original.Remote?StringComparer.Ordinal:StringComparer.OrdinalIgnoreCase);if(map.Count!=original.Nodes.Count||original.Nodes.Any(n=>!map.TryGetValue(n.Path,out MoveNode? m)||n.Directory!=m.Directory||n.Stamp!=m.Stamp))throw new IOException(TextCatalog.T("Taşıma kaynağı aktarım sırasında değişti; kaynak korundu."));}
 /// <summary>
 /// When a source has several jobs, the last one wins. Each file needs a delivered, hash-verified
 /// job with a 64-character hash whose size and source time equal the captured stamp.
 /// </summary>
 static Dictionary<string,TransferJob> Deliveries(MoveInventory inventory,IReadOnlyList<TransferJob> jobs){StringComparer comparer=inventory.Remote?StringComparer.Ordinal:StringComparer.OrdinalIgnoreCase;var map=jobs.GroupBy(x=>x.Source,comparer).ToDictionary(g=>g.Key,g=>g.Last(),comparer);foreach(MoveNode node in inventory.Nodes.Where(n=>!n.Directory))if(!map.TryGetValue(node.Path,out TransferJob? job)||job.State!=TransferState.Completed||!job.VerifyHash||job.PublicationHash?.Length!=64||node.Stamp!=new FileStamp(job.Size,job.SourceModifiedUtc))throw new IOException(TextCatalog.T("Hedef teslimatı doğrulanmadı; kesilen kaynak silinmedi."));return map;}
 public static void VerifyDeliveries(MoveInventory inventory,IReadOnlyList<TransferJob> jobs)=>Deliveries(inventory,jobs);
 /// <summary>
 /// Rebuilds entries from the captured roots so a recapture walks the same paths; the name is the
 /// text after the last slash.
 /// </summary>
 static IEnumerable<RemoteEntry> Roots(MoveInventory source)=>source.Roots.Select(n=>new RemoteEntry(n.Path[(n.Path.LastIndexOf('/')+1)..],n.Path,n.Directory,false,n.Stamp?.Size??0,n.Stamp?.ModifiedUtc??DateTime.UnixEpoch,""));
 public static async Task<MoveResult> FinishRemoteAsync(IRemoteFileSystem fs,MoveInventory source,IReadOnlyList<TransferJob> jobs,string journalRoot,CancellationToken ct=default)
 {
  if(!source.Remote)throw new ArgumentException();Dictionary<string,TransferJob> delivered=Deliveries(source,jobs);
  // Capturing before and after hashing catches changes made while files were being read.
  Same(source,await CaptureRemoteAsync(fs,Roots(source),ct));
  // Hashes the first Size bytes and compares uppercase hex ordinally with the delivered hash.
  foreach(MoveNode node in source.Nodes.Where(n=>!n.Directory)){await using Stream stream=await fs.OpenReadAsync(node.Path,ct);if(Convert.ToHexString(await StreamIntegrity.Sha256Async(stream,node.Stamp!.Size,ct))!=delivered[node.Path].PublicationHash)throw new IOException(TextCatalog.T("Taşıma kaynağı aktarım sırasında değişti; kaynak korundu."));}
  Same(source,await CaptureRemoteAsync(fs,Roots(source),ct));
  List<MoveReceipt> receipts=new();List<string> errors=new();
  foreach(MoveNode node in source.Roots)
  {
   try
   {
    // For "/a/b" the parent is "/a"; for "/a" it is empty, giving "/.rift-trash".
    ct.ThrowIfCancellationRequested(); string parent=node.Path[..node.Path.LastIndexOf('/')]; string trash=parent+"/.rift-trash";
    if(await fs.ExistsAsync(trash,ct))await fs.ListAsync(trash,ct); else await fs.CreateDirectoryAsync(trash,ct);
    // A random 32-hex prefix keeps repeated moves of the same name from colliding.
    MoveReceipt receipt=new(node.Path,trash+"/"+Guid.NewGuid().ToString("N")+"-"+node.Path[(node.Path.LastIndexOf('/')+1)..],true);
    // The receipt is journaled before the rename, so an interrupted rename still leaves a record.
    JsonStore.Write(Path.Combine(journalRoot,Guid.NewGuid()+".json"),receipt);await fs.RenameAsync(receipt.Source,receipt.Trash,ct);receipts.Add(receipt);
   }
   catch(Exception ex){errors.Add(node.Path+": "+ex.GetType().Name);break;}
  }
  // Receipts cover only roots moved before the first error; later roots stay in place.
  return new MoveResult(receipts,errors);
 }
 public static async Task<MoveResult> FinishLocalAsync(MoveInventory source,IReadOnlyList<TransferJob> jobs,string journalRoot,CancellationToken ct=default)
 {
  if(source.Remote)throw new ArgumentException();Dictionary<string,TransferJob> delivered=Deliveries(source,jobs);Same(source,CaptureLocal(source.Roots.Select(n=>n.Path),ct));
  // FileShare.Read keeps writers out while each file is hashed.
  foreach(MoveNode node in source.Nodes.Where(n=>!n.Directory)){Paths.NoReparse(node.Path);await using FileStream stream=new(node.Path,FileMode.Open,FileAccess.Read,FileShare.Read,262144,FileOptions.Asynchronous);if(Convert.ToHexString(await StreamIntegrity.Sha256Async(stream,node.Stamp!.Size,ct))!=delivered[node.Path].PublicationHash)throw new IOException(TextCatalog.T("Taşıma kaynağı aktarım sırasında değişti; kaynak korundu."));}
  Same(source,CaptureLocal(source.Roots.Select(n=>n.Path),ct));
  List<MoveReceipt> receipts=new();List<string> errors=new();
  foreach(MoveNode node in source.Roots)
  {
   try
   {
    // Each root gets a trash folder in its own parent directory.
    ct.ThrowIfCancellationRequested(); string trash=Path.Combine(Path.GetDirectoryName(node.Path)!,".rift-trash");Paths.NoReparse(trash);Directory.CreateDirectory(trash);
    MoveReceipt receipt=new(node.Path,Path.Combine(trash,Guid.NewGuid().ToString("N")+"-"+Path.GetFileName(node.Path)),false);JsonStore.Write(Path.Combine(journalRoot,Guid.NewGuid()+".json"),receipt);
    // Directory and file sources need different move calls.
    if(node.Directory)Directory.Move(receipt.Source,receipt.Trash);else File.Move(receipt.Source,receipt.Trash);receipts.Add(receipt);
   }
   catch(Exception ex){errors.Add(node.Path+": "+ex.GetType().Name);break;}
  }
  return new MoveResult(receipts,errors);
 }
 /// <summary>
 /// Undoes one receipt: the trashed root goes back to its source path, which must still be free,
 /// and the receipt's journal record is removed.
 /// </summary>
 public static async Task Reverse(MoveReceipt receipt,string journalRoot,IRemoteFileSystem? fs=null,CancellationToken ct=default)
 {
  if(receipt.Remote)await (fs??throw new ArgumentNullException(nameof(fs))).RenameAsync(receipt.Trash,receipt.Source,ct);
  else await LocalVerifiedCopy.RenameProtectedAsync(receipt.Trash,receipt.Source,ct);
  foreach(string record in Directory.Exists(journalRoot)?Directory.GetFiles(journalRoot,"*.json"):[])if(JsonStore.Read<MoveReceipt?>(record,null)==receipt)File.Delete(record);
 }
}
