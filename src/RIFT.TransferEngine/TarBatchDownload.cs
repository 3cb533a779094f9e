/*
 * Extracts a USTAR tar stream, optionally gzip-decompressed, into a new staging folder that only
 * the current user can access, and renames that folder to the destination only after every check
 * has passed. ExecuteAsync checks the destination and free space, then creates the stage and opens
 * the remote archive. ExtractAsync streams each entry against the plan's approved member list and
 * returns a SHA-256 per file. ExecuteAsync then compares those hashes, sizes and Unix timestamps
 * with the archive's evidence, writes Zone.Identifier streams and timestamps, and moves the stage
 * into place. Any failure deletes the stage, so the destination is never created partially.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using RIFT.Core;
using RIFT.Security;

namespace RIFT.TransferEngine;

/// <summary>
/// Bytes is the plan's total content size, WireBytes is what the archive reports as transferred,
/// and CpuSeconds is the process CPU time used during this call.
/// </summary>
public sealed record TarResult(
    int Files,
    long Bytes,
    long WireBytes,
    double Seconds,
    double CpuSeconds,
    long PeakWorkingSetBytes,
    bool Compressed,
    string Destination);

public static class TarBatchDownload {
    /// <summary>
    /// USTAR headers, file padding and end markers are all counted in 512-byte blocks.
    /// </summary>
    const int BlockSize = 512;

    public static async Task<TarResult> ExecuteAsync(
        TarTransferPlan plan,
        string destination,
        bool compressed,
        Func<CancellationToken, Task<IRemoteArchive>> open,
        Action<TarProgress>? progress = null,
        CancellationToken ct = default) {
        // Resolving to a full path first means the parent, leaf-name and existence checks, and the
        // final move, all apply to the same absolute location.
        destination = Path.GetFullPath(destination);
        string parent = Path.GetDirectoryName(destination)
            ?? throw new IOException("Destination needs a parent");
        Paths.Leaf(Path.GetFileName(destination));
        Paths.NoReparse(destination);
        if (!Directory.Exists(parent) || Directory.Exists(destination) || File.Exists(destination))
            throw new IOException(TextCatalog.T("Hedef zaten var veya üst klasör yok; üzerine yazılmadı."));
        // Each file is rounded up to whole 4096-byte units and each directory counts as 4096, plus
        // 16 MiB of headroom. For example, a 5000-byte file needs (5000+4095)/4096*4096 = 8192
        // bytes. The checked arithmetic throws on overflow instead of wrapping to a small value.
        long requiredSpace = checked(plan.Members.Aggregate(0L, (sum, m) =>
                checked(sum + (m.Directory ? 4096L : ((m.Stamp.Size + 4095L) / 4096L * 4096L))))
            + 16L * 1024L * 1024L);
        if (new DriveInfo(Path.GetPathRoot(parent)!).AvailableFreeSpace < requiredSpace)
            throw new IOException(TextCatalog.T("Toplu aktarım için yeterli boş disk alanı yok."));
        // The stage sits in the destination's parent, so the final Directory.Move stays on the
        // same volume, which that call requires.
        string stage = Path.Combine(parent, ".rift-" + Guid.NewGuid().ToString("N") + ".riftpart");
        Paths.NoReparse(stage);
        if (Directory.Exists(stage) || File.Exists(stage)) throw new IOException("Staging collision");
        var security = new DirectorySecurity();
        SecurityIdentifier user = WindowsIdentity.GetCurrent().User!;
        security.SetOwner(user);
        // Protection is on and inherited rules are discarded, so the only entry is the current
        // user's full control, and it is inherited by every file and folder created beneath.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(stage).Create(security);
        using var process = Process.GetCurrentProcess();
        // This is the CPU baseline that the result later subtracts from.
        TimeSpan cpu = process.TotalProcessorTime;
        var timer = Stopwatch.StartNew();
        long bytes = 0;
        long lastEvent = 0;
        int complete = 0;
        int files = plan.Members.Count(m => !m.Directory);
        // Emit reports at most once per 100 ms unless forced. Because lastEvent starts at 0, the
        // first call always passes. Exceptions thrown by the callback are swallowed, so progress
        // reporting can never fail or undo the transfer.
        void Emit(string name, string phase, long wire, bool force = false) {
            long now = Stopwatch.GetTimestamp();
            if (!force && Stopwatch.GetElapsedTime(lastEvent, now).TotalMilliseconds < 100) return;
            lastEvent = now;
            try { progress?.Invoke(new TarProgress(name, bytes, plan.Bytes, complete, files, timer.Elapsed.TotalSeconds, wire, phase)); }
            catch { /* a UI callback cannot affect platform integrity */ }
        }
        try {
            ct.ThrowIfCancellationRequested();
            await using IRemoteArchive archive = await open(ct).ConfigureAwait(false);
            // leaveOpen keeps the archive as the owner of Content, so disposing the gzip wrapper
            // does not close the stream under the archive.
            await using GZipStream? decompressed = compressed
                ? new GZipStream(archive.Content, CompressionMode.Decompress, leaveOpen: true)
                : null;
            IReadOnlyDictionary<string, byte[]> hashes = await ExtractAsync(
                decompressed ?? archive.Content,
                plan,
                stage,
                (name, n, done) => {
                    // These captured locals feed Emit's counters and the progress callback's
                    // totals.
                    bytes = n;
                    complete = done;
                    Emit(name, TextCatalog.T("Aktarılıyor"), archive.WireBytes);
                },
                ct).ConfigureAwait(false);
            Emit("", TextCatalog.T("SHA-256 doğrulanıyor…"), archive.WireBytes, true);
            // The archive must be completed before its evidence is read, and the evidence must
            // hold exactly one entry per plan member.
            await archive.CompleteAsync(ct).ConfigureAwait(false);
            if (archive.Evidence.Count != plan.Members.Count)
                throw new SecurityException("Missing archive evidence");
            // Evidence is paired with plan members by index, so both lists must be in the same
            // order. Directories are compared only on kind, size and timestamp.
            for (int i = 0; i < plan.Members.Count; i++) {
                ct.ThrowIfCancellationRequested();
                TarMember member = plan.Members[i];
                ArchiveEvidence fact = archive.Evidence[i];
                long unix = new DateTimeOffset(DateTime.SpecifyKind(member.Stamp.ModifiedUtc,
                    DateTimeKind.Utc)).ToUnixTimeSeconds();
                // FixedTimeEquals compares the two hashes in time that does not depend on where
                // they first differ.
                if (fact.Directory != member.Directory
                    || fact.Size != member.Stamp.Size
                    || fact.UnixModifiedSeconds != unix
                    || !member.Directory
                        && !CryptographicOperations.FixedTimeEquals(fact.Sha256, hashes[member.RelativePath]))
                    throw new IOException(TextCatalog.T(
                        "Kaynak değişti veya SHA-256 eşleşmedi; hedef yayınlanmadı."));
            }
            Emit("", TextCatalog.T("Doğrulanan dosyalar hazırlanıyor…"), archive.WireBytes, true);
            // MOTW after the complete durable content. A file remains named only after its entire hash
            // evidence succeeds, and composite decompression plus remote completion are both verified.
            foreach (TarMember member in plan.Members.Where(m => !m.Directory)) {
                // Files get the Zone.Identifier alternate data stream that Windows uses to mark
                // downloaded content.
                ct.ThrowIfCancellationRequested();
                string local = LocalPath(stage, member.RelativePath);
                Paths.NoReparse(local);
                await File.WriteAllTextAsync(
                    local + ":Zone.Identifier",
                    "[ZoneTransfer]\r\nZoneId=3\r\n",
                    ct).ConfigureAwait(false);
                // The timestamp is set after the stream is written, so that write is not the last
                // change to the file.
                File.SetLastWriteTimeUtc(local, member.Stamp.ModifiedUtc);
            }
            // Longest paths come first, so every descendant is stamped before its ancestor and no
            // later step in this loop touches a directory that already has its stamp.
            foreach (TarMember member in plan.Members.Where(m => m.Directory)
                .OrderByDescending(m => m.RelativePath.Length))
                Directory.SetLastWriteTimeUtc(LocalPath(stage, member.RelativePath), member.Stamp.ModifiedUtc);
            ct.ThrowIfCancellationRequested();
            Paths.NoReparse(stage);
            Paths.NoReparse(destination);
            // This rename is the single publishing step. Everything before it happens only inside
            // the stage.
            Directory.Move(stage, destination);
            timer.Stop();
            // Refresh is needed so that PeakWorkingSet64 and TotalProcessorTime reflect the
            // current values rather than those cached when the process object was created.
            process.Refresh();
            Emit("", TextCatalog.T("Tamamlandı"), archive.WireBytes, true);
            return new TarResult(files, plan.Bytes, archive.WireBytes, timer.Elapsed.TotalSeconds,
                (process.TotalProcessorTime - cpu).TotalSeconds, process.PeakWorkingSet64, compressed, destination);
        } catch (Exception primary) {
            // The stage is removed on every failure. If removal also fails, both exceptions are
            // surfaced together with the leftover stage path.
            try {
                Paths.NoReparse(stage);
                if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
            } catch (Exception cleanup) {
                throw new IOException(
                    TextCatalog.T("Eksik toplu aktarım temizlenemedi: ") + stage,
                    new AggregateException(primary, cleanup));
            }
            // When cancellation was requested, the failure is reported as a cancellation that
            // wraps the original exception.
            if (ct.IsCancellationRequested)
                throw new OperationCanceledException(TextCatalog.T("Aktarım iptal edildi."), primary, ct);
            throw;
        }
    }

    /// <summary>
    /// Converts the archive's '/' separators, so "a/b.txt" becomes stage\a\b.txt on Windows.
    /// </summary>
    static string LocalPath(string stage, string name) => Path.Combine(
        stage,
        name.Replace('/', Path.DirectorySeparatorChar));

    public static async Task<IReadOnlyDictionary<string, byte[]>> ExtractAsync(
        Stream input,
        TarTransferPlan plan,
        string stage,
        Action<string, long, int>? progress = null,
        CancellationToken ct = default) {
        // ToDictionary throws if the plan lists the same exact name twice.
        var expected = plan.Members.ToDictionary(
            m => TarTransferPlan.ValidateName(m.RelativePath), StringComparer.Ordinal);
        // The plan is capped at 100,000 members, and names that differ only by letter case are
        // rejected because they would map to the same file on a case-insensitive file system.
        if (expected.Count > 100_000
            || new HashSet<string>(expected.Keys, StringComparer.OrdinalIgnoreCase).Count != expected.Count)
            throw new SecurityException("Archive name collision");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var hashes = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        byte[] header = new byte[BlockSize];
        byte[] buffer = ArrayPool<byte>.Shared.Rent(256 * 1024);
        long archiveBytes = 0, total = 0;
        int complete = 0;
        // Every byte read from the archive, including headers and padding, counts toward the
        // plan's decompressed-size limit. ReadExactlyAsync throws if the stream ends early.
        async Task ReadArchiveBlock(Memory<byte> value) {
            await input.ReadExactlyAsync(value, ct).ConfigureAwait(false);
            archiveBytes = checked(archiveBytes + value.Length);
            if (archiveBytes > plan.MaximumArchiveBytes)
                throw new SecurityException("Archive decompressed limit exceeded");
        }
        try {
            while (true) {
                await ReadArchiveBlock(header);
                // An all-zero block must be followed by a second all-zero block, which together
                // mark the end of the archive. A single zero block followed by anything else is
                // rejected.
                if (header.AsSpan().IndexOfAnyExcept((byte)0) < 0) {
                    await ReadArchiveBlock(header);
                    if (header.AsSpan().IndexOfAnyExcept((byte)0) < 0) break;
                    throw new SecurityException("Missing second USTAR end block");
                }
                // The USTAR checksum sums all 512 header bytes with the checksum field itself
                // counted as eight spaces (32 each). The header must also carry the "ustar\0"
                // magic.
                int expectedSum = 0;
                for (int i = 0; i < BlockSize; i++)
                    expectedSum += i is >= 148 and < 156 ? 32 : header[i];
                if (expectedSum != Number(header.AsSpan(148, 8)) || !header.AsSpan(257, 6).SequenceEqual("ustar\0"u8))
                    throw new SecurityException("Unsupported or corrupt USTAR header");
                // Only regular files ('\0' or '0') and directories ('5') are accepted, and the
                // link-name field must be entirely zero.
                char type = (char)header[156];
                bool directory = type == '5';
                if ((type is not ('\0' or '0' or '5')) || header.AsSpan(157, 100).IndexOfAnyExcept((byte)0) >= 0)
                    throw new SecurityException(TextCatalog.T("Arşivde bağlantı veya desteklenmeyen öğe engellendi."));
                // The full name is the prefix field, then '/', then the name field. A trailing
                // slash on a directory name is dropped so it matches the plan's keys.
                string name = Field(header.AsSpan(0, 100));
                string prefix = Field(header.AsSpan(345, 155));
                if (prefix.Length > 0) name = prefix + "/" + name;
                if (directory && name.EndsWith('/')) name = name[..^1];
                TarTransferPlan.ValidateName(name);
                long size = Number(header.AsSpan(124, 12));
                // Each entry must be in the plan, appear only once, have the declared kind, and
                // have size 0 for a directory or exactly the planned size for a file.
                if (!expected.TryGetValue(name, out TarMember? member) || !seen.Add(name)
                    || member.Directory != directory || (directory ? size != 0 : size != member.Stamp.Size))
                    throw new SecurityException(TextCatalog.T("Arşiv içeriği onaylanan dosya listesiyle eşleşmiyor."));
                string local = LocalPath(stage, name);
                Paths.NoReparse(local);
                // A parent must already exist, so directories have to appear in the archive before
                // their contents. Top-level entries pass because the stage itself exists.
                string? parent = Path.GetDirectoryName(local);
                if (parent is null || !Directory.Exists(parent))
                    throw new SecurityException("Archive parent was not declared before its child");
                if (directory) {
                    if (File.Exists(local) || Directory.Exists(local))
                        throw new IOException("Archive overwrite refused");
                    Directory.CreateDirectory(local);
                } else {
                    // CreateNew throws if the file already exists, so no entry can overwrite an
                    // earlier one.
                    await using var file = new FileStream(local, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 256 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long remaining = size;
                    // Content is copied in chunks of up to 256 KiB. Each chunk is written and
                    // hashed from the same buffer, and progress is reported after every chunk.
                    while (remaining > 0) {
                        int n = (int)Math.Min(buffer.Length, remaining);
                        await ReadArchiveBlock(buffer.AsMemory(0, n));
                        await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                        hash.AppendData(buffer, 0, n);
                        remaining -= n;
                        total = checked(total + n);
                        progress?.Invoke(name, total, complete);
                    }
                    await file.FlushAsync(ct).ConfigureAwait(false);
                    hashes[name] = hash.GetHashAndReset();
                    // Content is padded to the next block boundary with zeros. For example, a
                    // 1000-byte file has (512-488)%512 = 24 padding bytes, and a 1024-byte file
                    // has none.
                    int padding = (int)((BlockSize - size % BlockSize) % BlockSize);
                    if (padding > 0) {
                        await ReadArchiveBlock(buffer.AsMemory(0, padding));
                        if (buffer.AsSpan(0, padding).IndexOfAnyExcept((byte)0) >= 0)
                            throw new SecurityException("Nonzero USTAR padding");
                    }
                    complete++;
                    progress?.Invoke(name, total, complete);
                }
            }
            // GZipStream may validate and CRC the gzip trailer while reporting a zero-byte DEFLATE-tail
            // read. The archive authority already has both USTAR end blocks and the AEAD transfer; do not
            // reinterpret that buffered gzip trailer as file-content truncation or reject after publication.
            long tail = 0, read;
            // After the end blocks, up to 1 MiB of trailing zero bytes is tolerated, still counted
            // against the size limit. Any nonzero byte is rejected.
            while ((read = await input.ReadAsync(buffer.AsMemory(0, 8192), ct).ConfigureAwait(false)) > 0) {
                tail += read; archiveBytes += read;
                if (tail > 1024L * 1024L || archiveBytes > plan.MaximumArchiveBytes
                    || buffer.AsSpan(0, (int)read).IndexOfAnyExcept((byte)0) >= 0)
                    throw new SecurityException("Unexpected USTAR trailing data");
            }
            // Every planned member must have been seen, and the total content bytes must equal the
            // plan's total.
            if (seen.Count != expected.Count || total != plan.Bytes)
                throw new SecurityException(TextCatalog.T("Arşiv eksik; hedef yayınlanmadı."));
            return hashes;
        } finally {
            // The pooled buffer is cleared on return, so file content does not remain in shared
            // memory.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    /// <summary>
    /// A field ends at its first NUL, or fills its full width if there is none. Invalid UTF-8
    /// throws instead of being replaced.
    /// </summary>
    static string Field(ReadOnlySpan<byte> value) {
        int count = value.IndexOf((byte)0);
        return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(count < 0 ? value : value[..count]);
    }
    /// <summary>
    /// Parses octal digits, treating NUL or space as trailing padding. "00001750" parses to 1000.
    /// Any digit after padding, for example " 123", throws, and checked arithmetic throws on
    /// overflow.
    /// </summary>
    static long Number(ReadOnlySpan<byte> value) {
        long result = 0;
        bool padding = false;
        foreach (byte c in value) {
            if (c is 0 or (byte)' ') {
                padding = true;
                continue;
            }
            if (padding || c is < (byte)'0' or > (byte)'7') throw new SecurityException("Invalid USTAR number");
            result = checked(result * 8 + c - '0');
        }
        return result;
    }
}
