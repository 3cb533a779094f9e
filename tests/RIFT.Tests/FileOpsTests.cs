// File operations (job 8): delete to the server bin and undo, verified cut/paste moves and their undo, local copy and bin.
using RIFT.Core;
using RIFT.Sftp;
using RIFT.TransferEngine;
using Xunit;
using Engine = RIFT.TransferEngine.TransferEngine;

namespace RIFT.Tests;

public class FileOpsTests
{
    static async Task Write(IRemoteFileSystem fs, string path, string text) { await using var s = await fs.OpenWriteAsync(path, false); await s.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text)); }
    static async Task<string> Read(IRemoteFileSystem fs, string path) { await using var s = await fs.OpenReadAsync(path); return await new StreamReader(s).ReadToEndAsync(); }

    [Fact]
    public async Task RemoteDeleteGoesToTheServerBinAndUndoRestoresIt()
    {
        using var factory = Fixture.Factory();
        await using var fs = await factory.ConnectAsync();
        var dir = await Fixture.RemoteDir(fs);
        await fs.CreateDirectoryAsync(dir + "/tree"); await Write(fs, dir + "/tree/a.txt", "kept"); await Write(fs, dir + "/b.txt", "b");
        var bin = new ServerBin(fs);

        // PrepareAsync makes the bin ready and reports its folder, which MoveToBinAsync must then
        // return.
        var folder = (await bin.PrepareAsync()).Folder;
        // Several paths go to the bin at once, a folder and a file here, and the bin folder they
        // went to is returned for the later restores.
        var moved = await RemoteRecovery.MoveToBinAsync(fs, [dir + "/tree", dir + "/b.txt"], false);

        Assert.Equal("/home/" + Fixture.User + "/.rift-trash", folder);
        Assert.Equal(folder, moved);
        Assert.False(await fs.ExistsAsync(dir + "/tree"));
        // Garbage collection reports success and still leaves the moved items restorable, as the
        // restore below shows.
        Assert.True(await bin.GarbageCollectAsync());
        await Write(fs, dir + "/b.txt", "new");
        // An occupied original path is not replaced; the free one comes back whole.
        await Assert.ThrowsAsync<IOException>(() => RemoteRecovery.RestoreFromBinAsync(fs, [dir + "/b.txt"], moved));
        // Only tree is asked for, and its contents come back whole; b.txt stays in the bin.
        await RemoteRecovery.RestoreFromBinAsync(fs, [dir + "/tree"], moved);
        Assert.Equal("kept", await Read(fs, dir + "/tree/a.txt"));
        // With the flag set, the folder still leaves its path, but a restore from the same bin
        // folder then fails.
        await RemoteRecovery.MoveToBinAsync(fs, [dir + "/tree"], true);
        Assert.False(await fs.ExistsAsync(dir + "/tree"));
        await Assert.ThrowsAsync<IOException>(() => RemoteRecovery.RestoreFromBinAsync(fs, [dir + "/tree"], moved));
    }

    [Fact]
    public async Task VerifiedMoveUploadsTrashesTheSourceAndReverses()
    {
        using var factory = Fixture.Factory();
        await using var fs = await factory.ConnectAsync();
        var dir = await Fixture.RemoteDir(fs); var local = Fixture.LocalDir(); var journal = Path.Combine(local, "journal");
        var source = Path.Combine(local, "a.txt"); File.WriteAllText(source, "moved");
        // The engine keeps its queue in a JSON file and takes a connect delegate plus the expected
        // server fingerprint.
        await using var engine = new Engine(Path.Combine(local, "queue.json"), async ct => await factory.ConnectAsync(ct), Fixture.Fingerprint);
        // The local inventory is captured before the upload runs, and FinishLocalAsync checks the
        // finished jobs against it.
        var inventory = VerifiedMove.CaptureLocal([source]);
        var job = engine.Enqueue(Guid.Empty, TransferDirection.Upload, source, dir + "/a.txt");
        await engine.RunAsync();

        // With no errors, the local source is removed and a receipt for the move is written to the
        // journal folder.
        var result = await VerifiedMove.FinishLocalAsync(inventory, [job], journal);

        Assert.Empty(result.Errors);
        Assert.False(File.Exists(source));
        Assert.Equal("moved", await Read(fs, dir + "/a.txt"));
        // Reverse puts the source back from the receipt and removes its journal file, so the
        // journal folder ends empty.
        await VerifiedMove.Reverse(result.Receipts.Single(), journal);
        Assert.Equal("moved", File.ReadAllText(source));
        Assert.Empty(Directory.GetFiles(journal));

        // Remote to local, a folder as the desktop's QueueDownloads takes it: every captured folder,
        // the empty one included, is made at the target, every file is downloaded; the download is
        // the delivery, the server copy goes to its .rift-trash.
        await fs.CreateDirectoryAsync(dir + "/pack"); await fs.CreateDirectoryAsync(dir + "/pack/empty"); await fs.RenameAsync(dir + "/a.txt", dir + "/pack/a.txt");
        var remote = await VerifiedMove.CaptureRemoteAsync(fs, (await fs.ListAsync(dir)).Where(e => e.Name == "pack"));
        var back = new List<TransferJob>();
        foreach (var node in remote.Nodes)
        {
            // The part of the node path below dir/pack is split on slashes and rebuilt with local
            // separators, so dir/pack/a.txt becomes local/pack/a.txt.
            var target = Path.Combine(local, "pack", Path.Combine(node.Path[(dir + "/pack").Length..].Split('/', StringSplitOptions.RemoveEmptyEntries)));
            if (node.Directory) Directory.CreateDirectory(target); else back.Add(engine.Enqueue(Guid.Empty, TransferDirection.Download, node.Path, target));
        }
        await engine.RunAsync();
        // FinishRemoteAsync runs after the downloads have finished, and only then does the server
        // folder leave its place.
        var moved = await VerifiedMove.FinishRemoteAsync(fs, remote, back, journal);
        Assert.Equal("moved", File.ReadAllText(Path.Combine(local, "pack", "a.txt")));
        Assert.True(Directory.Exists(Path.Combine(local, "pack", "empty")));
        Assert.False(await fs.ExistsAsync(dir + "/pack"));
        // Given the connection, Reverse restores the server side, and the empty subfolder comes
        // back too.
        await VerifiedMove.Reverse(moved.Receipts.Single(), journal, fs);
        Assert.True(await fs.ExistsAsync(dir + "/pack/empty"));
    }

    [Fact]
    public async Task LocalCopyFeedsTheMoveCheckAndTheLocalBinRestores()
    {
        var from = Fixture.LocalDir(); var to = Fixture.LocalDir();
        Directory.CreateDirectory(Path.Combine(from, "tree")); File.WriteAllText(Path.Combine(from, "tree", "a.txt"), "a");
        var inventory = VerifiedMove.CaptureLocal([Path.Combine(from, "tree")]);

        // CopyAsync returns jobs that FinishLocalAsync accepts, so a local copy is finished by the
        // same move check as an upload.
        var jobs = await LocalVerifiedCopy.CopyAsync(inventory, to);
        var result = await VerifiedMove.FinishLocalAsync(inventory, jobs, Path.Combine(from, "journal"));

        Assert.Empty(result.Errors);
        Assert.Equal("a", File.ReadAllText(Path.Combine(to, "tree", "a.txt")));
        Assert.False(Directory.Exists(Path.Combine(from, "tree")));
        // A second copy of the same name refuses the existing file.
        Directory.CreateDirectory(Path.Combine(from, "tree")); File.WriteAllText(Path.Combine(from, "tree", "a.txt"), "b");
        // The target already holds tree/a.txt from the first copy, so the second copy throws.
        await Assert.ThrowsAsync<IOException>(() => LocalVerifiedCopy.CopyAsync(VerifiedMove.CaptureLocal([Path.Combine(from, "tree")]), to));

        var file = Path.Combine(to, "tree", "a.txt");
        // The returned bin location is what RestoreFromBin needs to put the file back at its path.
        var bin = await LocalRecovery.MoveToBinAsync([file], false);
        Assert.False(File.Exists(file));
        LocalRecovery.RestoreFromBin(bin, file);
        Assert.Equal("a", File.ReadAllText(file));
        await LocalRecovery.MoveToBinAsync([Path.Combine(to, "tree")], true);
        Assert.False(Directory.Exists(Path.Combine(to, "tree")));
    }
}
