/*
 * Tests the transfer engine against a live server through With. With hands each test a factory, a
 * setup connection, a fresh remote folder, a local folder, and an engine whose queue file sits in
 * that local folder. Jobs are stopped mid-flight by hooking the first CompletedBytes change
 * through PropertyChanged. The tests cover queue replay into a second engine, resuming from part
 * files, a paused upload whose source changed, cancel and retry, and a segmented download resumed
 * from its map.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using RIFT.Core;
using RIFT.Sftp;
using RIFT.TransferEngine;
using Xunit;
using Engine = RIFT.TransferEngine.TransferEngine;

namespace RIFT.Tests;

public class TransferTests
{
    // The engine as the desktop builds it: a queue file, and a new connection from the factory whenever it needs one.
    static Engine New(ConnectionFactory factory, string local) => new(Path.Combine(local, "queue.json"), async ct => await factory.ConnectAsync(ct), Fixture.Fingerprint);
    /// <summary>
    /// The engine, the connection and the factory are all disposed when the test body returns or
    /// throws.
    /// </summary>
    static async Task With(Func<ConnectionFactory, RemoteConnection, string, string, Engine, Task> test)
    {
        using var factory = Fixture.Factory(); var local = Fixture.LocalDir();
        await using var connection = await factory.ConnectAsync(); await using var engine = New(factory, local);
        await test(factory, connection, await Fixture.RemoteDir(connection), local, engine);
    }
    static async Task Put(RemoteConnection connection, string path, byte[] data) { await using var stream = await connection.OpenWriteAsync(path, false); await stream.WriteAsync(data); }
    // Calls the action once, at the job's first progress report, after its part file is opened.
    static void AtFirstProgress(TransferJob job, Action action)
    {
        // The handler is declared as null first so the lambda can refer to itself and unsubscribe,
        // which makes the action run once, at the first CompletedBytes change.
        PropertyChangedEventHandler? handler = null;
        handler = (_, e) => { if (e.PropertyName == nameof(TransferJob.CompletedBytes)) { job.PropertyChanged -= handler; action(); } };
        job.PropertyChanged += handler;
    }

    [Fact]
    public Task QueuedUploadAndDownloadRoundTripThroughANewEngine() => With(async (factory, connection, remote, local, first) =>
    {
        var data = RandomNumberGenerator.GetBytes(700_000); File.WriteAllBytes(local + "/a.bin", data);
        // The first engine only queues the upload and never runs it, leaving a journalled job for
        // the next engine to replay.
        first.Enqueue(Guid.Empty, TransferDirection.Upload, local + "/a.bin", remote + "/a.bin");
        // A new engine replays the journal and holds the interrupted upload as Paused until resumed.
        await using var engine = New(factory, local);
        Assert.Equal(TransferState.Paused, Assert.Single(engine.Jobs).State);
        // Resuming runs the replayed upload, so the later download finds a.bin on the server.
        await engine.ResumeAsync();
        var down = engine.Enqueue(Guid.Empty, TransferDirection.Download, remote + "/a.bin", local + "/b.bin");
        await engine.RunAsync();

        Assert.All(engine.Jobs, job => Assert.Equal(TransferState.Completed, job.State));
        Assert.Equal(data, File.ReadAllBytes(local + "/b.bin"));
        // The download's PublicationHash is the uppercase SHA-256 hex of the bytes it published.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(data)), down.PublicationHash);
        // Only the published file remains remotely, with no part file beside it.
        Assert.Equal(["a.bin"], (await connection.ListAsync(remote)).Select(e => e.Name));
        var statistics = engine.Sample();
        Assert.Equal((1, 0, 700_000L, 700_000L), (statistics.Complete, statistics.Remaining, statistics.Bytes, statistics.Total));
        engine.ClearFinished();
        Assert.Empty(engine.Jobs);
        // A third engine built on the same queue file also starts empty, so ClearFinished was
        // written to the queue.
        Assert.Empty(New(factory, local).Jobs);
    });

    [Fact]
    public Task ResumesFromAMatchingPartAndRefusesAForeignOne() => With(async (_, connection, remote, local, engine) =>
    {
        var data = RandomNumberGenerator.GetBytes(600_000); File.WriteAllBytes(local + "/a.bin", data); await Put(connection, remote + "/r.bin", data);
        var up = engine.Enqueue(Guid.Empty, TransferDirection.Upload, local + "/a.bin", remote + "/a.bin");
        // The upload's part file holds the true first 250000 bytes of the source, a prefix the
        // engine can continue.
        await Put(connection, up.PartPath, data[..250_000]);
        var down = engine.Enqueue(Guid.Empty, TransferDirection.Download, remote + "/r.bin", local + "/r.bin");
        // The download's part file is 250000 zero bytes, which do not match the start of r.bin.
        File.WriteAllBytes(down.PartPath, new byte[250_000]);

        await engine.RunAsync();

        Assert.Equal(TransferState.Completed, up.State);
        // The resumed upload publishes the full file, with the source's hash and length.
        Assert.Equal((Convert.ToHexString(SHA256.HashData(data)), data.Length), (up.PublicationHash, (int)(await connection.StatAsync(up.Destination)).Size));
        // The foreign download part is refused rather than continued, and nothing is published at
        // its destination.
        Assert.Equal(TransferState.Failed, down.State);
        Assert.Contains("Kısmi dosya doğrulaması", down.Error);
        Assert.False(File.Exists(down.Destination));
    });

    [Fact]
    public Task PausedUploadResumesOnlyFromAnUnchangedSource() => With(async (_, connection, remote, local, engine) =>
    {
        // Two million bytes keep the job running past its first progress report.
        File.WriteAllBytes(local + "/a.bin", RandomNumberGenerator.GetBytes(2_000_000));
        var job = engine.Enqueue(Guid.Empty, TransferDirection.Upload, local + "/a.bin", remote + "/a.bin");
        // Pauses the whole engine once the part file has started receiving data.
        AtFirstProgress(job, engine.Pause);

        await engine.RunAsync();
        Assert.Equal(TransferState.Paused, job.State);
        Assert.True(engine.Sample().IsPaused);
        // Appending to the source after the pause changes its size and content.
        File.AppendAllText(local + "/a.bin", "changed");
        await engine.ResumeAsync();

        // On resume the engine finds the source changed and fails the job instead of finishing a
        // mixed copy, so no destination appears.
        Assert.Equal(TransferState.Failed, job.State);
        Assert.Contains("Kaynak değişti", job.Error);
        Assert.False(await connection.ExistsAsync(job.Destination));
    });

    [Fact]
    public Task CancelledDownloadIsNotPublishedAndRetryFinishesIt() => With(async (_, connection, remote, local, engine) =>
    {
        var data = RandomNumberGenerator.GetBytes(2_000_000); await Put(connection, remote + "/a.bin", data);
        var job = engine.Enqueue(Guid.Empty, TransferDirection.Download, remote + "/a.bin", local + "/a.bin");
        // Cancels the download at its first progress report, after its part file exists.
        AtFirstProgress(job, () => engine.CancelMany([job]));

        await engine.RunAsync();
        Assert.Equal(TransferState.Cancelled, job.State);
        Assert.False(File.Exists(job.Destination));
        // Retry queues the cancelled job again, and the next RunAsync downloads it in full.
        engine.Retry(job);
        await engine.RunAsync();

        Assert.Equal(TransferState.Completed, job.State);
        Assert.Equal(data, File.ReadAllBytes(job.Destination));
    });

    // On a low-latency link SegmentTuning never picks segments for a new download, so the engine reaches SegmentedDownload here through a map left by an interrupted one.
    [Fact]
    public Task InterruptedSegmentedDownloadResumesFromItsMapInTheEngine() => With(async (factory, connection, remote, local, engine) =>
    {
        var data = RandomNumberGenerator.GetBytes(3_000_000); await Put(connection, remote + "/a.bin", data);
        var job = engine.Enqueue(Guid.Empty, TransferDirection.Download, remote + "/a.bin", local + "/a.bin");
        var stamp = await connection.StatAsync(job.Source);
        // Calls SegmentedDownload directly with two segments and cancels once any bytes land,
        // leaving a part file and its segment map.
        using (var stop = new CancellationTokenSource())
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SegmentedDownload.CopyAsync(connection, async ct => await factory.ConnectAsync(ct), job.Source, job.PartPath, stamp, Fixture.Fingerprint, 2,
                progress => { if (progress.TotalCompleted > 0) stop.Cancel(); }, stop.Token));
        Assert.True(File.Exists(job.PartPath + ".segments.json"));

        await engine.RunAsync();

        // The engine finds the map, finishes with the same two segments, and then removes the map.
        Assert.Equal((TransferState.Completed, 2), (job.State, job.SegmentsUsed));
        Assert.Equal(data, File.ReadAllBytes(job.Destination));
        Assert.False(File.Exists(job.PartPath + ".segments.json"));
    });
}
