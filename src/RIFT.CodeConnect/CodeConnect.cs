/*
 * Locates installed editor builds and drives them through their command-line script, which the
 * editor executable itself runs as Node. Every CLI call goes through Cli, which checks the
 * executable and resolves the script with ResolveCliScript. The version, extension-list and
 * extension-install calls run through BoundedProcess and turn a nonzero exit into an exception.
 * PrepareConfig writes a per-host config file and a pinned known_hosts file under .ssh/rift, links
 * them into the user's ssh config, and returns the alias. OpenRemote expects that alias when it
 * builds the remote URI.
 */
using System.Diagnostics;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RIFT.Core; using RIFT.Security;
namespace RIFT.CodeConnect;
public sealed class CodeConnect
{
   public const string Extension="ms-vscode-remote.remote-ssh";
   /// <summary>
   /// Checks two editor builds under each of three install roots, giving six candidate paths. Only
   /// paths that exist are kept, and duplicates are dropped ignoring case, since two roots can
   /// resolve to the same folder. The result is an empty array when nothing is installed.
   /// </summary>
   public static IReadOnlyList<string> Detect()=>new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+"\\Programs", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }.SelectMany(r=>new[]{ Path.Combine(r,"Microsoft VS Code","Code.exe"), Path.Combine(r,"Microsoft VS Code Insiders","Code - Insiders.exe") }).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
   /// <summary>
   /// Sets ELECTRON_RUN_AS_NODE so the executable runs the resolved script as Node instead of
   /// opening a window. VSCODE_DEV is removed from the child's environment. ArgumentList passes
   /// each argument separately, so the script stays the first argument. The capture flag is false
   /// for the open calls.
   /// </summary>
   static ProcessStartInfo Cli(string exe,IEnumerable<string> args,bool capture){ SignedExecutable.MicrosoftCode(exe); var script=ResolveCliScript(exe); var start=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=capture,RedirectStandardError=capture}; start.Environment.Remove("VSCODE_DEV");start.Environment["ELECTRON_RUN_AS_NODE"]="1"; start.ArgumentList.Add(script); foreach(var arg in args)start.ArgumentList.Add(arg); return start; }
   /// <summary>
   /// Tries three places in order: the bin launcher .cmd, then resources/app/out/cli.js, then a
   /// single hex-named commit folder.
   /// </summary>
   internal static string ResolveCliScript(string exe){
       var dir=Path.GetDirectoryName(Path.GetFullPath(exe))!; Paths.NoReparse(dir);
       var bin=Path.Combine(dir,"bin",Path.GetFileName(exe)=="Code - Insiders.exe"?"code-insiders.cmd":"code.cmd"); Paths.NoReparse(bin);
       // The launcher is read only up to 64 KiB, and a strict UTF-8 decoder throws on invalid
       // bytes instead of replacing them.
       if(File.Exists(bin)){ using var stream=new FileStream(bin,FileMode.Open,FileAccess.Read,FileShare.ReadWrite); if(stream.Length>64*1024)throw new System.Security.SecurityException("VS Code launcher size limit"); var data=new byte[(int)stream.Length]; stream.ReadExactly(data); var text=new System.Text.UTF8Encoding(false,true).GetString(data);
           // Takes every quoted path after %~dp0..\ that ends in cli.js (%~dp0 already ends in a
           // backslash). For example, "%~dp0..\resources\app\out\cli.js" yields resources\app\out\cli.js.
           var entries=Regex.Matches(text,@"""%~dp0\.\.\\(?<entry>[^""\r\n]+cli\.js)""",RegexOptions.IgnoreCase).Select(m=>m.Groups["entry"].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
           // Exactly one distinct entry is allowed, and it must be an optional 8–64 hex folder,
           // then resources\app\out, an optional vs\code\node, and cli.js. Because of this, ".."
           // segments never match. A launcher with no entries falls through to the lookups below.
           if(entries.Length>0){ if(entries.Length!=1 || !Regex.IsMatch(entries[0],@"^(?:[a-f0-9]{8,64}\\)?resources\\app\\out\\(?:vs\\code\\node\\)?cli\.js$",RegexOptions.IgnoreCase))throw new System.Security.SecurityException(TextCatalog.T("VS Code CLI yolu kurulum dizini dışında veya belirsiz; çalıştırılmadı.")); var cli=Path.GetFullPath(Path.Combine(dir,entries[0])); Paths.NoReparse(cli); if(!File.Exists(cli))throw new FileNotFoundException(TextCatalog.T("VS Code CLI bulunamadı.")); return cli; } }
       var direct=Path.Combine(dir,"resources","app","out","cli.js"); Paths.NoReparse(direct); if(File.Exists(direct))return direct;
       // Looks at no more than 65 subfolders. One hex-named candidate is returned, two or more
       // raise IOException, and none raises FileNotFoundException.
       var commitScripts=new List<string>(); foreach(var sub in Directory.EnumerateDirectories(dir).Take(65)) if(Regex.IsMatch(Path.GetFileName(sub),@"^[a-fA-F0-9]{8,64}$")){ var candidate=Path.Combine(sub,"resources","app","out","cli.js"); Paths.NoReparse(candidate); if(File.Exists(candidate))commitScripts.Add(candidate);} if(commitScripts.Count==1)return commitScripts[0]; if(commitScripts.Count>1)throw new IOException(TextCatalog.T("Birden fazla VS Code CLI sürümü bulundu. Kurulumun bin klasörünü veya Code.exe seçimini kontrol edin.")); throw new FileNotFoundException(TextCatalog.T("VS Code CLI bulunamadı."));
    }
   /// <summary>
   /// Needs exit code 0 and an x.y.z pattern somewhere in the output. It returns the first
   /// non-empty trimmed line, so "1.90.0\nabc\nx64" gives "1.90.0".
   /// </summary>
   public static async Task<string> ProbeVersionAsync(string exe,CancellationToken ct=default){ var result=await BoundedProcess.RunAsync(Cli(exe,["--version"],true),TimeSpan.FromSeconds(30),16384,ct).ConfigureAwait(false); if(result.ExitCode!=0||!Regex.IsMatch(result.Output,@"\d+\.\d+\.\d+"))throw new IOException(TextCatalog.T("VS Code CLI doğrulanamadı. Kurulum yolunu kontrol edin.")); return result.Output.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)[0]; }
   /// <summary>
   /// The output is one extension id per line and is compared exactly, ignoring case. A failed
   /// listing throws rather than returning false.
   /// </summary>
   public static async Task<bool> HasRemoteAsync(string exe,CancellationToken ct=default){ var result=await BoundedProcess.RunAsync(Cli(exe,["--list-extensions"],true),TimeSpan.FromSeconds(60),1<<20,ct).ConfigureAwait(false); if(result.ExitCode!=0)throw new IOException(TextCatalog.T("VS Code uzantıları sorgulanamadı.")); return result.Output.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Contains(Extension,StringComparer.OrdinalIgnoreCase); }
   /// <summary>
   /// If approved is false, it throws before any process starts.
   /// </summary>
   public static async Task InstallRemoteAsync(string exe,bool approved,CancellationToken ct=default){ if(!approved)throw new InvalidOperationException(TextCatalog.T("Uzantı kurulumu onaylanmadı.")); var result=await BoundedProcess.RunAsync(Cli(exe,["--install-extension",Extension],true),TimeSpan.FromMinutes(10),1<<20,ct).ConfigureAwait(false); if(result.ExitCode!=0)throw new IOException(TextCatalog.T("Remote SSH uzantısı kurulamadı. VS Code üzerinden tekrar deneyin."));
   }
   /// <summary>
   /// Combines the first 8 hex digits of the profile Id with the first 32 hex characters of a
   /// SHA-256 hash over the newline-joined fields. Null fields contribute empty text. The host is
   /// lowercased, so changing its case keeps the alias. A different fingerprint gives a new alias
   /// and a new known_hosts file.
   /// </summary>
   public static string Alias(ConnectionProfile profile,string? fingerprint=null)=>"rift-"+profile.Id.ToString("N")[..8]+"-"+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(profile.Id+"\n"+profile.Host.ToLowerInvariant()+"\n"+profile.Port+"\n"+profile.Username+"\n"+profile.JumpProfileId+"\n"+profile.JumpHost+"\n"+fingerprint)))[..32].ToLowerInvariant();
   public static string RemoteUri(ConnectionProfile profile,string remotePath,string fingerprint)=>RemoteUri(Alias(profile,fingerprint),remotePath);
   /// <summary>
   /// The pattern accepts only the shape Alias produces. Each path segment is escaped separately,
   /// so slashes stay separators: "/a b/c" becomes "/a%20b/c", and the leading empty segment
   /// supplies the slash after the alias.
   /// </summary>
   public static string RemoteUri(string preparedAlias,string remotePath){ if(!Regex.IsMatch(preparedAlias,"^rift-[a-f0-9]{8}-[a-f0-9]{32}$")) throw new ArgumentException("Invalid managed SSH alias"); return "vscode-remote://ssh-remote+"+preparedAlias+string.Join('/',Paths.Remote(remotePath).Split('/').Select(Uri.EscapeDataString)); }
   /// <summary>
   /// The trusted key must belong to the profile's host (ignoring case) and port. The Local\ named
   /// mutex makes concurrent writers in the session take turns, waiting up to 10 seconds.
   /// </summary>
   public static string PrepareConfig(ConnectionProfile profile,PeerKey key,string? home=null){ Paths.Profile(profile); if(!key.Host.Equals(profile.Host,StringComparison.OrdinalIgnoreCase)||key.Port!=profile.Port)throw new InvalidOperationException(TextCatalog.T("Güvenilen sunucu eşleşmiyor.")); home??=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); var sshFolder=Path.Combine(home,".ssh"); var riftFolder=Path.Combine(sshFolder,"rift"); Paths.NoReparse(riftFolder); Directory.CreateDirectory(riftFolder); using var mutex=new Mutex(false,@"Local\Jallevex.RIFT.SshConfig"); if(!mutex.WaitOne(TimeSpan.FromSeconds(10)))throw new IOException(TextCatalog.T("SSH config kullanımda."));
       try{
       var alias=Alias(profile,key.Fingerprint); var config=Path.Combine(sshFolder,"config"); var ourConfig=Path.Combine(riftFolder,"config"); var knownHosts=Path.Combine(riftFolder,alias+".known_hosts");
       // Checking malformed base64 or overlong OpenSSH strings keeps the generated
       // known_hosts pin canonical and prevents allocation from hostile import data.
       var blob=Convert.FromBase64String(key.PublicKey);int keyNameLength=BinaryPrimitives.ReadInt32BigEndian(blob);if(keyNameLength<1||keyNameLength>128||keyNameLength>blob.Length-4)throw new IOException(TextCatalog.T("SSH public key biçimi geçersiz."));string keyName=System.Text.Encoding.ASCII.GetString(blob,4,keyNameLength);
       // The known_hosts entry is filed under the alias, which matches HostKeyAlias below. As a
       // result, ssh checks the server only against this pinned key. The key name is the first
       // length-prefixed string in the blob.
       Atomic(knownHosts,$"{alias} {keyName} {key.PublicKey}\n");
       var hostBlock=new System.Text.StringBuilder($"Host {alias}\n    HostName {profile.Host}\n    Port {profile.Port}\n    User {profile.Username}\n    HostKeyAlias {alias}\n    StrictHostKeyChecking yes\n    UserKnownHostsFile \"{knownHosts.Replace('\\','/')}\"\n");
       if(profile.Authentication==AuthenticationKind.PrivateKey){ var keyPath=Path.GetFullPath(profile.PrivateKeyPath??throw new IOException(TextCatalog.T("Private key yok."))); PrivateKeyPolicy.Validate(keyPath); if(keyPath.Contains('"')||keyPath.Any(char.IsControl))throw new IOException(TextCatalog.T("Geçersiz key yolu.")); hostBlock.AppendLine($"    IdentityFile \"{keyPath.Replace('\\','/')}\""); hostBlock.AppendLine("    IdentitiesOnly yes"); }
       // Only host-like characters are allowed, and a leading '-' is rejected so the value cannot
       // be read as an option.
       if(!string.IsNullOrWhiteSpace(profile.JumpHost)){if(!Regex.IsMatch(profile.JumpHost,@"^[a-zA-Z0-9_.@:-]+$")||profile.JumpHost.StartsWith('-'))throw new IOException(TextCatalog.T("Geçersiz Jump Host."));hostBlock.AppendLine("    ProxyJump "+profile.JumpHost);}
       // The closing "Host *" ends this block's match, so later included lines apply to all hosts
       // again.
       hostBlock.AppendLine("Host *");
       Atomic(Path.Combine(riftFolder,alias+".conf"),hostBlock.ToString());
       // Rebuilds the shared include file from every rift-*.conf file, sorted, and ends it with
       // "Host *".
       Atomic(ourConfig,string.Join("\n",Directory.GetFiles(riftFolder,"rift-*.conf").OrderBy(p=>p).Select(p=>"Include \""+p.Replace('\\','/')+"\""))+"\nHost *\n");
       // The Include line goes at the top because ssh keeps the first value it finds for an
       // option. It is skipped if any trimmed line already equals it. A UTF-16 first byte or
       // invalid UTF-8 aborts without writing. A UTF-8 BOM is kept at the front: for a 300-byte
       // file with a BOM, the 3 BOM bytes are dropped and re-encoded before the include, followed
       // by the other 297 bytes.
       var include="Include \""+ourConfig.Replace('\\','/')+"\""; Paths.NoReparse(config);var original=File.Exists(config)?File.ReadAllBytes(config):[]; if(original.Length>0&&(original[0]==0xFF||original[0]==0xFE))throw new IOException(TextCatalog.T("UTF-16 SSH config otomatik değiştirilmedi.")); string text; try{text=new UTF8Encoding(false,true).GetString(original);}catch(DecoderFallbackException){throw new IOException(TextCatalog.T("SSH config UTF-8 olarak okunamadı; mevcut dosya değiştirilmedi."));} bool utf8Bom=text.StartsWith('\uFEFF'); if(utf8Bom)text=text[1..]; if(!text.Split('\n').Any(line=>line.Trim()==include)){ if(original.Length>0)File.Copy(config,config+".rift-backup-"+Guid.NewGuid().ToString("N"),false); int startAfterBom=utf8Bom?3:0; var insertion=System.Text.Encoding.UTF8.GetBytes((utf8Bom?"\uFEFF":"")+include+"\n"); var next=new byte[insertion.Length+original.Length-startAfterBom]; Buffer.BlockCopy(insertion,0,next,0,insertion.Length); Buffer.BlockCopy(original,startAfterBom,next,insertion.Length,original.Length-startAfterBom); AtomicBytes(config,next); }
       // Callers pass this alias to OpenRemote.
       return alias;
   } finally{mutex.ReleaseMutex();} }
   static void Atomic(string path,string content)=>AtomicBytes(path,System.Text.Encoding.UTF8.GetBytes(content));
   /// <summary>
   /// Writes to a randomly named temp file and then moves it over the target with overwrite. The
   /// finally block removes the temp file when the write or move fails.
   /// </summary>
   static void AtomicBytes(string path,byte[] content){Paths.NoReparse(path);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try{File.WriteAllBytes(temp,content);File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
   /// <summary>
   /// Starts the editor and returns at once, without waiting or reading output.
   /// </summary>
   public static void OpenRemote(string exe,string preparedAlias,string remotePath,bool directory,bool newWindow){ var args=new List<string>(); if(newWindow)args.Add("--new-window"); args.Add(directory?"--folder-uri":"--file-uri"); args.Add(RemoteUri(preparedAlias,remotePath)); Process.Start(Cli(exe,args,false))?.Dispose(); }
   /// <summary>
   /// "--" ends option parsing, so a path starting with '-' is opened as a path.
   /// </summary>
   public static void OpenLocal(string exe,string path){Paths.NoReparse(path);Process.Start(Cli(exe,["--new-window","--",Path.GetFullPath(path)],false))?.Dispose();}
   /// <summary>
   /// Runs the signature check on a chosen Code.exe and reports its verdict instead of throwing;
   /// ExecutablePath is the full path that was checked.
   /// </summary>
   public static CodeInspection Verify(string path){ string full=""; try{ full=Path.GetFullPath(path); SignedExecutable.MicrosoftCode(full); return new(true,"",full); } catch(Exception e) when (e is System.Security.SecurityException or IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException){ return new(false,e.Message,full); } }
}
public sealed record CodeInspection(bool Trusted,string Reason,string ExecutablePath);
