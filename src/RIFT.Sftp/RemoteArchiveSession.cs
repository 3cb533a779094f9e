/*
 * Runs a bridge script under the remote Python 3 over an SSH command channel, sends it a
 * length-prefixed list of member names, and exposes its reply as a readable stream of framed
 * archive bytes. ProbeAsync and SampleCompressionAsync are separate one-shot commands that report
 * tool support and compression measurements before a transfer is opened. OpenAsync builds a
 * session and writes the manifest. The caller reads Content to its end and must then call
 * CompleteAsync, which reads the per-member evidence trailer and the exit status before setting
 * Evidence. A linked cancellation source ties the command, the stderr drain and the buffer
 * watchdog together, and DisposeAsync tears all of them down and releases the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using RIFT.Core;
using RIFT.Security;

namespace RIFT.Sftp;

public sealed class RemoteArchiveSession : IRemoteArchive, IAsyncDisposable
{
    /// <summary>
    /// Stays empty until CompleteAsync has matched every evidence record and seen a zero exit
    /// status; it then holds one entry per manifest name, in the order the records arrive.
    /// </summary>
    public IReadOnlyList<ArchiveEvidence> Evidence { get; private set; } = [];
    private readonly ConnectionFactory factory;
    private readonly SshClient client;
    private readonly SshCommand command;
    private readonly ConnectionInfo connectionInfo;
    private readonly int memberCount;
    /// <summary>
    /// Linked to the token passed to OpenAsync; cancelling it disposes the client, stops the
    /// watchdog and aborts frame reads, so every background task shares this one shutdown signal.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly CancellationTokenRegistration abort;
    private readonly Task execution;
    private readonly Task errors;
    private readonly Task bufferWatch;
    private readonly FramedStream frames;
    /// <summary>
    /// Set to 1 by the first DisposeAsync call through Interlocked.Exchange; later calls return at
    /// once.
    /// </summary>
    private int disposed;
    private RemoteArchiveSession(ConnectionFactory factory, SshClient client, string root, bool gzip,
        int memberCount, long maximumWireBytes, CancellationToken ct)
    {
        this.factory = factory;
        this.client = client;
        connectionInfo = client.ConnectionInfo;
        this.memberCount = memberCount;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The bridge script is an embedded resource passed whole on the command line through -c,
        // with the remote root and the compression mode as its two arguments.
        using var resource = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("RIFT.Sftp.ArchiveBridge.py")
            ?? throw new InvalidOperationException("Archive bridge missing");
        using var reader = new StreamReader(resource);
        string script = reader.ReadToEnd();
        command = client.CreateCommand("/usr/bin/python3 -I -c " + Paths.QuotePosix(script) + " " +
            Paths.QuotePosix(Paths.Remote(root)) + " " + (gzip ? "gzip" : "plain"));
        // Disposing the client when the lifetime token fires is what breaks pending reads on the
        // command streams; exceptions are swallowed because the callback may run during teardown.
        abort = lifetime.Token.Register(static state =>
        {
            var tuple = (ValueTuple<SshClient, SshCommand>)state!;
            try { tuple.Item1.Dispose(); }
            catch { }
        }, (client, command));
        // The command starts before its streams are wrapped, so output is already flowing when
        // FramedStream and the two background tasks begin reading.
        execution = command.ExecuteAsync(lifetime.Token);
        frames = new FramedStream(command.OutputStream, command.CreateInputStream(), maximumWireBytes, lifetime.Token);
        errors = DrainErrorsAsync();
        bufferWatch = WatchBufferAsync();
    }
    public Stream Content => frames;
    public long WireBytes => frames.WireBytes;
    public static async Task<ArchiveCapability> ProbeAsync(ConnectionFactory factory,
        CancellationToken ct = default)
    {
        var client = await factory.ConnectTerminalAsync(ct).ConfigureAwait(false);
        var info = client.ConnectionInfo;
        try
        {
            // The inline probe reports success only when /usr/bin/tar identifies as GNU tar within
            // five seconds under a fixed PATH and locale, and it then prints a second line saying
            // whether /usr/bin/gzip is executable.
            using var command = client.CreateCommand("/usr/bin/python3 -I -c 'import os,subprocess; t=subprocess.run([\"/usr/bin/tar\",\"--version\"],capture_output=True,timeout=5,env={\"PATH\":\"/usr/bin:/bin\",\"LC_ALL\":\"C\"}); ok=t.returncode==0 and t.stdout.startswith(b\"tar (GNU tar)\"); print(\"RIFT_TAR1\" if ok else \"UNSUPPORTED\"); print(\"GZIP\" if os.access(\"/usr/bin/gzip\",os.X_OK) else \"PLAIN\")'");
            command.CommandTimeout = TimeSpan.FromSeconds(15);
            var execution = command.ExecuteAsync(ct);
            var output = ReadBoundedAsync(command.OutputStream, 4096, ct);
            var errors = ReadBoundedAsync(command.ExtendedOutputStream, 4096, ct);
            // Both output streams are drained while the command runs, each capped at 4096 bytes,
            // so a full stderr pipe cannot stall the command.
            await Task.WhenAll(execution, output, errors).ConfigureAwait(false);
            string text = System.Text.Encoding.UTF8.GetString(await output);
            // Support requires both a zero exit status and a first line of exactly RIFT_TAR1; gzip
            // is true only for a GZIP line bounded by newlines, so PLAIN or a missing line gives
            // false.
            return new ArchiveCapability(command.ExitStatus == 0 && text.StartsWith("RIFT_TAR1\n", StringComparison.Ordinal),
                text.Contains("\nGZIP\n", StringComparison.Ordinal),
                TextCatalog.T("GNU tar ve Python 3 gerekir. Araçlar sunucuya kurulmaz."));
        }
        finally
        {
            // The connection is released and the client disposed on every path, including a failed
            // probe.
            factory.Release(info);
            client.Dispose();
        }
    }
    public static async Task<CompressionSample> SampleCompressionAsync(ConnectionFactory factory, string root,
        IReadOnlyList<string> names, CancellationToken ct = default)
    {
        if (names.Count is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(names));
        // Names must be relative: no leading slash, and every slash-separated segment must come
        // back unchanged from Paths.Leaf, so a/b passes only if both a and b do.
        foreach (string name in names)
            if (name.StartsWith('/') || name.Split('/').Any(p => Paths.Leaf(p) != p))
                throw new SecurityException("Invalid sample name");
        // The sample names reach the script on stdin as a JSON array rather than on the command
        // line, capped at 64 KiB.
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(names);
        if (manifest.Length > 65536) throw new IOException("Compression sample list limit");
        using var resource = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("RIFT.Sftp.CompressionProbe.py")
            ?? throw new InvalidOperationException();
        using var reader = new StreamReader(resource);
        string script = await reader.ReadToEndAsync(ct);
        var client = await factory.ConnectTerminalAsync(ct).ConfigureAwait(false);
        var info = client.ConnectionInfo;
        try
        {
            // Cancelling ct disposes the client, which breaks any pending stream read below; the
            // registration is removed when the method leaves.
            using var abort = ct.Register(static state =>
            {
                var target = (SshClient)state!;
                try { target.Dispose(); }
                catch { }
            }, client);
            using var command = client.CreateCommand("/usr/bin/python3 -I -c " + Paths.QuotePosix(script) +
                " " + Paths.QuotePosix(Paths.Remote(root)));
            command.CommandTimeout = TimeSpan.FromSeconds(20);
            var execution = command.ExecuteAsync(ct);
            var output = ReadBoundedAsync(command.OutputStream, 4096, ct);
            var errors = ReadBoundedAsync(command.ExtendedOutputStream, 4096, ct);
            // Disposing the input stream closes stdin, which marks the end of the JSON list for
            // the script.
            using (var input = command.CreateInputStream())
            {
                await input.WriteAsync(manifest, ct);
                await input.FlushAsync(ct);
            }
            await Task.WhenAll(execution, output, errors).ConfigureAwait(false);
            if (command.ExitStatus != 0)
                throw new IOException(TextCatalog.T("Sıkıştırma örneği ölçülemedi; sıkıştırma kapalı."));
            CompressionSample sample = JsonSerializer.Deserialize<CompressionSample>(await output)
                ?? throw new InvalidDataException();
            // The remote measurements are bounded before use: at most 1 MiB sampled, at most
            // 1100000 compressed bytes, and finite, non-negative CPU time and load.
            if (sample.SampleBytes is < 0 or > 1048576 ||
                sample.CompressedBytes is < 0 or > 1100000 ||
                !double.IsFinite(sample.CpuSeconds) || sample.CpuSeconds < 0 ||
                !double.IsFinite(sample.LoadPerCpu) || sample.LoadPerCpu < 0)
                throw new SecurityException("Invalid compression measurements");
            return sample;
        }
        finally
        {
            factory.Release(info);
            client.Dispose();
        }
    }
    /// <summary>
    /// Collects the stream until its end and throws as soon as the total would pass maximum; with a
    /// maximum of 4096, a 200-byte chunk arriving after 4000 bytes throws instead of being kept.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(Stream stream, int maximum, CancellationToken ct)
    {
        using var memory = new MemoryStream();
        byte[] buffer = new byte[1024];
        int count;
        while ((count = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            if (memory.Length + count > maximum)
                throw new SecurityException("Archive command output limit exceeded.");
            await memory.WriteAsync(buffer.AsMemory(0, count), ct);
        }
        return memory.ToArray();
    }
    public static async Task<RemoteArchiveSession> OpenAsync(ConnectionFactory factory, string root,
        IReadOnlyList<string> names, bool gzip, long maximumWireBytes, CancellationToken ct = default)
    {
        if (names.Count is < 1 or > 100000) throw new ArgumentOutOfRangeException(nameof(names));
        using var manifest = new MemoryStream();
        foreach (string name in names)
        {
            if (name.StartsWith('/') || name.Split('/').Any(p => Paths.Leaf(p) != p))
                throw new SecurityException("Invalid archive member");
            // Each name is written as strict UTF-8 followed by a NUL byte; the throwing encoder
            // rejects unpaired surrogates, and the whole list may not exceed 8 MiB (8388608
            // bytes).
            var encoded = new UTF8Encoding(false, true).GetBytes(name + "\0");
            if (manifest.Length + encoded.Length > 8L << 20)
                throw new IOException(TextCatalog.T("Toplu aktarım dosya listesi sınırı aşıldı."));
            manifest.Write(encoded);
        }
        // At least 1024 wire bytes are required before any connection is made.
        if (maximumWireBytes < 1024)
            throw new ArgumentOutOfRangeException(nameof(maximumWireBytes));
        SshClient client = await factory.ConnectTerminalAsync(ct).ConfigureAwait(false);
        ConnectionInfo info = client.ConnectionInfo;
        RemoteArchiveSession? session = null;
        try
        {
            // The constructor already starts the remote command, so the manifest follows at once
            // as a 4-byte big-endian length and the NUL-terminated names.
            session = new RemoteArchiveSession(factory, client, root, gzip, names.Count, maximumWireBytes, ct);
            await session.frames.WriteManifestAsync(manifest.ToArray()).ConfigureAwait(false);
            return session;
        }
        catch
        {
            // If construction failed, no session owns the client, so it is disposed and released
            // here; otherwise DisposeAsync does both.
            if (session is not null) await session.DisposeAsync();
            else { client.Dispose(); factory.Release(info); }
            throw;
        }
    }
    private async Task DrainErrorsAsync()
    {
        // Stderr is consumed and discarded; going over 64 KiB or any read failure cancels the
        // lifetime, so the transfer stops with it.
        try { await ReadBoundedAsync(command.ExtendedOutputStream, 64 * 1024, lifetime.Token); }
        catch { lifetime.Cancel(); throw; }
    }
    private async Task WatchBufferAsync()
    {
        // Every 10 ms compares the buffered output against 8 MiB on stdout and 64 KiB on stderr,
        // cancelling the session when either is passed; cancellation ends the loop quietly.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
                if (command.OutputStream.Length > 8L << 20 || command.ExtendedOutputStream.Length > 65536)
                {
                    lifetime.Cancel();
                    return;
                }
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Call only after Content has been read to its end frame; it reads any remaining archive
    /// bytes, then the unframed evidence trailer, then waits for the command to finish.
    /// </summary>
    public async Task CompleteAsync(CancellationToken ct = default)
    {
        byte[] buffer = new byte[8192];
        long tail = 0;
        int count;
        // Archive bytes left after the caller stopped reading must all be zero and may total at
        // most 1 MiB, otherwise the archive is rejected.
        while ((count = await frames.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            tail += count;
            if (tail > 1L << 20 || buffer.AsSpan(0, count).IndexOfAnyExcept((byte)0) >= 0)
                throw new SecurityException("Unexpected archive trailing data.");
        }
        // After the zero-length end frame, evidence is read straight from stdout without framing:
        // a 4-byte big-endian count that must equal the manifest size, then one 49-byte record per
        // member, so three members take 4 + 3 × 49 = 151 bytes.
        byte[] countBytes = new byte[4];
        await command.OutputStream.ReadExactlyAsync(countBytes, ct).ConfigureAwait(false);
        if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(countBytes) != memberCount)
            throw new SecurityException("Archive evidence count mismatch.");
        var evidence = new List<ArchiveEvidence>(memberCount);
        byte[] record = new byte[49];
        for (int index = 0; index < memberCount; index++)
        {
            await command.OutputStream.ReadExactlyAsync(record, ct).ConfigureAwait(false);
            // Record layout: byte 0 is a flag that must be 0 or 1, bytes 1–8 and 9–16 are
            // big-endian 64-bit values, and bytes 17–48 are 32 raw bytes.
            if (record[0] > 1) throw new SecurityException("Invalid archive evidence type.");
            evidence.Add(new ArchiveEvidence(record[0] == 1,
                System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(record.AsSpan(1)),
                System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(record.AsSpan(9)), record.AsSpan(17, 32).ToArray()));
        }
        // A one-byte read must reach end of stream; anything after the last record is refused.
        if (await command.OutputStream.ReadAsync(countBytes.AsMemory(0, 1), ct).ConfigureAwait(false) != 0)
            throw new SecurityException("Unexpected archive evidence trailing data.");
        // Evidence is set only after the command and the stderr drain have finished and the exit
        // status is zero, so a failed server run leaves it empty.
        await Task.WhenAll(execution, errors).WaitAsync(ct).ConfigureAwait(false);
        if (command.ExitStatus != 0) throw new IOException(TextCatalog.T("Sunucu arşiv akışını başarıyla tamamlamadı; hedef yayınlanmadı."));
        Evidence = evidence;
    }
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        try
        {
            // The client is disposed before waiting so that blocked reads in the background tasks
            // fail and the wait can end; their exceptions are ignored here.
            client.Dispose();
            command.Dispose();
            try { await Task.WhenAll(execution, errors, bufferWatch).ConfigureAwait(false); }
            catch { }
        }
        finally
        {
            // Disposing frames closes the command's stdin; the connection is released last, after
            // every task has ended.
            frames.Dispose();
            abort.Dispose();
            lifetime.Dispose();
            factory.Release(connectionInfo);
        }
    }
    /// <summary>
    /// Each frame is a 4-byte big-endian length of at most 262144, followed by that many payload
    /// bytes; a length of zero marks the end.
    /// </summary>
    private sealed class FramedStream(Stream output, Stream input, long maximumWireBytes,
        CancellationToken lifetime) : Stream
    {
        private readonly byte[] header = new byte[4];
        private int remaining;
        /// <summary>
        /// Set once a frame's payload has been fully returned; the acknowledgement is sent on the
        /// next read rather than when the frame ends.
        /// </summary>
        private bool acknowledge;
        private bool ended;
        public long WireBytes { get; private set; }
        public async Task WriteManifestAsync(byte[] manifest)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, manifest.Length);
            await input.WriteAsync(header, lifetime);
            await input.WriteAsync(manifest, lifetime);
            await input.FlushAsync(lifetime);
        }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (buffer.Length == 0 || ended) return 0;
            ct.ThrowIfCancellationRequested();
            lifetime.ThrowIfCancellationRequested();
            // Before a new header is read, the previous frame is acknowledged with a single byte 6
            // on stdin, so the sender moves on only once the reader asks for more.
            if (remaining == 0)
            {
                if (acknowledge)
                {
                    await input.WriteAsync(new byte[] { 6 }, lifetime);
                    await input.FlushAsync(lifetime);
                    acknowledge = false;
                }
                await output.ReadExactlyAsync(header, lifetime);
                uint frame = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header);
                if (frame > 262144) throw new SecurityException("Archive frame exceeds its limit.");
                if (frame == 0) { ended = true; return 0; }
                remaining = (int)frame;
            }
            // A read never crosses a frame boundary: with 300 bytes left in a frame and an
            // 8192-byte buffer, at most 300 bytes are returned, and a zero-byte read mid-frame
            // means an unexpected end.
            int count = await output.ReadAsync(buffer[..Math.Min(buffer.Length, remaining)], lifetime);
            if (count == 0) throw new EndOfStreamException();
            remaining -= count;
            // WireBytes counts payload bytes only, not headers, and the limit is checked after the
            // bytes are already in the caller's buffer.
            WireBytes += count;
            if (WireBytes > maximumWireBytes)
                throw new SecurityException("Archive wire byte limit exceeded.");
            if (remaining == 0) acknowledge = true;
            return count;
        }
        /// <summary>
        /// The synchronous overload blocks on the async path.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long l) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            // Only the input side is disposed here; the output stream belongs to the command.
            if (disposing) input.Dispose();
            base.Dispose(disposing);
        }
    }
}
