/*
 * Maps a remote directory listing to Windows names that stay unique when case is ignored. It also
 * resolves a Windows drive path to the remote entry it names. ResolveAsync splits the path with
 * Components, then lists and maps one directory level at a time, matching each component against
 * the mapped names.
 */
using RIFT.Core;
using RIFT.Security;
using System.Security.Cryptography;
using System.Text;
namespace RIFT.VirtualDrive;
public sealed record DriveName(string WindowsName,RemoteEntry Remote,bool Aliased);
public static class DrivePaths
{
 public const string AliasPrefix="~rift-";
 public static IReadOnlyList<string> Components(string path)
 {
  // Only "\\" yields no components; any other path needs a leading backslash, no trailing one and
  // no forward slash, so "\\a\\b" gives ["a","b"].
  if(path=="\\")return Array.Empty<string>(); if(!path.StartsWith('\\')||path.EndsWith('\\')||path.Contains('/'))throw new System.Security.SecurityException("Invalid drive path");
  var components=path[1..].Split('\\'); if(components.Length>64)throw new IOException("Drive path depth limit");
  foreach(var c in components)Paths.Leaf(c); return components;
 }
 public static IReadOnlyList<DriveName> MapDirectory(string root,IReadOnlyList<RemoteEntry> entries)
 {
  root=Paths.Remote(root);
  // Names repeated ignoring case, like "Readme" and "README", are all aliased, so none of them
  // keeps its plain name.
  var collisions=entries.GroupBy(e=>e.Name,StringComparer.OrdinalIgnoreCase).Where(g=>g.Count()>1).Select(g=>g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var result=new List<DriveName>(entries.Count);
  foreach(var entry in entries)
  {
   if(string.IsNullOrEmpty(entry.Name)||entry.Name.Contains('/')||entry.Name.Contains('\\')||entry.Name is"."or".."||entry.Name.Any(char.IsControl)||Paths.Remote(entry.FullPath)!=Paths.Remote(root.TrimEnd('/')+"/"+entry.Name))throw new System.Security.SecurityException("Unexpected remote drive entry");
   bool valid=entry.Name.Length<=255; try{Paths.Leaf(entry.Name);}catch(System.Security.SecurityException){valid=false;}
   bool alias=!valid||entry.Name.StartsWith(AliasPrefix,StringComparison.OrdinalIgnoreCase)||collisions.Contains(entry.Name);
   // An alias is the prefix plus the 64 lowercase hex digits of the SHA-256 of the name's strict
   // UTF-8 bytes; names already carrying the prefix are aliased too, so a plain name never looks
   // like an alias.
   string name=alias?AliasPrefix+Convert.ToHexString(SHA256.HashData(new UTF8Encoding(false,true).GetBytes(entry.Name))).ToLowerInvariant():entry.Name;
   if(!names.Add(name))throw new IOException("Ambiguous drive names"); result.Add(new DriveName(name,entry,alias));
  }
  return result;
 }
 public static async Task<RemoteEntry> ResolveAsync(IRemoteFileSystem fs,string root,string windowsPath,CancellationToken ct=default)
 {
  root=Paths.Remote(root);
  var components=Components(windowsPath);
  if(components.Count==0)
  {
   var stamp=await fs.StatAsync(root,ct).ConfigureAwait(false);
   return new RemoteEntry(string.Empty,root,true,false,0,stamp.ModifiedUtc,"remote");
  }
  var parent=root;
  RemoteEntry? current=null;
  for(int i=0;i<components.Count;i++)
  {
   var entries=await fs.ListAsync(parent,ct).ConfigureAwait(false);
   // MapDirectory keeps names unique ignoring case, so at most one entry matches; symlinks are
   // refused at every level and only the last component may be a non-directory.
   current=MapDirectory(parent,entries).SingleOrDefault(e=>e.WindowsName.Equals(components[i],StringComparison.OrdinalIgnoreCase))?.Remote;
   if(current is null)throw new FileNotFoundException("Remote drive entry was not found");
   if(current.IsSymlink)throw new System.Security.SecurityException("Drive symlink traversal is disabled");
   if(i+1<components.Count&&!current.IsDirectory)throw new DirectoryNotFoundException();
   parent=current.FullPath;
  }
  return current!;
 }
}
