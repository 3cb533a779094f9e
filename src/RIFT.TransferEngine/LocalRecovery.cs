/*
 * Local file operations of the explorer. LocalVerifiedCopy copies a captured inventory into a
 * target folder through part files, hashing each source and each copy, and returns one completed
 * job per file in the form VerifiedMove's delivery check reads; it also renames without ever
 * replacing a target. LocalRecovery moves deleted items into a ".rift-trash" folder beside each
 * one, under a per-deletion id, and restores them from there.
 */
namespace RIFT.TransferEngine;

using RIFT.Core;
using RIFT.Security;
using System.Security.Cryptography;

public static class LocalVerifiedCopy
{
 /// <summary>
 /// Each root lands under targetRoot by its own name with its tree below it; an existing target
 /// file stops the copy, because parts are created new and published without overwrite.
 /// </summary>
 public static async Task<IReadOnlyList<TransferJob>> CopyAsync(MoveInventory inventory,string targetRoot,CancellationToken ct=default)
 {
  if(inventory.Remote)throw new ArgumentException();List<TransferJob> jobs=new();targetRoot=Path.GetFullPath(targetRoot);
  foreach(MoveNode root in inventory.Roots)
   foreach(MoveNode node in inventory.Nodes.Where(n=>n.Path.Equals(root.Path,StringComparison.OrdinalIgnoreCase)||n.Path.StartsWith(root.Path.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))
   {
    ct.ThrowIfCancellationRequested(); string target=Path.Combine(targetRoot,Path.GetRelativePath(Path.GetDirectoryName(root.Path)!,node.Path)); Paths.NoReparse(target);
    if(node.Directory){Directory.CreateDirectory(target);continue;}
    string part=target+"."+Guid.NewGuid().ToString("N")+".riftpart";byte[] hash;
    await using(FileStream source=new(node.Path,FileMode.Open,FileAccess.Read,FileShare.Read,262144,FileOptions.Asynchronous))
    {
     if(new FileStamp(source.Length,File.GetLastWriteTimeUtc(node.Path))!=node.Stamp)throw new IOException(TextCatalog.T("Taşıma kaynağı aktarım sırasında değişti; kaynak korundu."));
     await using(FileStream copy=new(part,FileMode.CreateNew,FileAccess.Write,FileShare.None,262144,FileOptions.Asynchronous))await source.CopyToAsync(copy,ct);
     source.Position=0;hash=await StreamIntegrity.Sha256Async(source,node.Stamp!.Size,ct);
    }
    // The part is read back from disk, so a short or damaged write is never published.
    byte[] copied;await using(FileStream written=new(part,FileMode.Open,FileAccess.Read,FileShare.Read,262144,FileOptions.Asynchronous))copied=await StreamIntegrity.Sha256Async(written,node.Stamp.Size,ct);
    if(!CryptographicOperations.FixedTimeEquals(hash,copied)){File.Delete(part);throw new IOException(TextCatalog.T("SHA-256 doğrulaması başarısız."));}
    File.Move(part,target,false);
    jobs.Add(new TransferJob{Direction=TransferDirection.Upload,Source=node.Path,Destination=target,PartPath=part,Size=node.Stamp.Size,SourceModifiedUtc=node.Stamp.ModifiedUtc,PublicationHash=Convert.ToHexString(hash),State=TransferState.Completed,CompletedBytes=node.Stamp.Size});
   }
  return jobs;
 }
 /// <summary>Moves a file or folder to a path that must not exist yet.</summary>
 public static Task RenameProtectedAsync(string source,string target,CancellationToken ct=default)
 {
  ct.ThrowIfCancellationRequested();Paths.NoReparse(source);Paths.NoReparse(target);
  if(File.Exists(target)||Directory.Exists(target))throw new IOException(TextCatalog.T("Hedef zaten var; üzerine yazılmadı."));
  if(Directory.Exists(source))Directory.Move(source,target);else File.Move(source,target,false);
  return Task.CompletedTask;
 }
}

public static class LocalRecovery
{
 static string Trashed(string bin,string path)=>Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,".rift-trash",bin+"-"+Path.GetFileName(path));
 /// <summary>
 /// Returns the deletion id that RestoreFromBin takes; a permanent delete removes the items and
 /// returns an empty id.
 /// </summary>
 public static Task<string> MoveToBinAsync(IEnumerable<string> paths,bool permanent,CancellationToken ct=default)=>Task.Run(()=>
 {
  string bin=permanent?"":Guid.NewGuid().ToString("N");
  foreach(string path in paths)
  {
   ct.ThrowIfCancellationRequested();Paths.NoReparse(path);
   if(permanent){if(Directory.Exists(path))Directory.Delete(path,true);else File.Delete(path);continue;}
   string target=Trashed(bin,path);Directory.CreateDirectory(Path.GetDirectoryName(target)!);LocalVerifiedCopy.RenameProtectedAsync(path,target,ct).GetAwaiter().GetResult();
  }
  return bin;
 },ct);
 public static void RestoreFromBin(string bin,string path,CancellationToken ct=default)=>LocalVerifiedCopy.RenameProtectedAsync(Trashed(bin,path),path,ct).GetAwaiter().GetResult();
}
