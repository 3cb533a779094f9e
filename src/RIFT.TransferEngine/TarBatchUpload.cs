/*
 * Streams each planned member through a tar writer, optionally wrapped in gzip, into the content
 * stream of a remote upload opened by the caller's factory. Regular files are read through a
 * hashing wrapper, so each file's SHA-256 and byte count are captured while the file is written.
 * Those results are collected as evidence in member order. After the archive is closed, the plan
 * is rebuilt and every file is hashed again, and the remote is asked to complete only if
 * everything still matches. A throttled callback reports progress and phases, and the result
 * carries timing and process resource figures.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using RIFT.Core;
using RIFT.Security;

namespace RIFT.TransferEngine;

public static class TarBatchUpload
{
    /// <summary>
    /// Hashes every byte the wrapped stream returns, counts it, and passes each chunk size to the
    /// callback, including zero at end of stream.
    /// </summary>
    private sealed class HashReadStream(Stream source, Action<int> progress) : Stream
    {
        private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public long Bytes { get; private set; }

        /// <summary>
        /// Returns the hash of everything read so far and resets it, so call it once, after the
        /// data has been fully consumed.
        /// </summary>
        public byte[] Digest() => hash.GetHashAndReset();

        public override async ValueTask<int> ReadAsync(Memory<byte> data, CancellationToken ct = default)
        {
            var n = await source.ReadAsync(data, ct).ConfigureAwait(false);
            // Only the n bytes actually filled are hashed, since the rest of the buffer may hold
            // stale data.
            hash.AppendData(data.Span[..n]);
            Bytes += n;
            progress(n);
            return n;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = source.Read(buffer, offset, count);
            hash.AppendData(buffer, offset, read);
            Bytes += read;
            progress(read);
            return read;
        }

        public override bool CanRead => true;
        public override bool CanWrite => false;
        public override bool CanSeek => source.CanSeek;
        public override long Length => source.Length;
        /// <summary>
        /// Setting the position to its current value is a no-op. Any real move throws, because
        /// skipped or repeated bytes would corrupt both the digest and the count.
        /// </summary>
        public override long Position { get => source.Position; set { if (value != source.Position) throw new NotSupportedException("Hash stream cannot rewind"); } }
        public override void Flush() { }
        /// <summary>
        /// Resolves the target like a normal seek but accepts only the current position. For
        /// example, Seek(0, Current) returns the position unchanged, while Seek(0, Begin) after
        /// reading throws.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            var position = origin switch { SeekOrigin.Begin => offset, SeekOrigin.Current => source.Position + offset, SeekOrigin.End => source.Length + offset, _ => throw new ArgumentOutOfRangeException(nameof(origin))};
            if (position != source.Position) throw new NotSupportedException("Hash stream cannot rewind");
            return position;
        }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            // Only the hash is released here. The wrapped stream is disposed by the caller's own
            // using.
            if (disposing) hash.Dispose();
            base.Dispose(disposing);
        }
    }

    public static async Task<TarResult> ExecuteAsync(LocalTarPlan plan, string destination, bool compressed,
        Func<CancellationToken, Task<IRemoteArchiveUpload>> open, Action<TarProgress>? progress = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Paths.Remote(destination);
        using var process = Process.GetCurrentProcess();
        var cpu = process.TotalProcessorTime;
        var clock = Stopwatch.StartNew();
        // Disposed when the method exits, on success or failure.
        await using var remote = await open(ct).ConfigureAwait(false);
        // Directories also get an entry, so evidence[i] always lines up with Members[i] in the
        // re-check loop.
        var evidence = new List<ArchiveEvidence>();
        var complete = 0;
        var files = plan.Archive.Members.Count(m => !m.Directory);
        long bytes = 0;
        // Starting at -1 guarantees that the first report is sent.
        double last = -1;
        void Report(string name, string phase, bool force = false)
        {
            var now = clock.Elapsed.TotalSeconds;
            // Unforced reports are limited to one per 0.1 s. With calls at 0.05, 0.12 and 0.18 s,
            // the first and last are sent, because 0.12 − 0.05 = 0.07 is under the limit.
            if (!force && now - last < .1) return;
            last = now;
            progress?.Invoke(new TarProgress(name, bytes, plan.Archive.Bytes, complete, files,
                now, remote.WireBytes, phase));
        }
        // leaveOpen lets the gzip stream be disposed to write its trailer without closing the
        // remote content stream.
        var gzip = compressed ? new GZipStream(remote.Content, CompressionLevel.Fastest, leaveOpen: true) : null;
        Stream tarSource = gzip ?? remote.Content;
        try
        {
            // Any failure raised while cancellation is requested is rethrown as
            // OperationCanceledException, with the original exception as inner.
            try
            {
                await using (var tar = new TarWriter(tarSource, TarEntryFormat.Ustar, leaveOpen: true))
                {
                foreach (var member in plan.Archive.Members)
                {
                    ct.ThrowIfCancellationRequested();
                    var source = plan.Source(member);
                    Paths.NoReparse(source);
                    // Sub-second precision is truncated, and times before 1970 cannot be stored in
                    // this format.
                    var modified = new DateTimeOffset(member.Stamp.ModifiedUtc).ToUnixTimeSeconds();
                    if (modified < 0) throw new IOException("USTAR requires a nonnegative modification time");
                    // Permissions and ownership are fixed at 0700 for directories and 0600 for
                    // files with uid and gid 0, whatever the local permissions are.
                    var entry = new UstarTarEntry(member.Directory ? TarEntryType.Directory : TarEntryType.RegularFile, member.RelativePath)
                    {
                        ModificationTime = DateTimeOffset.FromUnixTimeSeconds(modified),
                        Mode = member.Directory ? (UnixFileMode)Convert.ToInt32("700", 8) : (UnixFileMode)Convert.ToInt32("600", 8),
                        Uid = 0, Gid = 0
                    };
                    if (member.Directory)
                    {
                        await tar.WriteEntryAsync(entry, ct).ConfigureAwait(false);
                        evidence.Add(new ArchiveEvidence(true, 0, modified, new byte[32]));
                        continue;
                    }
                    // The stamp is checked before opening, so a file changed since planning is
                    // never streamed.
                    if (LocalTarPlan.Stamp(source) != member.Stamp) throw new IOException(TextCatalog.T("Kaynak dosya değişti; aktarım yayınlanmadı."));
                    await using var file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 18, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    // checked makes the running total throw on overflow instead of wrapping.
                    await using var hashing = new HashReadStream(file, n => { bytes = checked(bytes + n); Report(member.RelativePath, TextCatalog.T("Dosyalar yükleniyor…")); });
                    entry.DataStream = hashing;
                    await tar.WriteEntryAsync(entry, ct).ConfigureAwait(false);
                    // Catches changes made while the file was being read. A byte count differing
                    // from the planned size would also leave the tar header's size wrong.
                    if (hashing.Bytes != member.Stamp.Size || LocalTarPlan.Stamp(source) != member.Stamp)
                        throw new IOException(TextCatalog.T("Kaynak dosya değişti; aktarım yayınlanmadı."));
                    evidence.Add(new ArchiveEvidence(false, member.Stamp.Size, modified, hashing.Digest()));
                    complete++;
                }
                }
                // Disposing now flushes the compressed tail before the re-check. Clearing the
                // field stops the finally block from disposing it a second time.
                if (gzip is not null)
                {
                    await gzip.DisposeAsync().ConfigureAwait(false);
                    gzip = null;
                }

                // One extra read pass, immediately before the server transaction begins,
                // prevents a stale prepared plan from publishing a modified source.
                Report("", TextCatalog.T("Kaynaklar yeniden doğrulanıyor…"), true);
                // The freshly prepared member list must equal the original in order and content,
                // so added, removed or re-stamped members all abort.
                if (!LocalTarPlan.Prepare(plan.Selection, ct).Archive.Members.SequenceEqual(plan.Archive.Members))
                    throw new IOException(TextCatalog.T("Kaynak dosya değişti; aktarım yayınlanmadı."));
                for (var i = 0; i < plan.Archive.Members.Count; i++)
                {
                    var member = plan.Archive.Members[i];
                    if (member.Directory) continue;
                    var source = plan.Source(member);
                    Paths.NoReparse(source);
                    await using var file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 18, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    var hashBytes = await SHA256.HashDataAsync(file, ct).ConfigureAwait(false);
                    // Compares against the digest captured during upload for the same index.
                    if (!CryptographicOperations.FixedTimeEquals(hashBytes, evidence[i].Sha256)
                        || LocalTarPlan.Stamp(source) != member.Stamp)
                        throw new IOException(TextCatalog.T("Kaynak dosya değişti; aktarım yayınlanmadı."));
                }
                ct.ThrowIfCancellationRequested();
                Report("", TextCatalog.T("Sunucu doğrulaması ve hedef yayınlama…"), true);
                await remote.CompleteAsync(evidence, ct).ConfigureAwait(false);
                clock.Stop();
                // Refresh discards cached process data, so the peak working set is current.
                process.Refresh();
                Report("", TextCatalog.T("Tamamlandı"), true);
                return new TarResult(files, bytes, remote.WireBytes, clock.Elapsed.TotalSeconds,
                    (process.TotalProcessorTime - cpu).TotalSeconds, process.PeakWorkingSet64, compressed, destination);
            }
            catch (Exception ex) when (ct.IsCancellationRequested) { throw new OperationCanceledException(TextCatalog.T("Aktarım iptal edildi."), ex, ct); }
        }
        finally
        {
            if (gzip is not null)
            {
                // Cleanup errors are swallowed so they cannot replace the exception already
                // propagating.
                try { await gzip.DisposeAsync().ConfigureAwait(false); } catch { }
            }
        }
    }
}
