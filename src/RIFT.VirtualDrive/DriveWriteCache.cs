/*
 * Keeps one private on-disk folder per peer and remote root, holding a JSON state record and a
 * content file for each remote edit. OpenAsync creates or checks that folder, and callers then go
 * through BeginAsync, AcceptSnapshotAsync for a baseline, WriteAsync or SetLengthAsync, and
 * SealAsync. Every record operation after creation runs under a per-record lease, re-reads the
 * record, and saves it whole through a temporary file so a crash never leaves a half-written
 * record. RecoverAsync reloads every record after a restart, and the Validate rules reject any
 * record whose state and fields do not fit together.
 */
using RIFT.Core;
using RIFT.Security;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace RIFT.VirtualDrive;

/// <summary>
/// Instances come only from OpenAsync, so DirectoryPath has always passed the ownership, ACL and
/// marker checks, and Peer is always 64 uppercase hex digits.
/// </summary>
public sealed class DriveWriteCache
{
    public string DirectoryPath{get;}
    public string Peer{get;}
    public string RemoteRoot{get;}

    private DriveWriteCache(string peer,string root,string directory){Peer=peer;RemoteRoot=root;DirectoryPath=directory;}

    /// <summary>
    /// The folder name is the uppercase hex SHA-256 of peer, a newline and the normalized root, so
    /// each pair gets its own folder. The init lease keeps two openers from both creating it. A new
    /// folder gets a protected ACL owned by the current user's SID, with full control for that SID
    /// only, plus a marker written with CreateNew. An existing folder must pass the same owner,
    /// protection, no-other-allow-rule and marker checks.
    /// </summary>
    public static Task<DriveWriteCache> OpenAsync(string peer,string root,CancellationToken ct=default)=>Task.Run<DriveWriteCache>(async ()=>{ct.ThrowIfCancellationRequested(); if(!IsHexHash(peer))throw new SecurityException("A pinned drive identity token is required");peer=peer.ToUpperInvariant();root=Paths.Remote(root);var identity=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(peer+"\n"+root)));string parent=Path.Combine(Paths.DataRoot,"drive-cache");Paths.NoReparse(parent);Directory.CreateDirectory(parent);await using var initLease=await DriveFileLease.AcquireAsync(Path.Combine(parent,identity+".init.lock"),ct).ConfigureAwait(false); var directory=Path.Combine(parent,identity);Paths.NoReparse(directory);using var windowsIdentity=WindowsIdentity.GetCurrent();var sid=windowsIdentity.User??throw new SecurityException("Windows identity is unavailable");var marker=Path.Combine(directory,"rift-drive-cache.marker"); if(!Directory.Exists(directory)){var aclSecurity=new DirectorySecurity();aclSecurity.SetOwner(sid);aclSecurity.SetAccessRuleProtection(true,false);aclSecurity.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));new DirectoryInfo(directory).Create(aclSecurity);using var created=new FileStream(marker,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough);created.Write("RIFT-DriveCache-v1\n"u8);created.Flush(true);}var security=new DirectoryInfo(directory).GetAccessControl(); if(!(security.AreAccessRulesProtected&&security.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner&&owner.Equals(sid)&&!security.GetAccessRules(true,true,typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Any(rule=>rule.AccessControlType==AccessControlType.Allow&&!rule.IdentityReference.Equals(sid))))throw new SecurityException("Drive cache permissions are not private");Paths.NoReparse(marker);if(File.ReadAllText(marker)!="RIFT-DriveCache-v1\n")throw new SecurityException("Drive cache ownership marker is invalid");return new DriveWriteCache(peer,root,directory);},ct);
    /// <summary>
    /// Accepts exactly 64 hex characters in either case, which is the length of a hex SHA-256; null
    /// or any other length fails.
    /// </summary>
    private static bool IsHexHash(string? value)=>value!=null&&value.Length==64&&value.All(Uri.IsHexDigit);
    /// <summary>
    /// Guid.Empty is refused here, and every path helper below calls this first so that an empty id
    /// never reaches the file system.
    /// </summary>
    private string MetadataPath(Guid id)=>id==Guid.Empty?throw new SecurityException("Invalid cache record"):Path.Combine(DirectoryPath,id.ToString("N")+".json");
    /// <summary>
    /// Calls MetadataPath only for its Guid.Empty check and discards the result.
    /// </summary>
    public string ContentPath(Guid id){MetadataPath(id);return Path.Combine(DirectoryPath,id.ToString("N")+".riftpart");}
    /// <summary>
    /// The path must already be in the form Paths.Remote returns, and must be strictly below the
    /// root. Example: root "/share/docs/" gives the prefix "/share/docs/", so "/share/docs/a.txt"
    /// passes while "/share/docs" and "/share/docsX/a" are rejected.
    /// </summary>
    private void Bound(string path){if(path!=Paths.Remote(path)||path==RemoteRoot||!path.StartsWith(RemoteRoot.TrimEnd('/')+"/",StringComparison.Ordinal))throw new SecurityException("Cache destination is outside its pinned root");}
    /// <summary>
    /// Puts the staging name in the same remote folder as the target, for example
    /// "/share/docs/a.txt" gives "/share/docs/.rift-drive-&lt;id&gt;.riftpart".
    /// </summary>
    internal static string IncomingPath(DriveWriteRecord record)=>Parent(record.RemotePath)+".rift-drive-"+record.Id.ToString("N")+".riftpart";
    internal static string BackupPath(DriveWriteRecord record)=>Parent(record.RemotePath)+".rift-drive-"+record.Id.ToString("N")+".backup";
    /// <summary>
    /// Keeps everything up to and including the last slash; with no slash, LastIndexOf gives -1 and
    /// the result is empty.
    /// </summary>
    private static string Parent(string path)=>path[..(path.LastIndexOf('/')+1)];
    /// <summary>
    /// Ties record fields to states. A stamped record needs BaseHash once it has left Preparing,
    /// unless it is Closed. Uploading onward needs UploadHash, Uploaded onward needs Incoming, and
    /// BackupMoved needs Backup. Incoming and Backup must match the names derived from this
    /// record's id and folder.
    /// </summary>
    private void Validate(DriveWriteRecord record){Bound(record.RemotePath);if(record.Schema!=1||record.Id==Guid.Empty||record.Peer!=Peer||record.Root!=RemoteRoot||record.Length<0||record.BaseStamp?.Size<0||!Enum.IsDefined(record.State)||(record.BaseHash!=null&&!IsHexHash(record.BaseHash))||(record.UploadHash!=null&&!IsHexHash(record.UploadHash))||(record.BaseStamp is null&&record.BaseHash!=null)||(record.BaseStamp!=null&&record.State is not DriveWriteState.Preparing and not DriveWriteState.Closed&&record.BaseHash==null)||(record.State is DriveWriteState.Uploading or DriveWriteState.Uploaded or DriveWriteState.BackupMoved or DriveWriteState.Publishing&&record.UploadHash==null)||(record.State is DriveWriteState.Uploaded or DriveWriteState.BackupMoved or DriveWriteState.Publishing&&record.Incoming==null)||(record.State==DriveWriteState.BackupMoved&&record.Backup==null))throw new SecurityException("Drive recovery record is invalid");if(record.Incoming!=null){Bound(record.Incoming);if(record.Incoming!=IncomingPath(record))throw new SecurityException("Drive incoming authority changed");} if(record.Backup!=null){Bound(record.Backup);if(record.BaseStamp is null||record.Backup!=BackupPath(record))throw new SecurityException("Drive backup authority changed");}}
    /// <summary>
    /// The 64 KiB cap is checked before allocating the buffer. The id inside the record must equal
    /// the id in the file name, so a record cannot be read under another file's name.
    /// </summary>
    private DriveWriteRecord Read(Guid id){var path=MetadataPath(id);Paths.NoReparse(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length>64*1024)throw new SecurityException("Drive recovery record size limit");var data=new byte[(int)stream.Length];stream.ReadExactly(data);var record=JsonSerializer.Deserialize<DriveWriteRecord>(data)??throw new InvalidDataException("Drive recovery record is empty");Validate(record);if(record.Id!=id)throw new SecurityException("Drive recovery identifier mismatch");return record;}
    /// <summary>
    /// Validates before writing. The payload goes to a uniquely named temporary file with
    /// write-through, then replaces the record in one move. The finally block deletes the temporary
    /// file only when the move did not happen.
    /// </summary>
    private void Save(DriveWriteRecord record){Validate(record);var path=MetadataPath(record.Id);var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";Paths.NoReparse(path);var payload=JsonSerializer.SerializeToUtf8Bytes(record);if(payload.Length>64*1024)throw new SecurityException("Drive recovery record size limit");try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(payload);stream.Flush(true);}File.Move(temporary,path,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
    /// <summary>
    /// Drops the save callback, so work passed here must call Save itself.
    /// </summary>
    private Task<T> Locked<T>(Guid id,Func<DriveWriteRecord,CancellationToken,Task<T>> work,CancellationToken ct)=>WithRecordAsync(id,(record,_,token)=>work(record,token),ct);
    /// <summary>
    /// The saver rejects changes to id, path, peer, root or BaseStamp, and once BaseHash is set it
    /// cannot change. After each save, later comparisons use the newly saved record.
    /// </summary>
    internal Task<T> WithRecordAsync<T>(Guid id,Func<DriveWriteRecord,Action<DriveWriteRecord>,CancellationToken,Task<T>> work,CancellationToken ct)=>Task.Run<T>(async ()=>{MetadataPath(id);await using var lease=await DriveFileLease.AcquireAsync(Path.Combine(DirectoryPath,id.ToString("N")+".lock"),ct).ConfigureAwait(false);var initial=Read(id);Action<DriveWriteRecord> guarded=next=>{if(next.Id!=initial.Id||next.RemotePath!=initial.RemotePath||next.Peer!=initial.Peer||next.Root!=initial.Root||next.BaseStamp!=initial.BaseStamp||(initial.BaseHash!=null&&next.BaseHash!=initial.BaseHash))throw new SecurityException("Drive record authority cannot change");Save(next);initial=next;};return await work(initial,guarded,ct).ConfigureAwait(false);},ct);
    /// <summary>
    /// The lease file is named by peer in the shared parent folder, so all roots of one peer share
    /// this lock.
    /// </summary>
    internal Task<T> NamespaceAsync<T>(Func<CancellationToken,Task<T>> work,CancellationToken ct)=>Task.Run<T>(async()=>{await using var lease=await DriveFileLease.AcquireAsync(Path.Combine(Path.GetDirectoryName(DirectoryPath)!,Peer+".namespace.lock"),ct).ConfigureAwait(false);return await work(ct).ConfigureAwait(false);},ct);
    /// <summary>
    /// Takes no record lease, because no other caller can know the fresh id yet.
    /// </summary>
    public Task<DriveWriteRecord> BeginAsync(string path,FileStamp? baseline,CancellationToken ct=default)=>Task.Run(()=>{ct.ThrowIfCancellationRequested();
              // Saved as Preparing before any content exists, so a crash here leaves a record that
              // recovery accepts without a content file.
              Bound(path);var record=new DriveWriteRecord(Guid.NewGuid(),Peer,RemoteRoot,path,baseline,null,DriveWriteState.Preparing,0,null,null,null,1);Save(record);
              // A new remote file has no baseline to download. An empty content file is created
              // and the record goes straight to Dirty; with a baseline, the record stays Preparing
              // until AcceptSnapshotAsync.
              if(baseline is null)
              {
                   using(var created=new FileStream(ContentPath(record.Id),FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough))
                        created.Flush(true);
                   record=record with{State=DriveWriteState.Dirty};Save(record);
              }
              return record;},ct);
    /// <summary>
    /// The snapshot must have exactly BaseStamp.Size bytes and a SHA-256 equal to verifiedHash,
    /// compared without regard to case. The hash is stored in uppercase, and the record moves to
    /// Clean, which allows reads and writes.
    /// </summary>
    public Task<DriveWriteRecord> AcceptSnapshotAsync(Guid id,string? verifiedHash,CancellationToken ct=default)=>Locked(id,async(record,token)=>{if(record.State!=DriveWriteState.Preparing||record.BaseStamp is null||!IsHexHash(verifiedHash))throw new IOException("Drive snapshot is not ready");var path=ContentPath(id);Paths.NoReparse(path);await using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,256*1024,FileOptions.SequentialScan|FileOptions.Asynchronous);if(file.Length!=record.BaseStamp.Size||!Convert.ToHexString(await SHA256.HashDataAsync(file,token).ConfigureAwait(false)).Equals(verifiedHash,StringComparison.OrdinalIgnoreCase))throw new IOException("Drive snapshot integrity failed");var next=record with{BaseHash=verifiedHash!.ToUpperInvariant(),State=DriveWriteState.Clean,Length=file.Length};Save(next);return next;},ct);
    public Task<DriveWriteRecord> ReadRecordAsync(Guid id,CancellationToken ct=default)=>Locked(id,(record,_)=>Task.FromResult(record),ct);
    /// <summary>
    /// Each record is read under its own lease. Length is refreshed from the content file for the
    /// returned copy only and is not saved. A *.json name that is not an N-format GUID stops
    /// recovery instead of being skipped.
    /// </summary>
    public Task<IReadOnlyList<DriveWriteRecord>> RecoverAsync(CancellationToken ct=default)=>Task.Run<IReadOnlyList<DriveWriteRecord>>(async()=>{Paths.NoReparse(DirectoryPath);List<DriveWriteRecord> records=[];foreach(var file in Directory.EnumerateFiles(DirectoryPath,"*.json")){ct.ThrowIfCancellationRequested();if(!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file),"N",out var id))throw new SecurityException("Unexpected drive cache record name");records.Add(await Locked(id,(record,_)=>{var path=ContentPath(id);Paths.NoReparse(path);if(record.State!=DriveWriteState.Preparing&&!File.Exists(path))throw new IOException("Drive cached content is missing; recovery records were preserved");if(File.Exists(path))record=record with{Length=new FileInfo(path).Length};return Task.FromResult(record);},ct).ConfigureAwait(false));if(records.Count>10000)throw new IOException("Drive recovery record limit");}return records;},ct);
    /// <summary>
    /// Reads in chunks of at most 256 KiB. Example: a 600 KiB buffer at offset 0 of a 1 MiB file
    /// reads 256, 256 and 88 KiB. An offset at or past the end returns 0.
    /// </summary>
    public Task<int> ReadAsync(Guid id,long offset,Memory<byte> data,CancellationToken ct=default)=>Locked(id,async(record,token)=>{ if(offset<0)throw new ArgumentOutOfRangeException(nameof(offset));if(record.State==DriveWriteState.Preparing)throw new IOException("Drive snapshot is incomplete");var path=ContentPath(id);Paths.NoReparse(path);await using var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,256*1024,FileOptions.RandomAccess|FileOptions.Asynchronous);if(offset>=source.Length||data.Length==0)return 0;source.Position=offset;var wanted=(int)Math.Min((long)data.Length,source.Length-offset);var total=0;while(total<wanted){var count=await source.ReadAsync(data.Slice(total,Math.Min(256*1024,wanted-total)),token).ConfigureAwait(false);if(count==0)throw new EndOfStreamException();total+=count;}return total;},ct);
    /// <summary>
    /// Dirty is saved before the content changes, so a crash mid-write never leaves a Clean record
    /// over changed bytes. Example: a 1000-byte file written at offset 900 with 300 bytes needs 200
    /// bytes of growth plus the 16 MiB reserve free.
    /// </summary>
    public Task<int> WriteAsync(Guid id,long offset,ReadOnlyMemory<byte> data,CancellationToken ct=default)=>Locked(id,async(record,token)=>{ if(offset<0)throw new ArgumentOutOfRangeException(nameof(offset));Writable(record);if(data.Length==0)return 0;var path=ContentPath(id);Paths.NoReparse(path);var end=checked(offset+data.Length);Capacity(path,Math.Max(0,end-new FileInfo(path).Length));record=record with{State=DriveWriteState.Dirty};Save(record);await using var target=new FileStream(path,FileMode.Open,FileAccess.Write,FileShare.Read,256*1024,FileOptions.WriteThrough|FileOptions.Asynchronous);target.Position=offset;await target.WriteAsync(data,token).ConfigureAwait(false);target.Flush(true);Save(record with{Length=target.Length});return data.Length;},ct);
    /// <summary>
    /// Uses the same Dirty-first order as WriteAsync. Shrinking asks Capacity for zero growth, so
    /// only the reserve must be free.
    /// </summary>
    public Task<DriveWriteRecord> SetLengthAsync(Guid id,long length,CancellationToken ct=default)=>Locked(id,(record,token)=>{if(length<0)throw new ArgumentOutOfRangeException(nameof(length));Writable(record);var path=ContentPath(id);Paths.NoReparse(path);Capacity(path,Math.Max(0,length-new FileInfo(path).Length));token.ThrowIfCancellationRequested();record=record with{State=DriveWriteState.Dirty};Save(record);using var target=new FileStream(path,FileMode.Open,FileAccess.Write,FileShare.Read,4096,FileOptions.WriteThrough);target.SetLength(length);target.Flush(true);record=record with{Length=length};Save(record);return Task.FromResult(record);},ct);
    /// <summary>
    /// Hashes the whole content file and moves to Uploading, after which Writable refuses further
    /// writes and size changes.
    /// </summary>
    public Task<DriveWriteRecord> SealAsync(Guid id,CancellationToken ct=default)=>Locked(id,async(record,token)=>{if(record.State!=DriveWriteState.Dirty)throw new IOException("Drive cache is not pending publication");var path=ContentPath(id);Paths.NoReparse(path);await using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,256*1024,FileOptions.SequentialScan|FileOptions.Asynchronous);var hash=Convert.ToHexString(await SHA256.HashDataAsync(file,token).ConfigureAwait(false));var next=record with{State=DriveWriteState.Uploading,UploadHash=hash,Length=file.Length};Save(next);return next;},ct);
    /// <summary>
    /// Only Dirty and Clean allow changes; Preparing and every upload or publish state are
    /// read-only.
    /// </summary>
    private static void Writable(DriveWriteRecord record){if(record.State is not (DriveWriteState.Dirty or DriveWriteState.Clean))throw new IOException("Drive write is locked pending publication or conflict resolution");}
    /// <summary>
    /// Keeps a 16 MiB reserve on the volume holding the cache beyond the requested growth; the
    /// checked addition throws on overflow.
    /// </summary>
    private static void Capacity(string path,long growth){var drive=new DriveInfo(Path.GetPathRoot(path)!);if(drive.AvailableFreeSpace<checked(growth+16*1024*1024))throw new IOException("Insufficient space for the drive write cache");}
    /// <summary>
    /// Checks id, peer, root and path here, while Save's Validate still enforces the state rules.
    /// BaseStamp and BaseHash may change through this call, unlike through the WithRecordAsync
    /// saver.
    /// </summary>
    internal Task<DriveWriteRecord> UpdateAsync(Guid id,Func<DriveWriteRecord,DriveWriteRecord> update,CancellationToken ct=default)=>Locked(id,(record,token)=>{token.ThrowIfCancellationRequested();var next=update(record);if(next.Id!=record.Id||next.Peer!=record.Peer||next.Root!=record.Root||next.RemotePath!=record.RemotePath)throw new SecurityException("Drive record authority cannot change");Save(next);return Task.FromResult(next);},ct);
}
