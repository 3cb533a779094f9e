/*
 * Checks the arguments and the source stamp, then loads a saved range map or builds a new one tied
 * to the source, stamp and peer identity. It opens or preallocates the part file. Before any new
 * bytes are written, it compares each range's claimed completed prefix with the source. Each range
 * then runs in its own worker: one worker may borrow the primary connection and the others open
 * their own through connect. All workers write through one shared file handle and checkpoint the
 * map through a single semaphore. After the workers finish, it saves the map, rechecks the stamp
 * and compares whole-file hashes.
 */
using System.Security.Cryptography;
using RIFT.Core;
using RIFT.Security;
namespace RIFT.TransferEngine;
public static class SegmentedDownload
{
    public static async Task<SegmentResult> CopyAsync(
        IRemoteFileSystem primary, Func<CancellationToken, Task<IRemoteFileSystem>> connect,
        string source, string part, FileStamp expected, string peerIdentity, int segments,
        Action<SegmentProgress>? progress = null, CancellationToken ct = default)
    {
        source = Paths.Remote(source); part = Path.GetFullPath(part);
        Paths.NoReparse(part); Paths.NoReparse(part + ".segments.json");
        if(!part.EndsWith(".riftpart",StringComparison.Ordinal) || expected.Size<=0 || segments is<1 or>4 || string.IsNullOrEmpty(peerIdentity)) throw new ArgumentException("Invalid segmented transfer parameters.");
        if(await primary.StatAsync(source,ct)!=expected) throw new IOException(TextCatalog.T("Kaynak değişti. Eski parçadan devam edilmedi; yeni aktarım oluşturun."));
        string mapPath=part+".segments.json"; SegmentMap map;
        if(File.Exists(mapPath))
        {
            map=JsonStore.Read<SegmentMap?>(mapPath,null)??throw new InvalidDataException("Missing segment map.");
            // A map from another source, stamp or peer is rejected rather than rebuilt, so stale
            // progress is never applied to different data.
            if(map.Version!=1 || map.Source!=source || map.Stamp!=expected || map.PeerIdentity!=peerIdentity || map.Ranges is not {Length:>=1 and<=4}) throw new InvalidDataException("Segment map does not match this source and SSH peer.");
        }
        else
        {
            // Without a map, nothing records which bytes of an existing part file are valid, so
            // the file is refused.
            if(File.Exists(part)) throw new IOException("A partial file without a segment map will not be reused.");
            // Example: Size 10 with 3 segments gives lengths 4, 3 and 3 at offsets 0, 4 and 7,
            // because the remainder goes to the first ranges. Capping the count at Size keeps
            // every range at least one byte long.
            int count=(int)Math.Min(segments,expected.Size); var ranges=new DownloadRange[count]; long offset=0;
            for(int i=0;i<count;i++)
            {
                long length=expected.Size/count+(i<expected.Size%count?1:0);
                ranges[i]=new DownloadRange{Offset=offset,Length=length}; offset+=length;
            }
            map=new SegmentMap(1,source,expected,peerIdentity,ranges);
        }
        long expectedOffset=0;
        foreach(DownloadRange range in map.Ranges)
        {
            // Ranges must follow each other from offset 0 with no gaps or overlaps. The checked
            // sum throws OverflowException instead of wrapping.
            if(range.Offset!=expectedOffset || range.Length<=0 || range.Completed<0 || range.Completed>range.Length) throw new InvalidDataException("Segment offsets overlap or are invalid.");
            expectedOffset=checked(expectedOffset+range.Length);
        }
        if(expectedOffset!=expected.Size) throw new InvalidDataException("Segment sizes differ from the source size.");
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        bool existing=File.Exists(part);
        // Recorded progress with no part file means that data is lost.
        if(!existing && map.Ranges.Any(r=>r.Completed!=0)) throw new IOException("Segment data is missing.");
        // CreateNew fails if a file appeared after the existence check. Buffer size 1 disables
        // FileStream buffering, so writes through SafeFileHandle and reads through the stream see
        // the same bytes.
        await using var target=new FileStream(part,existing?FileMode.Open:FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read,1,FileOptions.RandomAccess|FileOptions.Asynchronous);
        if(existing && target.Length!=expected.Size) throw new IOException("Segmented partial file size is invalid.");
        // Preallocation lets each worker write at any offset in any order.
        if(!existing) target.SetLength(expected.Size);
        using var checkpoint=new SemaphoreSlim(1,1);
        async Task FlushMapAsync()
        {
            // The counts are copied, then the data is flushed before the map is written, so a saved
            // map never claims bytes that are not yet on disk.
            await checkpoint.WaitAsync(); try{var saved=map with{Ranges=map.Ranges.Select(r=>new DownloadRange{Offset=r.Offset,Length=r.Length,Completed=r.Completed}).ToArray()};RandomAccess.FlushToDisk(target.SafeFileHandle);JsonStore.Write(mapPath,saved);} finally{checkpoint.Release();}
        }
        // Saving the map at once means a restart finds it next to the newly created part file
        // instead of failing the map-less check.
        await FlushMapAsync();
        // Only positions the range claims as completed are compared with the source.
        foreach(var range in map.Ranges.Where(r=>r.Completed>0))
        {
            await using var remote=await primary.OpenReadAsync(source,ct);
            await using var local=new FileStream(part,FileMode.Open,FileAccess.Read,FileShare.ReadWrite,262144,FileOptions.Asynchronous);
            if(!await TransferEngine.EqualRangeAsync(remote,local,range.Completed,range.Offset,range.Offset,ct))
                throw new IOException(TextCatalog.T("Kısmi dosya doğrulaması başarısız; dosya değiştirilmedi."));
        }
        // The stamp is checked again so that validation against a changing source is not trusted.
        if(await primary.StatAsync(source,ct)!=expected) throw new IOException("Source changed while validating segment ranges.");
        using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(ct);
        long written=0;long totalCompleted=map.Ranges.Sum(r=>r.Completed);object progressGate=new();
        // A resumed map can hold more ranges than segments allows; the extra ranges wait for a
        // free worker slot.
        int activeMax=Math.Min(segments,map.Ranges.Length); using var workers=new SemaphoreSlim(activeMax,activeMax);
        using var primaryUse=new SemaphoreSlim(1,1);
        void ReportProgress(int index,long bytes)
        {
            // The total starts from the resumed bytes, so reports stay cumulative across runs.
            // Exceptions from the callback are swallowed so they cannot stop the transfer.
            lock(progressGate) { totalCompleted+=bytes;
                try{progress?.Invoke(new SegmentProgress(index,bytes,totalCompleted));}catch(Exception){}
            }
        }
        async Task RunRange(int index)
        {
            await workers.WaitAsync(cancellation.Token);IRemoteFileSystem? own=null;bool usesPrimary=false;var range=map.Ranges[index];
            try
            {
                // A zero timeout means only the first worker to arrive uses the primary
                // connection; the others connect their own.
                usesPrimary=await primaryUse.WaitAsync(0,cancellation.Token);
                var fs=usesPrimary?primary:(own=await connect(cancellation.Token));
                if(await fs.StatAsync(source,cancellation.Token)!=expected) throw new IOException("Source changed before segment transfer.");
                // Seeking to Offset+Completed resumes in the middle of the range.
                await using Stream input=await fs.OpenReadAsync(source,cancellation.Token); if(!input.CanSeek) throw new NotSupportedException("The SFTP stream does not support offsets."); input.Seek(checked(range.Offset+range.Completed),SeekOrigin.Begin);
                byte[] buffer=System.Buffers.ArrayPool<byte>.Shared.Rent(262144);
                long sinceSave=range.Completed;
                try{while(range.Completed<range.Length)
                {
                    // Example: Length 1,000,000 with Completed 900,000 requests 100,000 bytes, so
                    // a read never crosses into the next range.
                    int request=(int)Math.Min(buffer.Length,range.Length-range.Completed);
                    int n=await input.ReadAsync(buffer.AsMemory(0,request),cancellation.Token);
                    if(n==0) throw new IOException(TextCatalog.T("Kaynak beklenenden erken bitti."));
                    await RandomAccess.WriteAsync(target.SafeFileHandle,buffer.AsMemory(0,n),checked(range.Offset+range.Completed),cancellation.Token);
                    range.Completed+=n;Interlocked.Add(ref written,n);ReportProgress(index,n);
                    // Bound restart cost without writing the map for every buffer.
                    if(range.Completed-sinceSave>=4L*1024*1024){await FlushMapAsync();sinceSave=range.Completed;}
                }}finally{System.Buffers.ArrayPool<byte>.Shared.Return(buffer,true);}
            }catch{cancellation.Cancel();throw;}
            finally{try{if(own is not null)await own.DisposeAsync();}finally{if(usesPrimary)primaryUse.Release();workers.Release();}}
        }
        // A zero-byte report gives the caller the starting total before any transfer.
        ReportProgress(-1,0);
        Task RunRangeOnThreadPool(int i)=>Task.Run(()=>RunRange(i),CancellationToken.None);
        try{await Task.WhenAll(Enumerable.Range(0,map.Ranges.Length).Select(RunRangeOnThreadPool));}
        finally{await FlushMapAsync();}
        ct.ThrowIfCancellationRequested();
        if(await primary.StatAsync(source,ct)!=expected) throw new IOException(TextCatalog.T("Aktarım sırasında kaynak değişti; hedef yayınlanmadı."));
        var stopwatch=System.Diagnostics.Stopwatch.StartNew();
        await using var proof=await primary.OpenReadAsync(source,ct);
        byte[] proofHash=await StreamIntegrity.Sha256Async(proof,expected.Size,ct);
        // The hash reads the part file from its start, whatever the stream position was before.
        target.Position=0;
        byte[] partHash=await StreamIntegrity.Sha256Async(target,expected.Size,ct);
        if(!CryptographicOperations.FixedTimeEquals(proofHash,partHash)) throw new IOException(TextCatalog.T("SHA-256 doğrulaması başarısız."));
        // Checking after the proof read catches a change during hashing.
        if(await primary.StatAsync(source,ct)!=expected) throw new IOException(TextCatalog.T("Aktarım sırasında kaynak değişti; hedef yayınlanmadı."));
        // The byte count covers only this run. The elapsed time measures only the final hash
        // check.
        return new SegmentResult(Convert.ToHexString(proofHash),Interlocked.Read(ref written),stopwatch.Elapsed.TotalSeconds,activeMax);
    }
}
/// <summary>Saved beside the part file; ties the ranges to one source, stamp and SSH peer.</summary>
public sealed record SegmentMap(int Version, string Source, FileStamp Stamp, string PeerIdentity, DownloadRange[] Ranges);
/// <summary>Completed counts the bytes of the range already on disk from Offset on; updated in place.</summary>
public sealed class DownloadRange
{
    public long Offset { get; set; }
    public long Length { get; set; }
    public long Completed { get; set; }
}
public sealed record SegmentResult(string Sha256, long Bytes, double VerificationSeconds, int Segments);
public sealed record SegmentProgress(int Index, long BytesWritten, long TotalCompleted);
