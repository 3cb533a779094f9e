/*
 * Exposes a remote SFTP tree below a fixed root as drive nodes. Every operation borrows a
 * connection from `pool`, and every handle passes `Bound` before use. Reads use the stamp taken at
 * open, so they fail if the remote file changes. Writes exist only when `OpenWritableAsync`
 * supplied a `DriveWriteCache`: edits are staged into local content files, then `FlushAsync`
 * publishes them through an incoming file and a backup of the original, verifying SHA-256 hashes
 * at each step. Renames and trash moves are journalled as JSON mutation records before the remote
 * rename, and `Reconcile*` methods later compare the remote state with the saved journal to decide
 * how far an operation got.
 */
using System.Buffers;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using RIFT.Core;
using RIFT.Security;

namespace RIFT.VirtualDrive;

/// <summary>
/// Holds the write cache in a mutable field so that `OpenWritableAsync` can attach it after
/// construction; when the field is null, every write, mutation and history call fails through
/// `Writes`.
/// </summary>
public sealed class DriveBackend : IAsyncDisposable
{
    private readonly DriveRemotePool pool;
    private DriveWriteCache? cache;
    public string Root { get; }

    /// <summary>
    /// Normalizes `root` once, so later prefix checks in `Bound` and `ValidateMutation` compare
    /// against a single canonical form; `maximumConnections` caps how many remote sessions the pool
    /// holds.
    /// </summary>
    public DriveBackend(string root, Func<CancellationToken, Task<IRemoteFileSystem>> connect, int maximumConnections = 4)
    {
        Root = Paths.Remote(root);
        pool = new(connect, maximumConnections);
    }

    /// <summary>
    /// Resolves the Windows path under `Root` and records the stamp seen at open; later reads,
    /// edits and mutations require the remote stamp to still equal this `OpenedStamp`.
    /// </summary>
    public Task<DriveNode> OpenAsync(string windowsPath, CancellationToken ct = default) =>
        pool.UseAsync(async (fs, token) =>
        {
            RemoteEntry entry = await DrivePaths.ResolveAsync(fs, Root, windowsPath, token).ConfigureAwait(false);
            FileStamp stamp = await fs.StatAsync(entry.FullPath, token).ConfigureAwait(false);
            return new DriveNode(entry, stamp);
        }, ct);

    /// <summary>
    /// Lists a directory node and converts the remote entries into drive names through
    /// `DrivePaths.MapDirectory`, after confirming the node is inside the root and is a directory.
    /// </summary>
    public Task<IReadOnlyList<DriveName>> ListAsync(DriveNode directory, CancellationToken ct = default)
    {
        Bound(directory);
        if (!directory.Entry.IsDirectory)
        {
            throw new IOException("Drive entry is not a directory");
        }
        return pool.UseAsync(async (fs, token) =>
        {
            string path = directory.Entry.FullPath;
            IReadOnlyList<RemoteEntry> entries = await fs.ListAsync(directory.Entry.FullPath, token).ConfigureAwait(false);
            return DrivePaths.MapDirectory(path, entries);
        }, ct);
    }

    /// <summary>
    /// Capacity reporting is optional: the borrowed connection must also implement `IRemoteSpace`,
    /// otherwise the call fails rather than guessing a size.
    /// </summary>
    public Task<RemoteSpace> ReadSpaceAsync(CancellationToken ct = default) => pool.UseAsync((fs, token) =>
    {
        if (fs is not IRemoteSpace capability)
        {
            throw new NotSupportedException("The SFTP server cannot report drive capacity");
        }
        return capability.ReadSpaceAsync(Root, token);
    }, ct);

    /// <summary>
    /// Returns true only when a fresh stat equals the stamp taken at open, letting callers detect
    /// remote edits without reading content.
    /// </summary>
    public Task<bool> UnchangedAsync(DriveNode node, CancellationToken ct = default)
    {
        Bound(node);
        return pool.UseAsync(async (fs, token) =>
            await fs.StatAsync(node.Entry.FullPath, token).ConfigureAwait(false) == node.OpenedStamp, ct);
    }

    /// <summary>
    /// Serves a ranged read of the version that was opened, failing instead of mixing old and new
    /// content if the remote file changes.
    /// </summary>
    public Task<int> ReadAsync(DriveNode node, long offset, Memory<byte> buffer, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Bound(node);
        if (node.Entry.IsDirectory || offset < 0)
        {
            throw new ArgumentException("Invalid drive file read");
        }
        // Reads starting at or past the size recorded at open return 0 without contacting the
        // server, e.g. size 1000 and offset 1000 is end of file.
        if (buffer.Length == 0 || offset >= node.OpenedStamp.Size)
        {
            return Task.FromResult(0);
        }
        return pool.UseAsync(async (fs, token) =>
        {
            // The stamp is checked both before and after the transfer, so any change that overlaps
            // the read window is reported rather than returned as data.
            if (await fs.StatAsync(node.Entry.FullPath, token).ConfigureAwait(false) != node.OpenedStamp)
            {
                throw new IOException("The remote drive file changed; reopen it");
            }
            Stream stream = await fs.OpenReadAsync(node.Entry.FullPath, token).ConfigureAwait(false);
            try
            {
                if (!stream.CanSeek)
                {
                    throw new NotSupportedException("This transport cannot perform ranged drive reads");
                }
                stream.Position = offset;
                // Clamps the request to the size recorded at open: with size 1000, offset 900 and
                // a 4096-byte buffer, `wanted` is 100, so the loop never reads past the opened
                // length.
                int wanted = (int)Math.Min(buffer.Length, node.OpenedStamp.Size - offset);
                int read = 0;
                while (read < wanted)
                {
                    // Reads in slices of at most 256 KiB and keeps going until `wanted` is filled,
                    // because one stream read may return fewer bytes than asked.
                    int bytes = await stream.ReadAsync(buffer.Slice(read, Math.Min(256 * 1024, wanted - read)), token).ConfigureAwait(false);
                    // A zero-byte read before `wanted` is reached means the file is shorter than
                    // its stamp claimed, which is treated as corruption rather than a short read.
                    if (bytes == 0)
                    {
                        throw new EndOfStreamException("The remote drive file ended unexpectedly");
                    }
                    read += bytes;
                }
                if (await fs.StatAsync(node.Entry.FullPath, token).ConfigureAwait(false) != node.OpenedStamp)
                {
                    throw new IOException("The remote drive file changed during the read");
                }
                return read;
            }
            finally
            {
                await stream.DisposeAsync();
            }
        }, ct);
    }

    /// <summary>
    /// Rejects symlink handles and any path not equal to or below `Root`; the trailing slash in the
    /// prefix test means root "/data" rejects "/database/x" but accepts "/data/x".
    /// </summary>
    private void Bound(DriveNode node)
    {
        string bound = Paths.Remote(node.Entry.FullPath);
        if (node.Entry.IsSymlink || (bound != Root && !bound.StartsWith(Root.TrimEnd('/') + "/", StringComparison.Ordinal)))
        {
            throw new System.Security.SecurityException("Drive handle is outside its root");
        }
    }

