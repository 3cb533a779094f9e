/*
 * Models the state of a file-transfer job and formats values for display: byte sizes, remote POSIX
 * paths and Unix permission modes. TransferJob raises change notifications for its display
 * properties and throttles progress updates. RemotePaths throws a SecurityException for remote
 * paths that are relative, contain control characters or backslashes, or contain dot segments. The
 * records carry archive, compression, permission and remote-application start data.
 */
namespace RIFT.Core;

public sealed class TransferJob : System.ComponentModel.INotifyPropertyChanged
{
  private long completed;
  private long lastNotification;
  private TransferState state;
  private string? error;
  public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
  public Guid Id { get; set; } = Guid.NewGuid();
  public Guid ProfileId { get; set; }
  public TransferDirection Direction { get; set; }
  public string Source { get; set; } = "";
  public string Destination { get; set; } = "";
  public string PartPath { get; set; } = "";
  public long Size { get; set; }
  public DateTime SourceModifiedUtc { get; set; }
  public string? PublicationHash { get; set; }
  public bool VerifyHash { get; set; } = true;
  public long CompletedBytes
  {
    get => Interlocked.Read(ref completed);
    set
    {
      Interlocked.Exchange(ref completed, value);
      var now=System.Diagnostics.Stopwatch.GetTimestamp();
      // Progress is only announced when the transfer reaches Size or when at least 150 ms have
      // passed since the last announcement. lastNotification starts at zero, so the first update
      // always notifies.
      if(value==Size||System.Diagnostics.Stopwatch.GetElapsedTime(Interlocked.Read(ref lastNotification),now).TotalMilliseconds>=150){Interlocked.Exchange(ref lastNotification,now);Notify(nameof(CompletedBytes));Notify(nameof(Percent));}
    }
  }
  /// <summary>
  /// Percent is re-announced here because a zero-size job shows 0 or 100 depending on State alone.
  /// </summary>
  public TransferState State { get => state; set { state = value; Notify(nameof(State)); Notify(nameof(StateText)); Notify(nameof(Percent)); } }
  public string StateText => TextCatalog.T(State switch { TransferState.Queued => "Sırada", TransferState.Running => "Aktarılıyor", TransferState.Paused => "Duraklatıldı", TransferState.Completed => "Tamamlandı", TransferState.Failed => "Başarısız", _ => "İptal edildi" });
  public string? Error
  {
    get => error;
    set
    {
      error = value;
      Notify(nameof(Error));
    }
  }
  public int SegmentsUsed { get; set; } = 1;
  public TransferSchedule Schedule { get; set; } = new(null, 0, TransferConflict.Refuse);
  /// <summary>
  /// Uploads take the local file name. Downloads keep the text after the last '/', so "/srv/a.txt"
  /// gives "a.txt", and a source with no '/' is returned whole.
  /// </summary>
  public string Name => Direction == TransferDirection.Upload ? Path.GetFileName(Source) : Source[(Source.LastIndexOf('/') + 1)..];
  /// <summary>
  /// For example, 512 of 2048 bytes gives 25.
  /// </summary>
  public double Percent => Size == 0 ? State == TransferState.Completed ? 100 : 0 : Math.Clamp(CompletedBytes * 100.0 / Size, 0, 100);
  public void RefreshDisplayText() => Notify(nameof(StateText));
  private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new(property));
}
/// <summary>When a job may run next, how often it was tried, and what it does with an existing destination.</summary>
public sealed record TransferSchedule(DateTime? NotBeforeUtc, int Attempts, TransferConflict DestinationConflict);
public enum TransferConflict { Refuse, Overwrite }
public static class Units
{
  public static string Bytes(long bytes)
  {
    // Divides by 1024 at most four times, so 1536 gives "1.5 KB". Negative values stay in bytes.
    string[] suffixes={"B","KB","MB","GB","TB"}; double value=bytes;int unit=0;for(;value>=1024&&unit<4;value/=1024,unit++){}return $"{value:0.##} {suffixes[unit]}";
  }
}
public sealed record ArchiveCapability(bool Available,bool Gzip,string Detail,double? LoadPerCpu=null);
public sealed record ArchiveEvidence(bool Directory,long Size,long UnixModifiedSeconds,byte[] Sha256);
public sealed record CompressionSample(int SampleBytes,int CompressedBytes,double CpuSeconds,double LoadPerCpu);
/// <summary>Builds a normalized absolute POSIX path and rejects paths that can escape their base.</summary>
public static class RemotePaths
{
  static bool BadCharacter(char character) => char.IsControl(character) || character=='\\';
  public static string Canonical(string path)
  {
    if(string.IsNullOrWhiteSpace(path)||!path.StartsWith('/')||path.Any(c=>BadCharacter(c)))throw new System.Security.SecurityException(TextCatalog.T("Geçersiz uzak yol."));
    // Empty segments are dropped, so "/a//b/" becomes "/a/b" and "/" stays "/".
    var parts=path.Split('/', StringSplitOptions.RemoveEmptyEntries);
    if(parts.Any(part=>part=="."||part==".."))throw new System.Security.SecurityException(TextCatalog.T("Dizin dışına çıkış engellendi."));
    return "/"+string.Join('/', parts);
  }
  /// <summary>
  /// Each embedded single quote closes the quoting, emits a double-quoted quote and reopens, so
  /// it's becomes 'it'"'"'s'.
  /// </summary>
  public static string QuotePosix(string value)=>"'"+value.Replace("'", "'\"'\"'")+"'";
}
public sealed record RemotePermissions(string Path,int Mode,long OwnerId,long GroupId,bool IsDirectory,FileStamp Stamp)
{
  /// <summary>
  /// For example, mode 493 becomes "755", which is padded to "0755".
  /// </summary>
  public string Octal=>Convert.ToString(Mode,8).PadLeft(4,'0');
  public string Symbolic=>Format(Mode,IsDirectory?'d':'-');
  public static string Format(int mode,char type)
  {
    if(mode<0||mode>4095)throw new ArgumentOutOfRangeException(nameof(mode));
    var value=new[]{type,'-','-','-','-','-','-','-','-','-'};
    // Bit 0 tests 256 (owner read) and bit 8 tests 1 (others execute), so 0755 becomes
    // "rwxr-xr-x".
    for(var bit=0;bit<9;bit++)if((mode&1<<8-bit)!=0)value[bit+1]="rwx"[bit%3];
    // Setuid, setgid and sticky replace the execute slot, lowercase when execute is set and
    // uppercase otherwise.
    if((mode&2048)!=0)value[3]=value[3]=='x'?'s':'S';
    if((mode&1024)!=0)value[6]=value[6]=='x'?'s':'S';
    if((mode&512)!=0)value[9]=value[9]=='x'?'t':'T';
    return new(value);
  }
}
public sealed record RemoteAppStart(RemoteAppKind Kind,string WorkingDirectory,string? Executable=null,int Width=1280,int Height=720,bool PrepareIsolatedBrowserAccount=false);
