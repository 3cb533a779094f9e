/*
 * Runs end-to-end sync tests against a live remote. Each test opens a Pair, which joins a local
 * folder and a remote folder. The pair plans with SyncPlanner from both inventories, both sides'
 * content hashes and the stored manifest, then applies the plan through SyncExecutor. Store,
 * Journal and Executor are properties that build a new object on every access from the same
 * arguments, so what one apply leaves behind is carried to the next plan by the manifest and
 * journal files. The tests cover a two-way apply with conflicts, journal recovery after an
 * interrupted replacement, and the monitor reacting to a local write.
 */
using System.Threading.Channels;
using RIFT.Core;
using RIFT.Security;
using RIFT.Sftp;
using RIFT.Sync;
using Xunit;

namespace RIFT.Tests;

public class SyncTests
{
    // A local and a remote root with the manifest store, journal and executor that the sync window builds for them.
    sealed class Pair(ConnectionFactory factory, RemoteConnection fs, string remote) : IAsyncDisposable
    {
        public readonly RemoteConnection Fs = fs; public readonly string Local = Fixture.LocalDir(), Remote = remote;
        /// <summary>
        /// The queue file goes under its own Fixture.LocalDir() call rather than under Local, the
        /// folder the planner inventories; the engine opens each connection it needs from the
        /// factory.
        /// </summary>
        readonly TransferEngine.TransferEngine engine = new(Path.Combine(Fixture.LocalDir(), "queue.json"), async ct => await factory.ConnectAsync(ct), Fixture.Fingerprint);
        /// <summary>
        /// A new store is built on every read, from the same local root, remote root and
        /// fingerprint, so entries written by one apply are what the next PlanAsync gets back from
        /// Store.Read().
        /// </summary>
        public SyncManifestStore Store => new(Path.Combine(Paths.DataRoot, "sync-manifests"), Guid.Empty, Local, Remote, Fixture.Fingerprint);
        /// <summary>
        /// The mutation journal folder is named by the store's ScopeToken, so each local and remote
        /// pair keeps its own records.
        /// </summary>
        public string Journal => Path.Combine(Paths.DataRoot, "sync-mutations", Store.ScopeToken);
        public SyncExecutor Executor => new(engine, Fs, Guid.Empty, Journal, Fixture.Fingerprint);
        /// <summary>
        /// The one connection opened here becomes Fs, which serves inventories, test reads and
        /// writes, and the creation of the remote root.
        /// </summary>
        public static async Task<Pair> OpenAsync() { var factory = Fixture.Factory(); var fs = await factory.ConnectAsync(); return new(factory, fs, await Fixture.RemoteDir(fs)); }
        public async Task<IReadOnlyList<SyncItem>> PlanAsync(SyncDirection direction = SyncDirection.Bidirectional)
        {
            var planner = new SyncPlanner(); var local = planner.LocalInventory(Local); var remote = await planner.RemoteInventoryAsync(Fs, Remote);
            // The plan combines both inventories, the direction, the entries from the last apply
            // and the SHA hashes of each side, so an unchanged file is told apart from an edited
            // one.
            return planner.Plan(local, remote, direction, Store.Read().Entries, false, await planner.LocalHashesAsync(Local, local), await planner.RemoteHashesAsync(Fs, Remote, remote));
        }
        public Task<SyncResult> ApplyAsync(IReadOnlyList<SyncItem> plan, bool automatic = false, CancellationToken ct = default) => Executor.ApplyAsync(plan, Local, Remote, new(Automatic: automatic), Store, ct);
        /// <summary>
        /// Any existing remote file is deleted first, then the text is written as UTF-8 under the
        /// pair's remote root.
        /// </summary>
        public async Task PutAsync(string name, string text) { name = Remote + "/" + name; if (await Fs.ExistsAsync(name)) await Fs.DeleteAsync(name, false); await using var s = await Fs.OpenWriteAsync(name, false); await s.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text)); }
        public async Task<string> GetAsync(string name) { await using var s = await Fs.OpenReadAsync(Remote + "/" + name); return await new StreamReader(s).ReadToEndAsync(); }
        /// <summary>
        /// Reads and writes local files by name relative to Local, so tests set up and check the
        /// local side as pair["x.txt"].
        /// </summary>
        public string this[string name] { get => File.ReadAllText(Path.Combine(Local, name)); set => File.WriteAllText(Path.Combine(Local, name), value); }
        /// <summary>
        /// The engine is disposed before the connection it was built beside, and the factory last.
        /// </summary>
        public async ValueTask DisposeAsync() { await engine.DisposeAsync(); await Fs.DisposeAsync(); factory.Dispose(); }
    }
    /// <summary>
    /// Flattens a fresh bidirectional plan into "path Kind" strings in plan order, so whole plans
    /// compare as arrays.
    /// </summary>
    static async Task<string[]> Rows(Pair pair) => (await pair.PlanAsync()).Select(x => x.RelativePath + " " + x.Kind).ToArray();
    static (int, int, int) Counts(SyncResult result) => (result.Completed, result.Conflicts, result.Failed);

    [Fact]
    public async Task ApplyMovesAChangeEachWayAndLeavesConflictsUntouched()
    {
        await using var pair = await Pair.OpenAsync();
        // a.txt exists only locally, b.txt exists only remotely, and c.txt differs on both sides
        // with no manifest entry to say which side changed.
        pair["a.txt"] = "local one"; pair["c.txt"] = "local c"; await pair.PutAsync("b.txt", "remote one"); await pair.PutAsync("c.txt", "remote c");
        Directory.CreateSymbolicLink(Path.Combine(pair.Local, ".git"), Path.GetTempPath()); // an excluded link is skipped, not refused
        string[] expected = ["a.txt Upload", "b.txt Download", "c.txt Conflict"];

        Assert.Equal(expected, await Rows(pair));
        // Upload and download complete (2), the conflict is counted but not applied (1), and
        // nothing fails (0).
        Assert.Equal((2, 1, 0), Counts(await pair.ApplyAsync(await pair.PlanAsync())));
        // Each file is changed on the side it was copied from, and the longer text also changes
        // its size, so the manifest sees a real edit.
        pair["a.txt"] = "local two, longer"; await pair.PutAsync("b.txt", "remote two, longer");
        Assert.Equal(expected, await Rows(pair));
        Assert.Equal((2, 1, 0), Counts(await pair.ApplyAsync(await pair.PlanAsync())));

        // Both second-round edits crossed over, while c.txt still holds each side's own text.
        Assert.Equal(("local two, longer", "remote two, longer"), (await pair.GetAsync("a.txt"), pair["b.txt"]));
        Assert.Equal(("local c", "remote c"), (pair["c.txt"], await pair.GetAsync("c.txt")));
        // Each overwritten copy is kept as a backup beside the target, on the side that received
        // the change.
        Assert.Contains(await pair.Fs.ListAsync(pair.Remote), e => e.Name.StartsWith("a.txt.rift-backup-"));
        Assert.Single(Directory.GetFiles(pair.Local, "b.txt.rift-backup-*"));
        // Once both sides agree with the manifest, only the unresolved conflict is planned.
        Assert.Equal(["c.txt Conflict"], await Rows(pair));
    }

    [Fact]
    public async Task RecoveryRestoresAnInterruptedReplacementAndConfirmsAFinishedOne()
    {
        await using var pair = await Pair.OpenAsync();
        // Remote: the old file was moved to its backup, then the process stopped before the new one took its name.
        await pair.PutAsync("r.txt.rift-backup-1", "old remote"); await pair.PutAsync("r.txt.riftsync-1", "new remote");
        var old = await pair.Fs.StatAsync(pair.Remote + "/r.txt.rift-backup-1");
        JsonStore.Write(Path.Combine(pair.Journal, "r.json"), new SyncMutation(Guid.NewGuid(), true, pair.Remote + "/r.txt", pair.Remote + "/r.txt.riftsync-1", pair.Remote + "/r.txt.rift-backup-1", old, new string('0', 64), 10, Fixture.Fingerprint));
        // Local: the swap finished but its completion was never written.
        var target = Path.Combine(pair.Local, "l.txt"); pair["l.txt"] = "new local";
        // The local record carries the SHA-256 hex of the text now at the target, which matches
        // what l.txt holds.
        JsonStore.Write(Path.Combine(pair.Journal, "l.json"), new SyncMutation(Guid.NewGuid(), false, target, target + ".riftsync-1", target + ".rift-backup-1", old,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("new local"u8)), 9, Fixture.Fingerprint));

        // Both journal records are handled in one recovery pass.
        Assert.Equal(2, await pair.Executor.RecoverAsync());

        // The interrupted remote swap is rolled back by putting the backup back under the target
        // name.
        Assert.Equal("old remote", await pair.GetAsync("r.txt"));
        Assert.All(Directory.GetFiles(pair.Journal), file => Assert.True(JsonStore.Read<SyncMutation?>(file, null)!.Completed));
        // A second pass finds no open records, because the first one marked them all complete.
        Assert.Equal(0, await pair.Executor.RecoverAsync());
    }

    [Fact]
    public async Task MonitorUploadsALocalChange()
    {
        await using var pair = await Pair.OpenAsync();
        var results = Channel.CreateUnbounded<SyncResult>();
        // Each monitor run plans LocalToRemote only and applies it as automatic, with the
        // monitor's cancellation token.
        await using var monitor = new SyncMonitor(pair.Local, async ct => await pair.ApplyAsync(await pair.PlanAsync(SyncDirection.LocalToRemote), true, ct));
        monitor.Completed += result => results.Writer.TryWrite(result);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The first result arrives before any change, and with nothing to upload it reports no
        // completed items.
        Assert.Equal(0, (await results.Reader.ReadAsync(timeout.Token)).Completed);

        pair["n.txt"] = "watched";
        // Results are read until one reports a completed item; if none arrives within the
        // 30-second token, ReadAsync throws and the test fails.
        while ((await results.Reader.ReadAsync(timeout.Token)).Completed == 0) { }

        Assert.Equal("watched", await pair.GetAsync("n.txt"));
        // A successful automatic run leaves the monitor active.
        Assert.False(monitor.Paused);
    }
}