    public ValueTask DisposeAsync() => pool.DisposeAsync();

    /// <summary>
    /// Mutation journals live beside the write cache data, so they exist only for writable
    /// backends.
    /// </summary>
    private string MutationDirectory => Path.Combine(Writes.DirectoryPath, "mutations");

    /// <summary>
    /// Checks every field of a journal record before it is written or after it is read, so a
    /// tampered or foreign record cannot steer a rename.
    /// </summary>
    private void ValidateMutation(DriveMutationRecord record)
    {
        // A path is accepted only if it is already normalized, is not the root itself and sits
        // strictly below the root.
        bool Within(string path) => path == Paths.Remote(path) && path != Root &&
            path.StartsWith(Root.TrimEnd('/') + "/", StringComparison.Ordinal);
        // File records must carry a 64-character hex SHA-256 and directory records must carry
        // none; the peer, root and schema version 1 must match this backend exactly.
        if (record.Id == Guid.Empty || record.Schema != 1 ||
            record.Peer != Writes.Peer || record.Root != Root || !Within(record.Source) || !Within(record.Target) ||
            record.Source == record.Target || record.Stamp.Size < 0 || !Enum.IsDefined(record.Kind) ||
            !Enum.IsDefined(record.State) || (!record.Directory &&
                (record.Hash is null || record.Hash.Length != 64 || !record.Hash.All(Uri.IsHexDigit))) ||
            (record.Directory && record.Hash is not null))
        {
            throw new SecurityException("Drive mutation recovery record is invalid");
        }
        // For trash records the target is fully determined by the source and id, e.g. source
        // "/r/a/b.txt" with id N-form "abc…" must target "/r/a/.rift-trash/abc…".
        if (record.Kind == DriveMutationKind.Trash &&
            record.Target != ParentOf(record.Source).TrimEnd('/') + "/.rift-trash/" + record.Id.ToString("N"))
        {
            throw new SecurityException("Drive trash authority changed");
        }
    }

