/*
 * Plans sending a remote selection as one USTAR archive. PrepareAsync walks each selected entry
 * depth-first, checks every member name with ValidateName, and adds up the payload size and an
 * archive-size estimate. Any broken rule throws and aborts the whole plan.
 */
using System.Security.Cryptography;
using System.Text;
using RIFT.Core;
using RIFT.Security;

namespace RIFT.TransferEngine;
public sealed record TarMember(string RelativePath, bool Directory, FileStamp Stamp);
public sealed record TarTransferPlan(string Root, IReadOnlyList<TarMember> Members, long Bytes, long MaximumArchiveBytes) {
 public static async Task<TarTransferPlan> PrepareAsync(IRemoteFileSystem fs, string root, IReadOnlyList<RemoteEntry> selection, CancellationToken ct = default) {
  root = Paths.Remote(root); if (selection.Count == 0) throw new ArgumentException("Empty selection");
  // Names are compared case-insensitively, so entries that differ only in case count as
  // duplicates. archiveBytes starts with 10240 bytes of fixed archive overhead.
  var members = new List<TarMember>(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long bytes = 0, archiveBytes = 10240;
  async Task Walk(RemoteEntry entry, string relative, int depth) {
   ct.ThrowIfCancellationRequested(); ValidateName(relative); if (depth > 64 || members.Count >= 100_000) throw new IOException(TextCatalog.T("Toplu aktarım öğe veya derinlik sınırı aşıldı."));
   // The entry's full path must equal root plus its relative path, so a listing cannot slip in an
   // entry from elsewhere.
   if (entry.IsSymlink || Paths.Remote(entry.FullPath) != Paths.Remote(root.TrimEnd('/') + "/" + relative)) throw new System.Security.SecurityException(TextCatalog.T("Toplu aktarımda sembolik bağlantı veya beklenmeyen yol engellendi."));
   if (!names.Add(relative)) throw new IOException(TextCatalog.T("Windows'ta aynı ada dönüşen dosyalar var; toplu aktarım durduruldu."));
   FileStamp stamp = entry.IsDirectory ? await fs.StatAsync(entry.FullPath, ct) : new FileStamp(entry.Size, entry.ModifiedUtc); if (stamp.Size < 0) throw new IOException("Invalid source size");
   // The USTAR octal size field cannot hold 8 GiB or more.
   if (!entry.IsDirectory && stamp.Size >= 8L * 1024 * 1024 * 1024) throw new IOException(TextCatalog.T("8 GB ve üzeri tek dosyalar için standart SFTP aktarımını kullanın."));
   members.Add(new TarMember(relative, entry.IsDirectory, stamp)); archiveBytes = checked(archiveBytes + 512);
   if (entry.IsDirectory) foreach (var child in await fs.ListAsync(entry.FullPath, ct)) await Walk(child, relative + "/" + child.Name, depth + 1);
   else { bytes = checked(bytes + stamp.Size); archiveBytes = checked(archiveBytes + ((stamp.Size + 511) / 512 * 512)); }
  }
  foreach (var e in selection) await Walk(e, Paths.Leaf(e.Name), 0); return new(root, members.ToArray(), bytes, archiveBytes);
 }
 /// <summary>
 /// A name longer than 100 UTF-8 bytes must split at its last slash into a prefix of at most 155
 /// bytes and a leaf of at most 100, matching the USTAR prefix and name fields.
 /// </summary>
 public static string ValidateName(string name) { if (name.StartsWith('/') || name.EndsWith('/') || name.Split('/').Any(p => Paths.Leaf(p) != p)) throw new System.Security.SecurityException("Unsafe archive member name"); if (new UTF8Encoding(false, true).GetByteCount(name) > 100) { int i = name.LastIndexOf('/'); if (i < 1 || Encoding.UTF8.GetByteCount(name[..i]) > 155 || Encoding.UTF8.GetByteCount(name[(i + 1)..]) > 100) throw new IOException(TextCatalog.T("Bu yol güvenli USTAR sınırını aşıyor. Standart SFTP aktarımını kullanın.")); } return name; }
}
public sealed record TarProgress(string Name, long Bytes, long Total, int Complete, int Files, double Seconds, long WireBytes, string Phase);
