// Bulk TAR transfer (job 7) against the test SSH server, through the server-side Python bridges.
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using RIFT.Core;
using RIFT.Sftp;
using RIFT.TransferEngine;
using Xunit;

namespace RIFT.Tests;

public class TarTests
{
    /// <summary>
    /// Runs a shell command over a terminal connection and fails the test with the command's error
    /// text when the exit status is not zero.
    /// </summary>
    static async Task Shell(ConnectionFactory factory, string command)
    {
        using var client = await factory.ConnectTerminalAsync();
        using var run = client.RunCommand(command);
        Assert.True(run.ExitStatus == 0, run.Error);
    }

    /// <summary>
    /// Buffers a whole remote file, so its bytes can be compared with the local copy.
    /// </summary>
    static async Task<byte[]> Read(RemoteConnection connection, string path)
    {
        await using var stream = await connection.OpenReadAsync(path);
        var memory = new MemoryStream();
        await stream.CopyToAsync(memory);
        return memory.ToArray();
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task DownloadBringsATreeDownByteIdentical(bool gzip)
    {
        using var factory = Fixture.Factory();
        await using var connection = await factory.ConnectAsync();
        var root = await Fixture.RemoteDir(connection);
        // Builds a tree of a 40000-line text file, which compresses well, 300000 random bytes,
        // which do not, and an empty file.
        await Shell(factory, $"cd {root} && mkdir -p t/s && seq 40000 > t/a.txt && head -c 300000 /dev/urandom > t/s/b.bin && : > t/s/e.log");
        var capability = await RemoteArchiveSession.ProbeAsync(factory);
        // The server-side bridge must be present and offer gzip for both theory cases to run.
        Assert.True(capability.Available && capability.Gzip);
        var plan = await TarTransferPlan.PrepareAsync(connection, root, await connection.ListAsync(root));
        var sample = await RemoteArchiveSession.SampleCompressionAsync(factory, root, SmartCompression.SampleNames(plan));
        // The sample drawn from the plan's chosen names must exceed 4096 bytes and shrink below 90
        // percent of its size.
        Assert.True(sample.SampleBytes > 4096 && sample.CompressedBytes < sample.SampleBytes * .9);

        var stage = Fixture.LocalDir();
        // The archive is opened for exactly the plan's member paths, with a size cap of twice the
        // plan's largest expected archive.
        await using var archive = await RemoteArchiveSession.OpenAsync(factory, root, [.. plan.Members.Select(m => m.RelativePath)], gzip, plan.MaximumArchiveBytes * 2);
        // The GZipStream leaves its inner stream open, so the session still owns Content;
        // extraction returns a hash for each relative path.
        var hashes = await TarBatchDownload.ExtractAsync(gzip ? new GZipStream(archive.Content, CompressionMode.Decompress, true) : archive.Content, plan, stage);
        // The session is completed before Evidence is read, because the server's per-member facts
        // are checked next.
        await archive.CompleteAsync();

        Assert.Equal(plan.Members.Count, archive.Evidence.Count);
        // Evidence is paired with plan members by position, so the server must report them in plan
        // order.
        foreach (var (member, fact) in plan.Members.Zip(archive.Evidence))
        {
            // Directory flag, size and modification time in Unix seconds must match what the plan
            // recorded from the listing.
            Assert.Equal((member.Directory, member.Stamp.Size, new DateTimeOffset(DateTime.SpecifyKind(member.Stamp.ModifiedUtc, DateTimeKind.Utc)).ToUnixTimeSeconds()), (fact.Directory, fact.Size, fact.UnixModifiedSeconds));
            if (member.Directory) continue;
            Assert.Equal(hashes[member.RelativePath], fact.Sha256);
            // The staged copy must equal the server file byte for byte, not only by hash.
            Assert.Equal(await Read(connection, root + "/" + member.RelativePath), File.ReadAllBytes(Path.Combine(stage, member.RelativePath)));
        }
        // Wire bytes fall below the plan's total exactly when gzip is on: the text file shrinks,
        // and without gzip the tar framing adds bytes.
        Assert.Equal(gzip, archive.WireBytes < plan.Bytes);
    }

    /// <summary>
    /// Builds a local tree of a compressible text file plus a given number of random bytes, and
    /// plans it as one archive.
    /// </summary>
    static LocalTarPlan LocalTree(int binary)
    {
        var local = Path.Combine(Fixture.LocalDir(), "site");
        Directory.CreateDirectory(Path.Combine(local, "s"));
        File.WriteAllText(Path.Combine(local, "a.txt"), string.Join('\n', Enumerable.Range(0, 40000)));
        File.WriteAllBytes(Path.Combine(local, "s", "b.bin"), RandomNumberGenerator.GetBytes(binary));
        return LocalTarPlan.Prepare([local]);
    }

    /// <summary>
    /// Uploads into root/up; the opener delegate sends the server each member's path, directory
    /// flag, size and Unix modification time, so it can check what arrives.
    /// </summary>
    static Task<TarResult> Upload(ConnectionFactory factory, LocalTarPlan plan, string root, bool gzip, Action<TarProgress>? progress = null, CancellationToken ct = default) =>
        TarBatchUpload.ExecuteAsync(plan, root + "/up", gzip, async token => await RemoteArchiveUploadSession.OpenAsync(factory, root, "up",
            [.. plan.Archive.Members.Select(m => (m.RelativePath, m.Directory, m.Stamp.Size, new DateTimeOffset(m.Stamp.ModifiedUtc).ToUnixTimeSeconds()))],
            plan.Archive.MaximumArchiveBytes, gzip, token), progress, ct);

    [Theory, InlineData(true), InlineData(false)]
    public async Task UploadTakesATreeUpInOneStep(bool gzip)
    {
        var plan = LocalTree(300000);
        using var factory = Fixture.Factory();
        await using var connection = await factory.ConnectAsync();
        var root = await Fixture.RemoteDir(connection);
        Assert.True((await RemoteArchiveUploadSession.ProbeAsync(factory)).Available);
        var sample = await LocalCompressionProbe.SampleAsync(plan);
        Assert.True(sample.SampleBytes > 4096 && sample.CompressedBytes < sample.SampleBytes * .9);

        var result = await Upload(factory, plan, root, gzip);

        // As with downloads, only the gzip run sends fewer bytes than the tree holds.
        Assert.Equal(gzip, result.WireBytes < result.Bytes);
        // Only the published folder is left in root, with no staging names beside it.
        Assert.Equal(["up"], (await connection.ListAsync(root)).Select(e => e.Name));
        foreach (var member in plan.Archive.Members.Where(m => !m.Directory))
            Assert.Equal(File.ReadAllBytes(plan.Source(member)), await Read(connection, root + "/up/" + member.RelativePath));
    }

    [Fact]
    public async Task AnInterruptedUploadPublishesNothing()
    {
        // One mebibyte of random data makes the upload long enough to be stopped partway.
        var plan = LocalTree(1 << 20);
        using var factory = Fixture.Factory();
        await using var connection = await factory.ConnectAsync();
        var root = await Fixture.RemoteDir(connection);
        // Cancelled from the progress callback, so the stop lands in the middle of sending the
        // archive.
        using var stop = new CancellationTokenSource();

        // The slow progress callback lets every read report, so the cancel comes after the first frame.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Upload(factory, plan, root, false, p => { if (p.WireBytes > 0) stop.Cancel(); else Thread.Sleep(120); }, stop.Token));

        // The server removes its private folder once the channel is gone; the target never appears.
        for (int i = 0; i < 50 && (await connection.ListAsync(root)).Count > 0; i++) await Task.Delay(100);
        // After at most 50 polls 100 ms apart, the root must be empty: neither up nor a server
        // working folder may remain.
        Assert.Empty(await connection.ListAsync(root));
    }

    [Fact]
    public async Task ASymlinkOnTheServerIsRefused()
    {
        using var factory = Fixture.Factory();
        await using var connection = await factory.ConnectAsync();
        var root = await Fixture.RemoteDir(connection);
        // Creates a tree in which t/l is a symbolic link pointing outside the tree.
        await Shell(factory, $"cd {root} && mkdir t && echo x > t/a.txt && ln -s /etc/passwd t/l");

        var selection = await connection.ListAsync(root);
        // Planning from the listing refuses the link before any archive is opened.
        await Assert.ThrowsAsync<SecurityException>(() => TarTransferPlan.PrepareAsync(connection, root, selection));
        // Named to the bridge directly, the link stops the archive before any byte of it is sent.
        await using var archive = await RemoteArchiveSession.OpenAsync(factory, root, ["t", "t/l"], false, 1 << 20);
        // Reading the first 512-byte tar block hits end of stream, so no data for the link leaves
        // the server.
        await Assert.ThrowsAsync<EndOfStreamException>(() => archive.Content.ReadAsync(new byte[512]).AsTask());
    }
}