    /// <summary>
    /// Persists a journal record atomically: it is validated, written to a uniquely named temporary
    /// file with write-through and a flush to disk, then moved over the final name.
    /// </summary>
    private void SaveMutation(DriveMutationRecord record)
    {
        ValidateMutation(record);
        Paths.NoReparse(MutationDirectory);
        Directory.CreateDirectory(MutationDirectory);
        string path = Path.Combine(MutationDirectory, record.Id.ToString("N") + ".json");
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Paths.NoReparse(path);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(record);
        // Records above 64 KiB are refused, matching the limit that `LoadMutation` enforces when
        // reading.
        if (bytes.Length > 64 * 1024) throw new IOException("Drive mutation record limit");
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(bytes);
                output.Flush(true);
            }
            // Replacing the final file in one move means a crash leaves either the old record or
            // the new one, never a partial JSON file.
            File.Move(temporary, path, true);
        }
        finally
        {
            // Runs on every path; after a successful move the temporary name is gone, so only a
            // write or move failure leaves a file to delete.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Reads the journal for `id` under the same size limit as `SaveMutation`, then revalidates it
    /// and requires the stored id to equal the file name.
    /// </summary>
    private DriveMutationRecord LoadMutation(Guid id)
    {
        if (id == Guid.Empty) throw new SecurityException("Invalid drive mutation identifier");
        string path = Path.Combine(MutationDirectory, id.ToString("N") + ".json");
        Paths.NoReparse(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 64 * 1024) throw new IOException("Drive mutation record limit");
        // The length is checked against 64 KiB before allocating, so the `checked` cast cannot
        // overflow here.
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        var record = JsonSerializer.Deserialize<DriveMutationRecord>(bytes) ??
            throw new InvalidDataException("Drive mutation record is empty");
        ValidateMutation(record);
        // Guards against a valid record copied under another record's file name.
        if (record.Id != id) throw new SecurityException("Drive mutation identity changed");
        return record;
    }

    /// <summary>
    /// Loads every journal in the mutation directory; one badly named or invalid file fails the
    /// whole listing rather than being skipped.
    /// </summary>
    public Task<IReadOnlyList<DriveMutationRecord>> MutationHistoryAsync(CancellationToken ct = default) =>
        Writes.NamespaceAsync<IReadOnlyList<DriveMutationRecord>>(_ =>
        {
            Paths.NoReparse(MutationDirectory);
            var records = new List<DriveMutationRecord>();
            if (Directory.Exists(MutationDirectory))
            {
                foreach (string path in Directory.EnumerateFiles(MutationDirectory, "*.json"))
                {
                    ct.ThrowIfCancellationRequested();
                    if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out Guid id))
                    {
                        throw new SecurityException("Invalid drive mutation record name");
                    }
                    records.Add(LoadMutation(id));
                    // The check runs after adding, so the call throws once a 10001st record is
                    // loaded.
                    if (records.Count > 10000) throw new IOException("Drive mutation history limit");
                }
            }
            return Task.FromResult<IReadOnlyList<DriveMutationRecord>>(records);
        }, ct);

    /// <summary>
    /// Refuses a namespace change when any unpublished cached edit targets `path` or something
    /// below it: "/a/b" matches "/a/b/c.txt" but not "/a/bc".
    /// </summary>
    private async Task NoPendingTreeAsync(string path, CancellationToken ct)
    {
        DriveWriteRecord? pending = (await Writes.RecoverAsync(ct).ConfigureAwait(false)).FirstOrDefault(r =>
            Pending(r) && (r.RemotePath == path || r.RemotePath.StartsWith(path.TrimEnd('/') + "/", StringComparison.Ordinal)));
        if (pending is not null)
        {
            throw new DriveConflictException(pending.Id, "Pending drive edits must be saved or reviewed before renaming or deleting this location");
        }
    }

    /// <summary>
    /// Creates one remote directory after checking that the name is free and that no pending edit
    /// claims the path, then re-reads it from its parent listing to confirm it exists as a real
    /// directory.
    /// </summary>
    public Task<DriveNode> CreateDirectoryAsync(string windowsPath, CancellationToken ct = default) => Writes.NamespaceAsync(token =>
        pool.UseAsync(async (fs, cancellation) =>
        {
            string path = await CreatePathAsync(fs, windowsPath, cancellation).ConfigureAwait(false);
            await NoPendingTreeAsync(path, cancellation).ConfigureAwait(false);
            await fs.CreateDirectoryAsync(path, cancellation).ConfigureAwait(false);
            RemoteEntry entry = await FindAsync(fs, path, cancellation).ConfigureAwait(false) ??
                throw new IOException("The new remote directory could not be verified");
            if (!entry.IsDirectory)
            {
                throw new IOException("The new remote directory changed type");
            }
            // The returned node carries the stamp seen right after creation, which later mutations
            // of this directory compare against.
            FileStamp stamp = await fs.StatAsync(path, cancellation).ConfigureAwait(false);
            return new DriveNode(entry, stamp);
        }, token), ct);

    /// <summary>
    /// Moves a node to a new Windows path as a journalled mutation; the drive root itself cannot be
    /// moved.
    /// </summary>
    public Task<DriveMutationRecord> RenameAsync(DriveNode node, string newWindowsPath, CancellationToken ct = default)
    {
        Bound(node);
        if (node.Entry.FullPath == Root)
        {
            throw new System.Security.SecurityException("The drive root cannot be renamed");
        }
        return Writes.NamespaceAsync(token =>
            pool.UseAsync(async (fs, cancellation) =>
            {
                // Passing the node's own path as `except` hides it from the collision check, so a
                // case-only rename such as "Report.txt" to "report.txt" is not blocked by itself.
                string destination = await CreatePathAsync(fs, newWindowsPath, cancellation, node.Entry.FullPath).ConfigureAwait(false);
                // The ordinal comparison still rejects a destination that is exactly the current
                // path.
                if (destination == node.Entry.FullPath)
                {
                    throw new IOException("The destination is the current path");
                }
                // Prevents moving a directory into its own subtree, e.g. "/r/a" to "/r/a/b".
                if (destination.StartsWith(node.Entry.FullPath + "/", StringComparison.Ordinal))
                {
                    throw new System.Security.SecurityException("A directory cannot be moved inside itself");
                }
                // Both the source tree and the destination are checked for pending edits, because
                // either rename would strand their cached writes.
                await NoPendingTreeAsync(node.Entry.FullPath, cancellation).ConfigureAwait(false);
                await NoPendingTreeAsync(destination, cancellation).ConfigureAwait(false);
                return await ApplyMutationAsync(
                    fs, node, destination, DriveMutationKind.Rename, Guid.NewGuid(), cancellation).ConfigureAwait(false);
            }, token), ct);
    }

    /// <summary>
    /// Deletes a node by moving it into a ".rift-trash" folder beside it, under a fresh id, so it
    /// can be restored later.
    /// </summary>
    public Task<DriveMutationRecord> TrashAsync(DriveNode node, CancellationToken ct = default)
    {
        Bound(node);
        // Any path with a ".rift-trash" component is refused, so trashed items and the trash
        // folders themselves cannot be trashed again.
        if (node.Entry.FullPath == Root || node.Entry.FullPath.Split('/').Contains(".rift-trash", StringComparer.Ordinal))
        {
            throw new System.Security.SecurityException("The drive root and recovery trash cannot be deleted");
        }
        return Writes.NamespaceAsync(token =>
            pool.UseAsync(async (fs, cancellation) =>
            {
                await NoPendingTreeAsync(node.Entry.FullPath, cancellation).ConfigureAwait(false);
                string trash = ParentOf(node.Entry.FullPath).TrimEnd('/') + "/.rift-trash";
                RemoteEntry? trashEntry = await FindAsync(fs, trash, cancellation).ConfigureAwait(false);
                // The trash folder is created on first use; an existing non-directory entry with
                // that name stops the operation.
                if (trashEntry is null)
                {
                    await fs.CreateDirectoryAsync(trash, cancellation).ConfigureAwait(false);
                }
                else if (!trashEntry.IsDirectory)
                {
                    throw new IOException("The remote recovery trash is not a directory");
                }
                // The same id names both the journal and the trash entry, which is the relation
                // `ValidateMutation` enforces for trash records.
                Guid id = Guid.NewGuid();
                return await ApplyMutationAsync(
                    fs, node, trash + "/" + id.ToString("N"), DriveMutationKind.Trash, id, cancellation).ConfigureAwait(false);
            }, token), ct);
    }

    /// <summary>
    /// Shared rename path for rename and trash: verifies the source still matches its opened stamp,
    /// journals the move as Prepared, renames, then reconciles to confirm the outcome.
    /// </summary>
    private async Task<DriveMutationRecord> ApplyMutationAsync(IRemoteFileSystem fs, DriveNode node,
        string destination, DriveMutationKind kind, Guid id, CancellationToken ct)
    {
        // Source type and stamp must equal what was seen at open, so a node replaced or edited
        // since then is never moved.
        RemoteEntry? current = await FindAsync(fs, node.Entry.FullPath, ct).ConfigureAwait(false);
        if (current is null || current.IsDirectory != node.Entry.IsDirectory ||
            await fs.StatAsync(current.FullPath, ct).ConfigureAwait(false) != node.OpenedStamp)
        {
            throw new IOException("The remote drive source changed before mutation");
        }
        // Files are hashed before the move so that reconciliation can later prove the moved
        // content is the same file.
        string? hash = current.IsDirectory ? null : await RemoteHashAsync(fs, current.FullPath, node.OpenedStamp, ct).ConfigureAwait(false);
        // The destination is checked again right before journalling, since `CreatePathAsync` ran
        // earlier and another client may have created it since.
        if (await FindAsync(fs, destination, ct).ConfigureAwait(false) is not null)
        {
            throw new IOException("The drive destination appeared; nothing was overwritten");
        }
        var record = new DriveMutationRecord(id, Writes.Peer, Root, current.FullPath, destination,
            current.IsDirectory, node.OpenedStamp, hash, kind, DriveMutationState.Prepared, 1);
        // Journalling before the rename means a crash between the two leaves a Prepared record
        // that reconciliation can resolve.
        SaveMutation(record);
        await fs.RenameAsync(record.Source, record.Target, ct).ConfigureAwait(false);
        // Reconciliation decides Applied only if the source is gone and the target matches the
        // recorded stamp and hash; any other result leaves the journal for review.
        record = await ReconcileMutationCoreAsync(fs, record, ct).ConfigureAwait(false);
        if (record.State != DriveMutationState.Applied)
        {
            throw new IOException("The drive mutation could not be confirmed; its recovery journal was retained");
        }
        return record;
    }

    /// <summary>
    /// Directories match on type and stamp only; files must also hash to the recorded value, read
    /// through `RemoteHashAsync` under the same stamp.
    /// </summary>
    private static async Task<bool> MutationMatchesAsync(IRemoteFileSystem fs, RemoteEntry? entry,
        DriveMutationRecord record, CancellationToken ct) =>
        entry is not null && entry.IsDirectory == record.Directory &&
        await fs.StatAsync(entry.FullPath, ct).ConfigureAwait(false) == record.Stamp &&
        (record.Directory || await RemoteHashAsync(fs, entry.FullPath, record.Stamp, ct).ConfigureAwait(false) == record.Hash);

    /// <summary>
    /// Derives a mutation's state from what exists remotely and always saves the result.
    /// </summary>
    private async Task<DriveMutationRecord> ReconcileMutationCoreAsync(IRemoteFileSystem fs,
        DriveMutationRecord record, CancellationToken ct)
    {
        RemoteEntry? source = await FindAsync(fs, record.Source, ct).ConfigureAwait(false);
        RemoteEntry? target = await FindAsync(fs, record.Target, ct).ConfigureAwait(false);
        // During a restore the record becomes Restored only when the trash entry is gone and the
        // original path holds matching content; otherwise it stays Restoring for another attempt.
        if (record.State == DriveMutationState.Restoring)
        {
            record = record with
            {
                State = target is null &&
                    await MutationMatchesAsync(fs, source, record, ct).ConfigureAwait(false)
                    ? DriveMutationState.Restored : DriveMutationState.Restoring
            };
        }
        else if (source is null &&
            await MutationMatchesAsync(fs, target, record, ct).ConfigureAwait(false))
        {
            // The move completed: the source is gone and the target holds the recorded content.
            record = record with { State = DriveMutationState.Applied };
        }
        else if (target is null &&
            await MutationMatchesAsync(fs, source, record, ct).ConfigureAwait(false))
        {
            // Nothing moved yet, or a restore already completed, so a Restored record keeps that
            // state and anything else returns to Prepared.
            record = record with
            {
                State = record.State == DriveMutationState.Restored ? DriveMutationState.Restored : DriveMutationState.Prepared
            };
        }
        else
        {
            // Both or neither path exists, or contents differ, so the record is flagged for review
            // instead of guessed at.
            record = record with { State = DriveMutationState.Conflict };
        }
        SaveMutation(record);
        return record;
    }

    /// <summary>
    /// Re-evaluates a saved journal by id against the live remote tree, e.g. after a crash.
    /// </summary>
    public Task<DriveMutationRecord> ReconcileMutationAsync(Guid id, CancellationToken ct = default) =>
        Writes.NamespaceAsync(token =>
            pool.UseAsync((fs, cancellation) =>
                ReconcileMutationCoreAsync(fs, LoadMutation(id), cancellation), token), ct);

    /// <summary>
    /// Moves a trashed entry back to its original path, resuming safely if an earlier restore was
    /// interrupted.
    /// </summary>
    public Task<DriveMutationRecord> RestoreTrashAsync(Guid id, CancellationToken ct = default) =>
        Writes.NamespaceAsync(async (token) =>
        {
            return await pool.UseAsync(async (fs, cancellation) =>
            {
                DriveMutationRecord record = LoadMutation(id);
                if (record.Kind != DriveMutationKind.Trash)
                {
                    throw new InvalidOperationException("This recovery record is not a trash operation");
                }
                // Reconciling first makes repeated calls idempotent: an already Restored record is
                // returned unchanged.
                record = await ReconcileMutationCoreAsync(fs, record, cancellation).ConfigureAwait(false);
                if (record.State == DriveMutationState.Restored)
                {
                    return record;
                }
                // Only a confirmed Applied trash move, or a restore that was interrupted, can be
                // reversed; Prepared or Conflict records need review first.
                if (record.State is not (DriveMutationState.Applied or DriveMutationState.Restoring))
                {
                    throw new IOException("The drive trash record needs review before restoration");
                }
                await NoPendingTreeAsync(record.Source, cancellation).ConfigureAwait(false);
                await NoPendingTreeAsync(record.Target, cancellation).ConfigureAwait(false);
                // The original path must be empty, so a restore never overwrites a file created
                // there since deletion.
                if (await FindAsync(fs, record.Source, cancellation).ConfigureAwait(false) is not null)
                {
                    throw new IOException("The original path is occupied; restoration would overwrite another file");
                }
                record = record with { State = DriveMutationState.Restoring };
                SaveMutation(record); // Recover an interrupted restore after process death.
                await fs.RenameAsync(record.Target, record.Source, cancellation).ConfigureAwait(false);
                // Reconciliation with state Restoring confirms that the content arrived at the
                // source and the trash entry is gone.
                record = await ReconcileMutationCoreAsync(fs, record, cancellation).ConfigureAwait(false);
                if (record.State != DriveMutationState.Restored)
                {
                    throw new IOException("Drive trash restoration could not be confirmed");
                }
                return record;
            }, token).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Single gate for all write features: read-only backends fail here with a clear message.
    /// </summary>
    private DriveWriteCache Writes => cache ?? throw new NotSupportedException("This drive connection is read-only");
    public bool CanWrite => cache is not null;

    /// <summary>
    /// Opens the write cache bound to `pinnedPeer` and `root` first, then builds the backend and
    /// attaches the cache.
    /// </summary>
    public static async Task<DriveBackend> OpenWritableAsync(string root, string pinnedPeer,
        Func<CancellationToken, Task<IRemoteFileSystem>> connect,
        int maximumConnections = 4,
        CancellationToken ct = default)
    {
        DriveWriteCache opened = await DriveWriteCache.OpenAsync(pinnedPeer, root, ct).ConfigureAwait(false);
        return new(root, connect, maximumConnections) { cache = opened };
    }

    /// <summary>
    /// Only Published and Closed records are finished; every other state counts as pending and
    /// blocks conflicting operations.
    /// </summary>
    private static bool Pending(DriveWriteRecord record) => record.State is not (DriveWriteState.Published or DriveWriteState.Closed);

    /// <summary>
    /// Stricter per-path form of `NoPendingTreeAsync`, used when staging a new edit for exactly
    /// `remote`.
    /// </summary>
    private async Task NoPendingAsync(string remote, CancellationToken ct)
    {
        DriveWriteRecord? pending = (await Writes.RecoverAsync(ct).ConfigureAwait(false)).FirstOrDefault(r => r.RemotePath == remote && Pending(r));
        if (pending is not null)
        {
            throw new DriveConflictException(pending.Id, "A cached edit already exists for this path; review or recover it first");
        }
    }

    /// <summary>
    /// Returns the parent of a slash-separated path: "/a" gives "/" and "/a/b" gives "/a".
    /// </summary>
    private static string ParentOf(string path) => path.LastIndexOf('/') == 0 ? "/" : path[..path.LastIndexOf('/')];
    /// <summary>
    /// Finds an entry by listing its parent and matching the exact name, rejecting symlinks and
    /// entries whose full path differs from `path`.
    /// </summary>
    private static async Task<RemoteEntry?> FindAsync(IRemoteFileSystem fs, string path, CancellationToken ct)
    {
        string name = path[(path.LastIndexOf('/') + 1)..];
        // `SingleOrDefault` throws if a listing holds two entries with the same name, so an
        // ambiguous listing is never acted on.
        RemoteEntry? entry = (await fs.ListAsync(ParentOf(path), ct).ConfigureAwait(false)).SingleOrDefault(e => e.Name == name);
        if (entry is not null && (entry.FullPath != path || entry.IsSymlink))
        {
            throw new System.Security.SecurityException("Drive mutation encountered a link or invalid remote entry");
        }
        return entry;
    }
    /// <summary>
    /// Builds the remote path for a new entry and fails if the name is the root, a reserved
    /// "~rift-" alias, or already taken in its parent.
    /// </summary>
    private async Task<string> CreatePathAsync(IRemoteFileSystem fs, string windowsPath, CancellationToken ct, string? except = null)
    {
        var names = DrivePaths.Components(windowsPath);
        if (names.Count == 0 || names[^1].StartsWith(DrivePaths.AliasPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new System.Security.SecurityException("The drive root and reserved aliases cannot be created");
        }
        // Rebuilds the parent as a Windows path so it resolves through the same `DrivePaths` rules
        // as opened nodes; one component gives "\\".
        string parentPath = names.Count == 1 ? "\\" : "\\" + string.Join('\\', names.Take(names.Count - 1));
        RemoteEntry parent = await DrivePaths.ResolveAsync(fs, Root, parentPath, ct).ConfigureAwait(false);
        if (!parent.IsDirectory)
        {
            throw new DirectoryNotFoundException();
        }
        // `except` removes the node being renamed from the listing so it does not collide with its
        // own new name.
        RemoteEntry[] live = (await fs.ListAsync(parent.FullPath, ct).ConfigureAwait(false)).Where(e => e.FullPath != except).ToArray();
        // Collisions are checked case-insensitively against both raw remote names and mapped
        // Windows names, so two remote names cannot end up behind one Windows name.
        if (live.Any(e => e.Name.Equals(names[^1], StringComparison.OrdinalIgnoreCase)) ||
            DrivePaths.MapDirectory(parent.FullPath, live).Any(e => e.WindowsName.Equals(names[^1], StringComparison.OrdinalIgnoreCase)))
        {
            throw new IOException("The drive destination already exists; nothing was overwritten");
        }
        // The result is normalized so it compares ordinally with paths stored in records and
        // journals.
        return Paths.Remote(parent.FullPath.TrimEnd('/') + "/" + names[^1]);
    }

    /// <summary>
    /// Hashes exactly `length` bytes from the stream's current position with SHA-256 and returns
    /// uppercase hex.
    /// </summary>
    private static async Task<string> HashAsync(Stream stream, long length, bool requireEnd, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(256 * 1024);
        try
        {
            while (length > 0)
            {
                // Each read is capped at the remaining length, so the digest never covers bytes
                // past `length`.
                int n = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)), ct).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException("The drive file changed during hashing");
                hash.AppendData(buffer, 0, n);
                length -= n;
            }
            // With `requireEnd`, one extra byte must not exist, which proves the stream is exactly
            // `length` long; prefix hashing passes false.
            if (requireEnd && await stream.ReadAsync(buffer.AsMemory(0, 1), ct).ConfigureAwait(false) != 0)
            {
                throw new IOException("The drive file grew during hashing");
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        finally
        {
            // The pooled buffer is cleared on return so file content does not linger in shared
            // memory.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    /// <summary>
    /// Requires `bytes` plus 16 MiB of headroom to be free on the volume holding the data root; for
    /// 100 MiB that means at least 116 MiB free.
    /// </summary>
    private static void Capacity(long bytes)
    {
        if (bytes < 0 || new DriveInfo(Path.GetPathRoot(Paths.DataRoot)!).AvailableFreeSpace < checked(bytes + 16L * 1024 * 1024))
        {
            throw new IOException("Insufficient space for the drive write cache");
        }
    }

    /// <summary>
    /// Starts a cached edit for a new file: the path must be free and unclaimed, and the record has
    /// no base stamp, which later marks it as a create.
    /// </summary>
    public Task<DriveWriteRecord> StageNewAsync(string windowsPath, CancellationToken ct = default) => Writes.NamespaceAsync(token =>
        pool.UseAsync(async (fs, cancellation) =>
        {
            string path = await CreatePathAsync(fs, windowsPath, cancellation).ConfigureAwait(false);
            await NoPendingAsync(path, cancellation).ConfigureAwait(false);
            return await Writes.BeginAsync(path, null, cancellation).ConfigureAwait(false);
        }, token), ct);

    /// <summary>
    /// Starts a cached edit of an existing file by snapshotting it locally, or with `truncate`, by
    /// recording only its hash as the base.
    /// </summary>
    public Task<DriveWriteRecord> StageExistingAsync(DriveNode node, bool truncate = false, CancellationToken ct = default)
    {
        Bound(node);
        if (node.Entry.IsDirectory)
        {
            throw new IOException("Directories cannot be staged as writable files");
        }
        return Writes.NamespaceAsync(async (token) =>
            await pool.UseAsync(async (fs, cancellation) =>
            {
                await NoPendingAsync(node.Entry.FullPath, cancellation).ConfigureAwait(false);
                // The remote stamp must still equal the one seen at open, otherwise the base of
                // the edit would already be stale.
                if (await fs.StatAsync(node.Entry.FullPath, cancellation).ConfigureAwait(false) != node.OpenedStamp)
                {
                    throw new IOException("The remote file changed before it was opened for editing");
                }
                // Truncation needs no copy space, yet it still requires the 16 MiB headroom.
                Capacity(truncate ? 0 : node.OpenedStamp.Size);
                DriveWriteRecord created = await Writes.BeginAsync(node.Entry.FullPath, node.OpenedStamp, cancellation).ConfigureAwait(false);
                return await Writes.WithRecordAsync(created.Id, async (current, save, inner) =>
                {
                    string path = Writes.ContentPath(current.Id);
                    Paths.NoReparse(path);
                    string hash;
                    // `CreateNew` refuses an existing content file, so a snapshot never overwrites
                    // earlier cached data.
                    await using (FileStream output = new(path, FileMode.CreateNew, FileAccess.ReadWrite,
                        FileShare.None, 256 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
                    {
                        if (truncate)
                        {
                            // Truncation keeps only the hash of the original as the base, so
                            // publishing can still detect remote changes since open.
                            hash = await RemoteHashAsync(fs, current.RemotePath, node.OpenedStamp, inner).ConfigureAwait(false);
                        }
                        else
                        {
                            await using (Stream source = await fs.OpenReadAsync(current.RemotePath, inner).ConfigureAwait(false))
                            {
                                await CopySnapshotAsync(source, output, node.OpenedStamp.Size, inner).ConfigureAwait(false);
                            }
                            // The snapshot must be exactly the opened size; `CopySnapshotAsync`
                            // also rejects a source that is longer.
                            if (output.Length != node.OpenedStamp.Size)
                            {
                                throw new IOException("The remote file changed while staging");
                            }
                            output.Position = 0;
                            hash = await HashAsync(output, output.Length, true, inner).ConfigureAwait(false);
                            // Hashing the remote again and comparing proves the remote did not
                            // change during the copy, since `RemoteHashAsync` also rechecks the
                            // stamp.
                            if (await RemoteHashAsync(fs, current.RemotePath, node.OpenedStamp, inner).ConfigureAwait(false) != hash)
                            {
                                throw new IOException("The remote snapshot failed verification");
                            }
                        }
                        output.Flush(true);
                    }
                    // A full snapshot starts Clean and a truncation starts Dirty with length 0,
                    // because only the truncation already differs from the remote file.
                    DriveWriteRecord staged = current with
                    {
                        BaseHash = hash,
                        State = truncate ? DriveWriteState.Dirty : DriveWriteState.Clean,
                        Length = truncate ? 0 : node.OpenedStamp.Size
                    };
                    save(staged);
                    return staged;
                }, cancellation).ConfigureAwait(false);
            }, token).ConfigureAwait(false), ct);
    }

    /// <summary>
    /// Writes, reads, length changes and record lookups go straight to the write cache; they touch
    /// only local data and take no remote connection.
    /// </summary>
    public Task<int> WriteAsync(Guid id, long offset, ReadOnlyMemory<byte> bytes, CancellationToken ct = default) =>
        Writes.WriteAsync(id, offset, bytes, ct);

    public Task<int> ReadStagedAsync(Guid id, long offset, Memory<byte> bytes, CancellationToken ct = default) =>
        Writes.ReadAsync(id, offset, bytes, ct);
    public Task<DriveWriteRecord> SetLengthAsync(Guid id, long length, CancellationToken ct = default) =>
        Writes.SetLengthAsync(id, length, ct);
    public Task<DriveWriteRecord> WriteRecordAsync(Guid id, CancellationToken ct = default) => Writes.ReadRecordAsync(id, ct);

    /// <summary>
    /// Runs the recovery scan on the thread pool and keeps only records that are not finished.
    /// </summary>
    public Task<IReadOnlyList<DriveWriteRecord>> PendingWritesAsync(CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<DriveWriteRecord>>(async () => (await Writes.RecoverAsync(ct).ConfigureAwait(false)).Where(Pending).ToArray(), ct);

    /// <summary>
    /// Publishes a cached edit: uploads to an incoming file, moves the original to a backup,
    /// renames the incoming file into place and verifies the hash at every step, saving state
    /// before each remote change.
    /// </summary>
    public Task<DriveWriteRecord> FlushAsync(Guid id, CancellationToken ct = default) =>
        Writes.NamespaceAsync(token => Writes.WithRecordAsync(id, (record, save, inner) =>
            pool.UseAsync(async (fs, cancellation) =>
            {
                // A Clean edit matches the remote base, so there is nothing to upload.
                if (record.State == DriveWriteState.Clean)
                {
                    return record;
                }
                if (record.State is DriveWriteState.Preparing or DriveWriteState.Conflict or DriveWriteState.Closed)
                {
                    throw new DriveConflictException(id, "The cached edit needs review before publication");
                }
                // Finishes or flags an earlier interrupted publication before starting a new one,
                // so an in-flight record is never uploaded twice blindly.
                record = await ReconcileCoreAsync(fs, record, save, cancellation).ConfigureAwait(false);
                if (record.State == DriveWriteState.Published)
                {
                    return record;
                }
                if (record.State == DriveWriteState.Conflict)
                {
                    throw new DriveConflictException(id, "A remote conflict was preserved for review");
                }
                string path = Writes.ContentPath(id);
                Paths.NoReparse(path);
                FileStream source = new(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 256 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                try
                {
                    // The hash is taken from the local content as it is now; `requireEnd` ensures
                    // it covers the whole file.
                    string uploadHash = await HashAsync(source, source.Length, true, cancellation).ConfigureAwait(false);
                    // A record that was already sealed by an earlier attempt must still have the
                    // same length and hash, so content cannot change between attempts.
                    if (record.UploadHash is not null && (record.Length != source.Length || record.UploadHash != uploadHash))
                    {
                        throw new System.Security.SecurityException("Sealed drive content changed; publication was refused");
                    }
                    record = record with
                    {
                        State = DriveWriteState.Uploading,
                        Length = source.Length,
                        UploadHash = uploadHash,
                        Incoming = DriveWriteCache.IncomingPath(record),
                        Backup = record.BaseStamp is null ? null : DriveWriteCache.BackupPath(record)
                    };
                    // Persists the upload hash and the incoming and backup paths before any remote
                    // write, so recovery knows exactly what to look for.
                    save(record); // The client-side proof is now immutable before remote writes.

                    // An existing incoming file is treated as a partial upload from an earlier
                    // attempt.
                    RemoteEntry? incoming = await FindAsync(fs, record.Incoming!, cancellation).ConfigureAwait(false);
                    long offset = 0;
                    if (incoming is not null)
                    {
                        if (incoming.IsDirectory)
                        {
                            throw new System.Security.SecurityException("The incoming drive file changed type");
                        }
                        FileStamp incomingStamp = await fs.StatAsync(record.Incoming!, cancellation).ConfigureAwait(false);
                        // A partial upload longer than the local content cannot be a prefix of it.
                        if (incomingStamp.Size > record.Length)
                        {
                            throw new IOException("The incoming drive file exceeds its verified source");
                        }
                        source.Position = 0;
                        // Resumes only if the remote partial file hashes the same as the local
                        // prefix: with 10 MB local and 4 MB uploaded, the first 4 MB are compared
                        // and writing continues at offset 4 MB.
                        if (await HashAsync(source, incomingStamp.Size, false, cancellation).ConfigureAwait(false) != await RemoteHashAsync(fs, record.Incoming!, incomingStamp, cancellation).ConfigureAwait(false))
                        {
                            throw new IOException("Drive resume prefix does not match; cached edits were preserved");
                        }
                        offset = incomingStamp.Size;
                    }
                    source.Position = offset;
                    // The boolean asks `OpenWriteAsync` for the resume mode whenever an incoming
                    // file already exists.
                    Stream target = await fs.OpenWriteAsync(record.Incoming!, incoming is not null, cancellation).ConfigureAwait(false);
                    try
                    {
                        if (offset > 0)
                        {
                            if (!target.CanSeek) throw new NotSupportedException("The server cannot resume this drive write");
                            // Resuming needs a seekable remote stream to position the write at the
                            // verified offset.
                            target.Position = offset;
                        }
                        await source.CopyToAsync(target, 256 * 1024, cancellation).ConfigureAwait(false);
                        await target.FlushAsync(cancellation).ConfigureAwait(false);
                    }
                    finally
                    {
                        await target.DisposeAsync();
                    }
                    FileStamp writtenStamp = await fs.StatAsync(record.Incoming!, cancellation).ConfigureAwait(false);
                    // The full incoming file must now equal the local content in size and hash
                    // before it can replace anything.
                    if (writtenStamp.Size != record.Length || await RemoteHashAsync(fs, record.Incoming!, writtenStamp, cancellation).ConfigureAwait(false) != uploadHash)
                    {
                        throw new IOException("Incoming drive integrity verification failed");
                    }
                    RemoteEntry? liveNow = await FindAsync(fs, record.RemotePath, cancellation).ConfigureAwait(false);
                    // A create must not replace a file someone else made meanwhile; `Conflict`
                    // saves the state and throws, keeping both versions.
                    if (record.BaseStamp is null && liveNow is not null)
                    {
                        await Conflict(fs, record, save, "Another file appeared at the new destination; both versions were preserved").ConfigureAwait(false);
                        return record;
                    }
                    if (record.BaseStamp is not null)
                    {
                        // An update proceeds only if the live file is still the exact base this
                        // edit started from, by stamp and by hash.
                        if (liveNow is null || liveNow.IsDirectory ||
                            await fs.StatAsync(record.RemotePath, cancellation).ConfigureAwait(false) != record.BaseStamp ||
                            await RemoteHashAsync(fs, record.RemotePath, record.BaseStamp, cancellation).ConfigureAwait(false) != record.BaseHash)
                        {
                            await Conflict(fs, record, save, "The remote file changed during editing; both versions were preserved").ConfigureAwait(false);
                            return record;
                        }
                        // An existing backup path is never overwritten, so earlier recovery data
                        // stays intact.
                        if (await FindAsync(fs, record.Backup!, cancellation).ConfigureAwait(false) is not null)
                        {
                            await Conflict(fs, record, save, "A recovery backup already exists; review it before retrying").ConfigureAwait(false);
                            return record;
                        }
                        cancellation.ThrowIfCancellationRequested();
                        // The original moves aside before the new content takes its name; the
                        // BackupMoved state saved next lets recovery put it back.
                        await fs.RenameAsync(record.RemotePath, record.Backup!, cancellation).ConfigureAwait(false);
                        record = record with { State = DriveWriteState.BackupMoved };
                        save(record);
                        // Re-hashing the backup confirms that the moved file is the base version
                        // and not a replacement that arrived during the rename.
                        if (await RemoteHashAsync(fs, record.Backup!, record.BaseStamp!, cancellation).ConfigureAwait(false) != record.BaseHash)
                        {
                            await Conflict(fs, record, save, "The remote version changed during backup; the backup and local edit were preserved").ConfigureAwait(false);
                            return record;
                        }
                    }
                    // Publishing is saved before the final rename so a crash here is resolved by
                    // reconciliation instead of being left ambiguous.
                    record = record with { State = DriveWriteState.Publishing };
                    save(record);
                    cancellation.ThrowIfCancellationRequested();
                    await fs.RenameAsync(record.Incoming!, record.RemotePath, cancellation).ConfigureAwait(false);
                    // The published file is verified under its final name; a mismatch is flagged
                    // as a conflict and the backup is left in place.
                    FileStamp finalStamp = await fs.StatAsync(record.RemotePath, cancellation).ConfigureAwait(false);
                    if (finalStamp.Size != record.Length || await RemoteHashAsync(fs, record.RemotePath, finalStamp, cancellation).ConfigureAwait(false) != uploadHash)
                    {
                        await Conflict(fs, record, save, "The published file could not be verified; all recovery data was preserved").ConfigureAwait(false);
                        return record;
                    }
                    record = record with { State = DriveWriteState.Published };
                    save(record);
                    return record;
                }
                finally
                {
                        await source.DisposeAsync();
                }
            }, inner), token), ct);

    /// <summary>
    /// Resolves an interrupted publication for `id` using the same logic `FlushAsync` runs first.
    /// </summary>
    public Task<DriveWriteRecord> ReconcileAsync(Guid id, CancellationToken ct = default) =>
        Writes.NamespaceAsync(token => Writes.WithRecordAsync(id, (record, save, inner) =>
            pool.UseAsync((fs, cancellation) => ReconcileCoreAsync(fs, record, save, cancellation), inner), token), ct);

    /// <summary>
    /// Examines in-flight publications only and turns them into Published or Conflict from what the
    /// remote holds; settled or never-uploaded records are returned as they are.
    /// </summary>
    private static async Task<DriveWriteRecord> ReconcileCoreAsync(IRemoteFileSystem fs,
        DriveWriteRecord record, Action<DriveWriteRecord> save, CancellationToken ct)
    {
        if (record.State is DriveWriteState.Preparing or DriveWriteState.Clean or
            DriveWriteState.Dirty or DriveWriteState.Published or DriveWriteState.Conflict or DriveWriteState.Closed)
        {
            return record;
        }
        // Without a sealed upload hash and incoming path nothing was written remotely yet, so
        // there is nothing to reconcile.
        if (record.Incoming is null || record.UploadHash is null)
        {
            return record;
        }
        RemoteEntry? target = await FindAsync(fs, record.RemotePath, ct).ConfigureAwait(false);
        RemoteEntry? incoming = await FindAsync(fs, record.Incoming, ct).ConfigureAwait(false);
        RemoteEntry? backup = record.Backup is null ? null : await FindAsync(fs, record.Backup, ct).ConfigureAwait(false);

        // The incoming file being gone while the target exists suggests the final rename happened;
        // the target is then checked against the sealed upload.
        if (target is not null && incoming is null && record.State is DriveWriteState.Publishing or DriveWriteState.Uploading or DriveWriteState.BackupMoved)
        {
            FileStamp stamp = await fs.StatAsync(record.RemotePath, ct).ConfigureAwait(false);
            // For an update, the backup must still hold the exact base by stamp and hash; a create
            // has no original to account for.
            bool sameOriginal = record.BaseStamp is null ||
                (backup is not null && !backup.IsDirectory &&
                await fs.StatAsync(record.Backup!, ct).ConfigureAwait(false) == record.BaseStamp &&
                await RemoteHashAsync(fs, record.Backup!, record.BaseStamp, ct).ConfigureAwait(false) == record.BaseHash);
            // Published is recorded only when the target's size and hash equal the sealed upload
            // and the original is safe.
            if (!target.IsDirectory && sameOriginal && stamp.Size == record.Length &&
                await RemoteHashAsync(fs, record.RemotePath, stamp, ct).ConfigureAwait(false) == record.UploadHash)
            {
                record = record with { State = DriveWriteState.Published };
                save(record);
                return record;
            }
        }
        // Any backup left over here means the publication did not verifiably complete, so the
        // record always ends in Conflict.
        if (backup is not null)
        {
            // Restore only when the old original is still present and the
            // published target did not already take the old path.
            bool canRestore = target is null && !backup.IsDirectory &&
                record.BaseStamp is not null && await fs.StatAsync(record.Backup!, ct).ConfigureAwait(false) == record.BaseStamp &&
                await RemoteHashAsync(fs, record.Backup!, record.BaseStamp, ct).ConfigureAwait(false) == record.BaseHash;
            if (canRestore)
            {
                // The backup returns under the original name only after the checks above, so no
                // newer file is replaced.
                await fs.RenameAsync(record.Backup!, record.RemotePath, ct).ConfigureAwait(false);
            }
            record = record with { State = DriveWriteState.Conflict };
            save(record);
            return record;
        }
        // In-flight records without a backup and without a verified target are flagged for review
        // rather than retried automatically.
        if (record.State is DriveWriteState.Publishing or DriveWriteState.Uploading or
            DriveWriteState.BackupMoved)
        {
            record = record with { State = DriveWriteState.Conflict };
            save(record);
        }
        return record;
    }

    /// <summary>
    /// Copies a cached edit into a new cached edit for another path, leaving the original record
    /// untouched and returning the record of the copy.
    /// </summary>
    public Task<DriveWriteRecord> SaveAsAsync(Guid id, string newWindowsPath, CancellationToken ct = default) =>
        Writes.NamespaceAsync(async (token) =>
            await pool.UseAsync(async (fs, cancellation) =>
            {
                string destination = await CreatePathAsync(fs, newWindowsPath, cancellation).ConfigureAwait(false);
                await NoPendingAsync(destination, cancellation).ConfigureAwait(false);
                return await Writes.WithRecordAsync(id, async (record, _, inner) =>
                {
                    // Preparing records may hold incomplete snapshots and Closed records are
                    // discarded, so neither can be copied.
                    if (record.State is DriveWriteState.Preparing or DriveWriteState.Closed)
                    {
                        throw new IOException("The local edit is not available for recovery");
                    }
                    string path = Writes.ContentPath(id);
                    Paths.NoReparse(path);
                    await using FileStream sealedSource = new(path, FileMode.Open, FileAccess.Read,
                        FileShare.Read, 256 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    Capacity(sealedSource.Length);
                    // A sealed edit must still hash to its sealed value, so a copy never carries
                    // altered content under the old proof.
                    if (record.UploadHash is not null && await HashAsync(sealedSource, sealedSource.Length, true, inner).ConfigureAwait(false) != record.UploadHash)
                    {
                        throw new System.Security.SecurityException("The sealed local edit changed; recovery was refused");
                    }
                    sealedSource.Position = 0;
                    // The copy is a create: it has no base stamp, so publishing it refuses to
                    // replace an existing file.
                    DriveWriteRecord copy = await Writes.BeginAsync(destination, null, inner).ConfigureAwait(false);
                    return await Writes.WithRecordAsync(copy.Id, async (item, save, cancellationToken) =>
                    {
                        // Preparing is saved before any bytes are copied, so an interrupted copy
                        // is marked as incomplete.
                        item = item with { State = DriveWriteState.Preparing };
                        save(item);
                        // `FileMode.Open` means this code depends on the content file of the new
                        // record already existing.
                        await using (FileStream target = new(Writes.ContentPath(item.Id), FileMode.Open, FileAccess.Write,
                            FileShare.None, 256 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
                        {
                            await CopySnapshotAsync(sealedSource, target, sealedSource.Length, cancellationToken).ConfigureAwait(false);
                            target.Flush(true);
                            // The copy becomes Dirty with its real length, ready for `FlushAsync`.
                            item = item with { Length = target.Length, State = DriveWriteState.Dirty };
                        }
                        save(item);
                        return item;
                    }, inner).ConfigureAwait(false);
                }, cancellation).ConfigureAwait(false);
            }, token).ConfigureAwait(false), ct);

    /// <summary>
    /// Abandons a cached edit in favour of the remote version and closes the record; the caller
    /// must pass `acknowledged` as true.
    /// </summary>
    public Task<DriveWriteRecord> KeepRemoteAsync(Guid id, bool acknowledged, CancellationToken ct = default)
    {
        if (!acknowledged)
        {
            throw new InvalidOperationException("Keeping the remote version requires an explicit choice");
        }
        return Writes.NamespaceAsync(async (token) =>
            await Writes.WithRecordAsync(id, (record, save, inner) =>
                pool.UseAsync(async (fs, cancellation) =>
                {
                    if (record.State == DriveWriteState.Preparing)
                    {
                        throw new IOException("The incomplete snapshot needs recovery review");
                    }
                    // A Published edit is already the remote version, so the record is returned
                    // without closing it.
                    if (record.State == DriveWriteState.Published)
                    {
                        return record;
                    }
                    RemoteEntry? current = await FindAsync(fs, record.RemotePath, cancellation).ConfigureAwait(false);
                    // If an update's original was moved aside and its name is now empty, the
                    // backup is renamed back only when it still hashes to the base.
                    if (record.BaseStamp is not null && current is null)
                    {
                        if (record.Backup is null || await RemoteHashAsync(fs, record.Backup, record.BaseStamp, cancellation).ConfigureAwait(false) != record.BaseHash)
                        {
                            throw new IOException("The old remote version cannot be restored automatically; all recovery data was preserved");
                        }
                        await fs.RenameAsync(record.Backup, record.RemotePath, cancellation).ConfigureAwait(false);
                    }
                    // Closed removes the record from the pending set, so the path can be edited or
                    // renamed again.
                    record = record with { State = DriveWriteState.Closed };
                    save(record);
                    return record;
                }, inner), token), ct);
    }

    /// <summary>
    /// Saves the Conflict state and then always throws `DriveConflictException`, so the caller's
    /// work stops with the record already preserved.
    /// </summary>
    private static async Task Conflict(IRemoteFileSystem fs, DriveWriteRecord record,
        Action<DriveWriteRecord> save, string message)
    {
        record = record with { State = DriveWriteState.Conflict };
        save(record);
        await Task.CompletedTask;
        throw new DriveConflictException(record.Id, message);
    }

    /// <summary>
    /// Copies exactly `length` bytes and then requires the source to be at its end, rejecting
    /// sources that shrank or grew during the copy.
    /// </summary>
    private static async Task CopySnapshotAsync(Stream source, Stream destination, long length, CancellationToken ct)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(256 * 1024);
        try
        {
            while (length > 0)
            {
                int n = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)), ct).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException("The drive source ended during staging");
                await destination.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                length -= n;
            }
            if (await source.ReadAsync(buffer.AsMemory(0, 1), ct).ConfigureAwait(false) != 0)
            {
                throw new IOException("The drive source grew during staging");
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }
    /// <summary>
    /// Hashes a remote file only while it still matches `expected`: the entry must be a plain file
    /// with that stamp both before and after reading, so the hash always belongs to that version.
    /// </summary>
    private static async Task<string> RemoteHashAsync(IRemoteFileSystem fs, string path, FileStamp expected, CancellationToken ct)
    {
        RemoteEntry? entry = await FindAsync(fs, path, ct).ConfigureAwait(false);
        if (entry is null || entry.IsDirectory || await fs.StatAsync(path, ct).ConfigureAwait(false) != expected)
        {
            throw new IOException("The remote drive file changed");
        }
        await using Stream stream = await fs.OpenReadAsync(path, ct).ConfigureAwait(false);
        string hash = await HashAsync(stream, expected.Size, true, ct).ConfigureAwait(false);
        if (await fs.StatAsync(path, ct).ConfigureAwait(false) != expected)
        {
            throw new IOException("The remote drive file changed during verification");
        }
        return hash;
    }
}
