/*
 * Uploads a batch of members to a remote host by running a bundled Python script through an SSH
 * command and speaking a binary protocol over its standard input and output. ProbeAsync runs a
 * separate one-shot check of the remote Python and reports load per CPU. OpenAsync validates the
 * member list, starts the script, sends a length-prefixed JSON manifest and waits for a ready
 * marker. Callers then write archive bytes into Content, which cuts them into acknowledged frames.
 * CompleteAsync ends the frames, sends one evidence record per member and a closing byte, and
 * requires a commit marker, end of output and exit status zero.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RIFT.Core;
using RIFT.Security;
using Renci.SshNet;

namespace RIFT.Sftp;

/// <summary>
/// Owns one SSH client leased from the factory for its whole life and hands it back through Release
/// when disposed.
/// </summary>
public sealed class RemoteArchiveUploadSession : IRemoteArchiveUpload, IAsyncDisposable
{
    private readonly ConnectionFactory factory;
    private readonly SshClient client;
    private readonly ConnectionInfo info;
    private readonly SshCommand command;
    private readonly Stream input;
    private readonly CancellationTokenSource lifetime;
    private readonly CancellationTokenRegistration abort;
    private readonly Task execution;
    private readonly Task errors;
    private readonly Task watch;
    private readonly FrameWriter frames;
    private readonly int memberCount;
    /// <summary>
    /// Starts at 0 and becomes 1 on the first DisposeAsync; the Interlocked swap makes cleanup run
    /// once even under concurrent disposes.
    /// </summary>
    private int disposed;

    /// <summary>
    /// The constructor already starts the remote command and both background tasks, so every
    /// constructed session has a running script; maximum is the byte budget given to FrameWriter.
    /// </summary>
    private RemoteArchiveUploadSession(ConnectionFactory factory, SshClient client, int count,
        long maximum, CancellationToken ct)
    {
        this.factory = factory;
        this.client = client;
        info = client.ConnectionInfo;
        memberCount = count;
        // Linked to the caller's token, so both caller cancellation and internal limits end every
        // task that observes lifetime.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("RIFT.Sftp.UploadBridge.py")
                                ?? throw new InvalidOperationException();
        using var reader = new StreamReader(resource);
        string script = reader.ReadToEnd();
        // The whole script travels as one quoted argument to python3 -c, so nothing has to be
        // placed on the remote disk first; -I runs the interpreter in isolated mode.
        command = client.CreateCommand("/usr/bin/python3 -I -c " + Paths.QuotePosix(script));
        // Cancelling lifetime disposes the client, tearing down the connection under any pending
        // read or write; errors from that disposal are ignored.
        abort = lifetime.Token.Register(() =>
        {
            try { client.Dispose(); } catch {}
        });
        execution = command.ExecuteAsync(lifetime.Token);
        input = command.CreateInputStream();
        frames = new FrameWriter(input, command.OutputStream, maximum, lifetime.Token);
        // Standard error is read and discarded; past 64 KiB the drain throws and cancels lifetime.
        errors = DrainAsync(command.ExtendedOutputStream, 65536);
        watch = WatchAsync();
    }

    public Stream Content => frames;
    public long WireBytes => frames.WireBytes;

    /// <summary>
    /// Uses its own leased connection, released in finally whether or not the check passes.
    /// </summary>
    public static async Task<ArchiveCapability> ProbeAsync(ConnectionFactory factory, CancellationToken ct = default)
    {
        using SshClient client = await factory.ConnectTerminalAsync(ct).ConfigureAwait(false);
        ConnectionInfo info = client.ConnectionInfo;
        try
        {
            using var abort = ct.Register(() => {
                try { client.Dispose(); } catch {}
            });
            using SshCommand command = client.CreateCommand(
                "/usr/bin/python3 -I -c 'import sys,os,ctypes,gzip,hashlib; assert sys.version_info>=(3,11); " +
                "assert hasattr(ctypes.CDLL(None),\"renameat2\"); assert hasattr(os,\"O_NOFOLLOW\"); print(\"RIFT_UPLOAD1\"); " +
                "print(os.getloadavg()[0]/max(1,os.cpu_count() or 1))'");
            // Bounds the probe to 15 seconds independently of ct.
            command.CommandTimeout = TimeSpan.FromSeconds(15);
            Task execute = command.ExecuteAsync(ct);
            // Both output streams are drained alongside execution, each capped at 4096 bytes.
            Task<byte[]> output = ReadProbeAsync(command.OutputStream, ct);
            Task<byte[]> error = ReadProbeAsync(command.ExtendedOutputStream, ct);
            await Task.WhenAll(execute, output, error).ConfigureAwait(false);
            string[] lines = Encoding.ASCII.GetString(await output).Split('\n');
            // Load is null if the second line is missing, unparsable, infinite, NaN or negative;
            // output "RIFT_UPLOAD1\n0.25\n" splits into the marker, "0.25" and "", giving 0.25,
            // while "RIFT_UPLOAD1\n" alone leaves an empty second line and gives null.
            double? load = lines.Length > 1 && double.TryParse(lines[1],
                CultureInfo.InvariantCulture, out double value) &&
                double.IsFinite(value) && value >= 0 ? value : null;
            // Support needs both an exact first line and exit status zero; a failed Python
            // assertion exits nonzero.
            return new ArchiveCapability(
                command.ExitStatus == 0 && lines.Length > 0 && lines[0] == "RIFT_UPLOAD1",
                true,
                TextCatalog.T("Toplu yükleme için Linux, Python 3.11 ve üzerine yazmayan renameat2 desteği gerekir."),
                load);
        }
        finally { factory.Release(info); }
    }

    /// <summary>
    /// Reads to end of stream in 512-byte chunks and throws once the total would pass 4096; with
    /// 3900 bytes held, a 512-byte read makes 4412 and throws.
    /// </summary>
    private static async Task<byte[]> ReadProbeAsync(Stream stream, CancellationToken ct)
    {
        using var memory = new MemoryStream();
        byte[] buffer = new byte[512];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            if (memory.Length + n > 4096) throw new SecurityException("Upload probe output limit");
            memory.Write(buffer, 0, n);
        }
        return memory.ToArray();
    }

    public static async Task<RemoteArchiveUploadSession> OpenAsync(ConnectionFactory factory, string root,
        string target, IReadOnlyList<(string Path, bool Directory, long Size, long Modified)> members,
        long maximumArchiveBytes, bool gzip, CancellationToken ct = default)
    {
        // These calls are used here only for any exception they throw on a bad root or target.
        Paths.Remote(root); Paths.Leaf(target);
        // Accepts 1 to 100000 members and a budget of at least 1024 bytes.
        if (members.Count is < 1 or > 100000 || maximumArchiveBytes < 1024)
            throw new ArgumentOutOfRangeException(nameof(members));
        foreach ((string path, _, long size, long modified) in members)
        {
            // Each path must be relative, have at most 65 slash-separated parts, and every part
            // must come back unchanged from Paths.Leaf; "docs/a.txt" gives two parts, each checked
            // on its own.
            if (path.StartsWith('/') || path.Split('/').Any(p => Paths.Leaf(p) != p) ||
                path.Split('/').Length > 65 || size < 0 || modified < 0)
                throw new SecurityException("Invalid upload member");
        }
        // Serialized with default options, so the JSON keeps the PascalCase names written here.
        var manifest = new {
            Root = root,
            Target = target,
            Gzip = gzip,
            Members = members.Select(m => new { Name = m.Path, Directory = m.Directory, Size = m.Size, Modified = m.Modified })
        };
        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(manifest);
        // The 8 MiB manifest cap is checked before any connection is made.
        if (serialized.Length > 8 * 1024 * 1024)
            throw new IOException(TextCatalog.T("Toplu aktarım dosya listesi sınırı aşıldı."));
        SshClient client = await factory.ConnectTerminalAsync(ct).ConfigureAwait(false);
        ConnectionInfo info = client.ConnectionInfo;
        RemoteArchiveUploadSession? session = null;
        try
        {
            // Adds slack of the larger of 1 MiB and 2 percent; for 100 MiB that is max(1 MiB, 2
            // MiB), giving 102 MiB, and checked throws on overflow.
            session = new RemoteArchiveUploadSession(factory, client, members.Count,
                checked(maximumArchiveBytes + Math.Max(1 << 20, maximumArchiveBytes / 50)), ct);
            // The manifest bypasses FrameWriter: a 4-byte big-endian length, then the UTF-8 JSON,
            // on the raw input.
            byte[] length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, serialized.Length);
            await session.input.WriteAsync(length, ct).ConfigureAwait(false);
            await session.input.WriteAsync(serialized, ct).ConfigureAwait(false);
            await session.input.FlushAsync(ct).ConfigureAwait(false);
            await session.ExpectAsync("RIFT_UPLOAD1\n", ct).ConfigureAwait(false);
            return session;
        }
        catch
        {
            // Once constructed, the session owns client and lease; before that they are disposed
            // and released here directly.
            if (session is not null) await session.DisposeAsync();
            else
            {
                client.Dispose();
                factory.Release(info);
            }
            throw;
        }
    }

    /// <summary>
    /// Reads exactly the marker's length and compares byte for byte within 10 minutes; end of
    /// stream or I/O failure becomes an IOException, wrong bytes a SecurityException.
    /// </summary>
    private async Task ExpectAsync(string expected, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        byte[] bytes = new byte[expected.Length];
        try { await command.OutputStream.ReadExactlyAsync(bytes, timeout.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is EndOfStreamException or IOException)
        {
            throw new IOException(TextCatalog.T("Toplu yükleme doğrulanamadı. Yeniden denemeden önce hedef klasörü kontrol edin."), ex);
        }
        if (!bytes.AsSpan().SequenceEqual(Encoding.ASCII.GetBytes(expected)))
            throw new SecurityException("Unexpected upload acknowledgement");
    }

    /// <summary>
    /// Counts bytes without storing them; any failure cancels lifetime before rethrowing, which
    /// ends the whole session.
    /// </summary>
    private async Task DrainAsync(Stream stream, int maximum)
    {
        byte[] buffer = new byte[1024];
        long count = 0;
        try
        {
            int n;
            while ((n = await stream.ReadAsync(buffer, lifetime.Token).ConfigureAwait(false)) > 0)
                if ((count += n) > maximum) throw new SecurityException("Upload error output limit");
        }
        catch { lifetime.Cancel(); throw; }
    }

    /// <summary>
    /// Polls every 10 ms and cancels the session when either output stream reports more than 64
    /// KiB, since stdout is read only by FrameAsync and ExpectAsync.
    /// </summary>
    private async Task WatchAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
                if (command.OutputStream.Length > 65536 || command.ExtendedOutputStream.Length > 65536)
                {
                    lifetime.Cancel();
                    return;
                }
        }
        catch (OperationCanceledException) { }
    }

    public async Task CompleteAsync(IReadOnlyList<ArchiveEvidence> evidence, CancellationToken ct = default)
    {
        // Requires exactly one evidence record per manifest member.
        if (evidence.Count != memberCount) throw new SecurityException("Upload evidence mismatch");
        ct.ThrowIfCancellationRequested();
        // Sends any partial frame and the zero-length end frame, both acknowledged, before
        // evidence goes to the raw input.
        await frames.EndAsync(ct).ConfigureAwait(false);
        byte[] count = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(count, evidence.Count);
        await input.WriteAsync(count, ct).ConfigureAwait(false);
        // Each record is 49 bytes: a directory flag, big-endian size at offset 1, big-endian
        // modified seconds at offset 9, SHA-256 at offset 17; 1 + 8 + 8 + 32 = 49. Each write is
        // awaited before the buffer is refilled.
        byte[] record = new byte[49];
        foreach (ArchiveEvidence item in evidence)
        {
            if (item.Sha256.Length != 32) throw new SecurityException("Upload SHA length");
            record[0] = item.Directory ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteInt64BigEndian(record.AsSpan(1), item.Size);
            BinaryPrimitives.WriteInt64BigEndian(record.AsSpan(9), item.UnixModifiedSeconds);
            item.Sha256.CopyTo(record, 17);
            await input.WriteAsync(record, ct).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();
        // The closing byte 0x43 follows the records, and everything is flushed before waiting for
        // the commit marker.
        await input.WriteAsync(new byte[] { 0x43 }, ct).ConfigureAwait(false); await input.FlushAsync(ct).ConfigureAwait(false);
        await ExpectAsync("RIFT_COMMITTED1\n", ct).ConfigureAwait(false);
        // After the commit marker the next read must report end of stream; count is reused as
        // scratch.
        if (await command.OutputStream.ReadAsync(count.AsMemory(0, 1), ct).ConfigureAwait(false) != 0)
            throw new SecurityException("Unexpected upload tail");
        await Task.WhenAll(execution, errors).WaitAsync(ct).ConfigureAwait(false);
        if (command.ExitStatus != 0)
            throw new IOException(TextCatalog.T("Toplu yükleme doğrulanamadı. Yeniden denemeden önce hedef klasörü kontrol edin."));
    }

    /// <summary>
    /// Cancels lifetime first so the abort callback and background tasks stop, then waits out the
    /// tasks ignoring their errors, and always releases the lease.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        try
        {
            input.Dispose();
            client.Dispose();
            command.Dispose();
            try { await Task.WhenAll(execution, errors, watch).ConfigureAwait(false); }
            catch { }
        }
        finally
        {
            frames.Dispose();
            abort.Dispose();
            lifetime.Dispose();
            factory.Release(info);
        }
    }

    /// <summary>
    /// Buffers up to 256 KiB and sends it as a frame: a 4-byte big-endian length, the payload, then
    /// one acknowledgement byte that must be 6. A zero-length frame marks the end.
    /// </summary>
    private sealed class FrameWriter : Stream
    {
        private Stream input;
        private Stream output;
        private long maximum;
        private CancellationToken lifetime;
        private readonly byte[] buffer = new byte[256 * 1024];
        private readonly byte[] header = new byte[4];
        private readonly byte[] ack = new byte[1];
        private int count;
        private bool ended;

        public FrameWriter(Stream input, Stream output, long maximum, CancellationToken lifetime)
        {
            this.input = input; this.output = output; this.maximum = maximum; this.lifetime = lifetime;
        }
        public long WireBytes { get; private set; }

        /// <summary>
        /// Each frame gets 60 seconds to be written and acknowledged; WireBytes grows only after a
        /// valid acknowledgement, so it counts confirmed payload, not headers.
        /// </summary>
        private async Task FrameAsync(int size, CancellationToken ct)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            BinaryPrimitives.WriteInt32BigEndian(header, size);
            await input.WriteAsync(header, timeout.Token).ConfigureAwait(false);
            if (size > 0) await input.WriteAsync(buffer.AsMemory(0, size), timeout.Token).ConfigureAwait(false);
            await input.FlushAsync(timeout.Token).ConfigureAwait(false);
            await output.ReadExactlyAsync(ack, timeout.Token).ConfigureAwait(false);
            if (ack[0] != 6) throw new SecurityException("Invalid upload frame acknowledgement");
            WireBytes = checked(WireBytes + size);
        }
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            if (ended) throw new IOException("Upload stream ended");
            while (data.Length > 0)
            {
                ct.ThrowIfCancellationRequested(); lifetime.ThrowIfCancellationRequested();
                int n = Math.Min(buffer.Length - count, data.Length);
                data[..n].CopyTo(buffer.AsMemory(count)); count += n; data = data[n..];
                // Checked against confirmed plus buffered bytes after copying, so a chunk that
                // overruns the budget is never framed.
                if (WireBytes + count > maximum) throw new SecurityException("Upload byte limit");
                // A full buffer is sent at once; partial data waits for FlushAsync or EndAsync.
                if (count == buffer.Length) { await FrameAsync(count, ct).ConfigureAwait(false); count = 0; }
            }
        }
        /// <summary>
        /// With nothing buffered, nothing is sent.
        /// </summary>
        public override async Task FlushAsync(CancellationToken ct) { if (count > 0) { await FrameAsync(count, ct).ConfigureAwait(false); count = 0; } }
        public async Task EndAsync(CancellationToken ct)
        {
            if (ended) throw new IOException("Upload stream ended");
            await FlushAsync(ct).ConfigureAwait(false); await FrameAsync(0, ct).ConfigureAwait(false); ended = true;
        }
        public override Task WriteAsync(byte[] b, int o, int n, CancellationToken ct) =>
            WriteAsync(b.AsMemory(o, n), ct).AsTask();
        public override void Write(byte[] b, int o, int n) => WriteAsync(b, o, n, CancellationToken.None).GetAwaiter().GetResult();
        public override void Flush() => FlushAsync(lifetime).GetAwaiter().GetResult();
        public override bool CanRead => false;
        public override bool CanWrite => !ended;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] b, int o, int n) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
