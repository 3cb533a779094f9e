/*
 * Opens a remote text file and saves edits to it over SFTP, refusing any path whose components are
 * symbolic links or are not plain directories leading to a regular file. ReadCoreAsync is the one
 * read path: it stats the file, reads it, stats it again and rejects the read if size, write time
 * or metadata moved. SaveAsync writes a uniquely named part file, gives it the original owner,
 * group and mode, and verifies it. It then moves the original to a backup name and renames the
 * part into place. On failure it restores the backup only when the target path is absent.
 */
using System.Security;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using RIFT.Core;
using System.Threading;
using System.Security.Cryptography;
using System.IO;
using System.Threading.Tasks;
using System.Buffers.Binary;
using System;
using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RIFT.SshBridge;
public sealed class SftpStudioStore{
 private SftpClient sftp;public SftpStudioStore(SftpClient client){sftp=client;}
 /// <summary>
 /// Packs the attribute flags into POSIX mode bits, so rw-r--r-- gives 0x100|0x80|0x20|0x4 = 0x1A4
 /// (octal 644).
 /// </summary>
 private static int Mode(SftpFileAttributes a)=>(a.IsUIDBitSet?0x800:0)|(a.IsGroupIDBitSet?0x400:0)|(a.IsStickyBitSet?0x200:0)|(a.OwnerCanRead?0x100:0)|(a.OwnerCanWrite?0x80:0)|(a.OwnerCanExecute?0x40:0)|(a.GroupCanRead?0x20:0)|(a.GroupCanWrite?0x10:0)|(a.GroupCanExecute?0x8:0)|(a.OthersCanRead?0x4:0)|(a.OthersCanWrite?0x2:0)|(a.OthersCanExecute?0x1:0);
 /// <summary>
 /// Stats each prefix of the canonical path in turn. For /a/b, it checks /a as a directory and /a/b
 /// as a regular file, and rejects a link or a reported name that differs. A path with no
 /// components leaves node null and throws IOException.
 /// </summary>
 private async Task<ISftpFile> FileAsync(string path,CancellationToken ct){path=RemotePaths.Canonical(path);string current="";ISftpFile node=null;var parts=path.Split('/',StringSplitOptions.RemoveEmptyEntries);for(var i=0;i<parts.Length;i++){current+="/"+parts[i];node=await sftp.GetAsync(current,ct).ConfigureAwait(false);if(node.IsSymbolicLink||RemotePaths.Canonical(node.FullName)!=current||(i<parts.Length-1?!node.IsDirectory:!node.IsRegularFile))throw new SecurityException(TextCatalog.T("Yalnızca normal dosyalar düzenlenebilir; sembolik bağlantılı yollar izlenmez."));}return node??throw new IOException("A file path is required");}
 /// <summary>
 /// Both the stat check and the streaming loop cap the read at 524288 bytes, so a file that grows
 /// mid-read still fails. The second FileAsync stat must match the first and the byte count,
 /// otherwise the content is treated as torn.
 /// </summary>
 private async Task<StudioDocument> ReadCoreAsync(string path,CancellationToken ct){var file=await FileAsync(path,ct).ConfigureAwait(false);var before=new FileStamp(file.Length,file.LastWriteTimeUtc);var meta=new StudioMetadata(Mode(file.Attributes),(uint)file.UserId,(uint)file.GroupId);if(before.Size>StudioDocument.MaximumBytes)throw new IOException(TextCatalog.T("Dahili editör en fazla 512 KB UTF-8 metin açar."));using var memory=new MemoryStream();await using(var stream=await sftp.OpenAsync(path,FileMode.Open,FileAccess.Read,ct).ConfigureAwait(false)){var buffer=new byte[32*1024];while(true){var read=await stream.ReadAsync(buffer,ct).ConfigureAwait(false);if(read==0)break;if(memory.Length+read>StudioDocument.MaximumBytes)throw new IOException(TextCatalog.T("Dahili editör en fazla 512 KB UTF-8 metin açar."));memory.Write(buffer,0,read);}}var after=await FileAsync(path,ct).ConfigureAwait(false);if(before!=new FileStamp(after.Length,after.LastWriteTimeUtc)||before.Size!=memory.Length||meta!=new StudioMetadata(Mode(after.Attributes),(uint)after.UserId,(uint)after.GroupId))throw new IOException(TextCatalog.T("Dosya okunurken değişti. Yeniden açın."));return StudioDocument.Decode(path,memory.ToArray(),before,meta);}
 /// <summary>
 /// Task.Run moves the whole read, including the synchronous SFTP calls inside, off the caller's
 /// thread.
 /// </summary>
 public Task<StudioDocument> ReadAsync(string path,CancellationToken ct=default)=>Task.Run(()=>ReadCoreAsync(RemotePaths.Canonical(path),ct),ct);
 /// <summary>
 /// The first conflict check runs before anything is written. The GUID suffixes keep the part and
 /// backup names unique for each save.
 /// </summary>
 public Task<StudioSaveResult> SaveAsync(StudioDocument original,string text,CancellationToken ct=default)=>Task.Run(async()=>{var bytes=original.Encode(text);var current=await ReadCoreAsync(original.Path,ct).ConfigureAwait(false);if(!original.SameVersion(current))throw new StudioConflictException(current);var part=original.Path+".riftedit-"+Guid.NewGuid().ToString("N")+".riftpart";var backup=original.Path+".rift-backup-"+Guid.NewGuid().ToString("N");
// CreateNew fails if the part name already exists, so no existing remote file is truncated.
await using(var stream=await sftp.OpenAsync(part,FileMode.CreateNew,FileAccess.Write,ct).ConfigureAwait(false)){await stream.WriteAsync(bytes,ct).ConfigureAwait(false);await stream.FlushAsync(ct).ConfigureAwait(false);}
// Until the original is moved aside, a failure deletes the part this save created.
StudioMetadata meta;StudioDocument verified;try{
// Re-stat the newly-created object before chown/chmod.
var created=await FileAsync(part,ct).ConfigureAwait(false);var fileAttributes=created.Attributes;meta=original.Metadata??throw new SecurityException("Remote file metadata missing");
// Owner and group are only sent when they differ, and the changed values stay in fileAttributes
// for the mode comparison below.
if(fileAttributes.UserId!=(int)meta.Owner||fileAttributes.GroupId!=(int)meta.Group){fileAttributes.UserId=(int)meta.Owner;fileAttributes.GroupId=(int)meta.Group;sftp.SetAttributes(part,fileAttributes);}
// SetPermissions takes the octal digits read as a decimal number, so mode 0x1ED becomes "755" and
// then 755. Re-reading the part through ReadCoreAsync proves both the hash of the bytes written
// and the applied metadata.
if(Mode(fileAttributes)!=meta.Mode)created.SetPermissions(short.Parse(Convert.ToString(meta.Mode,8),CultureInfo.InvariantCulture));verified=await ReadCoreAsync(part,ct).ConfigureAwait(false);if(verified.Sha256!=Convert.ToHexString(SHA256.HashData(bytes))||verified.Metadata!=meta)throw new IOException(TextCatalog.T("Yeni sürüm veya izinleri doğrulanamadı. Kaynak korunuyor."));
// Last efficient conflict gate immediately before moving the original aside.
// SFTP has no atomic replace/rename-if-destination-equals operation.
current=await ReadCoreAsync(original.Path,ct).ConfigureAwait(false);if(!original.SameVersion(current))throw new StudioConflictException(current);ct.ThrowIfCancellationRequested();
}catch{await sftp.DeleteFileAsync(part,CancellationToken.None).ConfigureAwait(false);throw;}
// `ct` is intentionally not propagated into the two finite SFTP rename calls.
// Once the original has been renamed, cancellation could otherwise return/dispose
// while restore or rename-new-into-place is still in progress. Each finite
// operation is instead explicitly rolled back before the failure escapes.
await sftp.RenameFileAsync(original.Path,backup,CancellationToken.None).ConfigureAwait(false);try{var old=await ReadCoreAsync(backup,CancellationToken.None).ConfigureAwait(false);if(!original.SameVersion(old))throw new StudioConflictException(old);if(await sftp.ExistsAsync(original.Path,CancellationToken.None).ConfigureAwait(false))throw new IOException(TextCatalog.T("Hedef yeniden oluşturuldu; yeni dosyanın üzerine yazılmadı."));await sftp.RenameFileAsync(part,original.Path,CancellationToken.None).ConfigureAwait(false);var final=await ReadCoreAsync(original.Path,CancellationToken.None).ConfigureAwait(false);if(final.Sha256!=verified.Sha256||final.Metadata!=meta)throw new IOException(TextCatalog.T("Kaydetme sonucu doğrulanamadı; yedek korundu."));return new StudioSaveResult(final,backup);}catch(Exception originalFailure){
// Only a confirmed absence is safe to restore; a present empty/unexpected
// target is never overwritten or treated as backup.
try{if(!await sftp.ExistsAsync(original.Path,CancellationToken.None).ConfigureAwait(false))await sftp.RenameFileAsync(backup,original.Path,CancellationToken.None).ConfigureAwait(false);}catch(Exception rollbackFailure){throw new IOException("Recovery required: "+backup+"; "+part,new AggregateException(originalFailure,rollbackFailure));}throw;}},ct);
}
