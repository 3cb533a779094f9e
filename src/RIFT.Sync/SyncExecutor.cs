/*
 * Carries out a previewed sync plan in two phases: first it re-checks each action against its
 * preview stamps, enqueues uploads and downloads on the transfer engine and performs deletions at
 * once; then it runs the engine and publishes finished transfers. Existing files are replaced
 * through a temporary sibling and a backup. A JSON mutation record is written before each
 * replacement and marked Completed afterwards, and RecoverAsync reads these records later. The
 * baseline manifest is edited in memory and saved at the end, or when a cancel stops the run.
 */
using RIFT.Core;
using RIFT.Security;
using RIFT.TransferEngine;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace RIFT.Sync;

public sealed class SyncExecutor(TransferEngine.TransferEngine engine, IRemoteFileSystem fs, Guid profileId, string journalRoot, string peerIdentity = "")
{
    /// <summary>
    /// Shared by all instances and keyed case-insensitively by the full journal path, so executors
    /// that use the same journal folder never apply plans at the same time. Entries are never
    /// removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    public async Task<SyncResult> ApplyAsync(
        IReadOnlyList<SyncItem> plan,
        string localRoot,
        string remoteRoot,
        SyncExecutionOptions options,
        SyncManifestStore manifestStore,
        CancellationToken ct = default)
    {
        // GetFullPath makes relative and absolute spellings of one folder map to the same
        // semaphore.
        var gate = Gates.GetOrAdd(Path.GetFullPath(journalRoot), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try { return await ApplyCoreAsync(plan, localRoot, remoteRoot, options, manifestStore, ct); }
        finally { gate.Release(); }
    }

    private async Task<SyncResult> ApplyCoreAsync(
        IReadOnlyList<SyncItem> plan,
        string localRoot,
        string remoteRoot,
        SyncExecutionOptions options,
        SyncManifestStore manifestStore,
        CancellationToken ct)
    {
        Paths.NoReparse(localRoot);
        remoteRoot = Paths.Remote(remoteRoot);
        // Conflicts and Keep items are not executed; conflicts are still counted in the result
        // from the full plan.
        var actions = plan.Where(x => !x.Conflict && x.Kind != SyncAction.Keep).ToArray();
        // The whole plan is refused before anything runs if it holds any deletion without mirror
        // approval, or any deletion in automatic mode.
        if (actions.Any(x => x.Kind is SyncAction.DeleteLocal or SyncAction.DeleteRemote) && (!options.MirrorApproved || options.Automatic))
            throw new InvalidOperationException(TextCatalog.T("Mirror silme işlemleri ayrıca ve açıkça onaylanmalı; otomatik modda çalışmaz."));
        if (actions.Any(x => SyncPlanner.Sensitive(x.RelativePath)) && (!options.SensitiveApproved || options.Automatic))
            throw new InvalidOperationException(TextCatalog.T("Hassas dosyalar otomatik veya onaysız senkronize edilemez."));
        if (options.Automatic)
        {
            // Uploads count the local size and every other kind counts the remote size, with a
            // missing stamp counting 0. For example, an 800-byte upload plus a 300-byte remote
            // deletion gives 1100.
            long totalBytes = actions.Sum(x => x.Kind == SyncAction.Upload ? x.Local?.Size ?? 0 : x.Remote?.Size ?? 0);
            // Exceeding either the item limit or the byte limit stops the whole run before any
            // action.
            if (actions.Length > options.AutomaticChangeLimit || totalBytes > options.AutomaticByteLimit)
                throw new InvalidOperationException(TextCatalog.T("Olağan dışı toplu değişiklikler algılandı; otomatik senkronizasyon duraklatıldı."));
        }

        // Deletions and publications edit this dictionary directly, and it is written back by the
        // final Save or before a cancel is thrown.
        var manifest = manifestStore.Read().Entries;
        var queued = new List<(SyncItem Item, TransferJob Job, string Local, string Remote)>();
        int done = 0;
        int failed = 0;
        int cancelled = 0;
        var messages = new List<string>();

        // A failed item is counted and reported without stopping the loop. Only cancellation
        // escapes.
        foreach (var item in actions)
        {
            // A cancel keeps the deletions already made in the saved baseline.
            if (ct.IsCancellationRequested) manifestStore.Save(manifest);
            ct.ThrowIfCancellationRequested();
            try
            {
                var (local, remote) = Resolve(localRoot, remoteRoot, item.RelativePath);
                if (item.Kind == SyncAction.Upload)
                {
                    // A null preview stamp means there was no local file to upload. Stamp throws
                    // if the file has since vanished, and that is counted as a failure.
                    if (item.Local is null || Stamp(local) != item.Local) throw new IOException(TextCatalog.T("Önizlemeden sonra yerel kaynak değişti."));
                    await EnsureParents(remote, ct);
                    // Parent folders are created before this check, so they remain even if the
                    // check then fails.
                    if (item.Remote is not null && await fs.StatAsync(remote, ct) != item.Remote) throw new IOException(TextCatalog.T("Önizlemeden sonra uzak hedef değişti."));
                    // New files go straight to their final path. Existing ones go to a unique
                    // sibling that PublishRemote later swaps in.
                    string temp = item.Remote is null ? remote : remote + ".riftsync-" + Guid.NewGuid().ToString("N");
                    queued.Add((item, engine.Enqueue(profileId, TransferDirection.Upload, local, temp, true, item.Local), local, remote));
                    continue;
                }
                if (item.Kind == SyncAction.Download)
                {
                    if (item.Remote is null || await fs.StatAsync(remote, ct) != item.Remote) throw new IOException(TextCatalog.T("Önizlemeden sonra uzak kaynak değişti."));
                    if (item.Local is not null && Stamp(local) != item.Local) throw new IOException(TextCatalog.T("Önizlemeden sonra yerel hedef değişti."));
                    Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                    Paths.NoReparse(local);
                    // Same scheme as uploads: a temp sibling only when a local file already
                    // exists.
                    string temp = item.Local is null ? local : local + ".riftsync-" + Guid.NewGuid().ToString("N");
                    queued.Add((item, engine.Enqueue(profileId, TransferDirection.Download, remote, temp, true, item.Remote), local, remote));
                    continue;
                }
                if (item.Kind == SyncAction.DeleteRemote)
                {
                    if (item.Remote is null || await fs.StatAsync(remote, ct) != item.Remote) throw new IOException(TextCatalog.T("Silinecek uzak dosya önizlemeden sonra değişti."));
                    await TrashRemote(remote, ct);
                    manifest.Remove(item.RelativePath);
                    done++;
                    continue;
                }
                if (item.Kind == SyncAction.DeleteLocal && (item.Local is null || Stamp(local) != item.Local))
                    throw new IOException(TextCatalog.T("Silinecek yerel dosya önizlemeden sonra değişti."));
                // Any other kind that reaches here is left untouched and is not counted.
                if (item.Kind == SyncAction.DeleteLocal) { TrashLocal(local); manifest.Remove(item.RelativePath); done++; }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                messages.Add($"{item.RelativePath}: {ex.Message}");
            }
        }

        // RunAsync receives no token, so a cancellation request reaches the queued jobs only
        // through this registration.
        using var cancelRegistration = ct.Register(() => engine.CancelMany(queued.Select(x => x.Job)));
        await engine.RunAsync(default, false, false);
        if (ct.IsCancellationRequested) manifestStore.Save(manifest);
        ct.ThrowIfCancellationRequested();
        foreach (var item in queued)
        {
            // Cancelled and paused jobs are reported separately from failures.
            if (item.Job.State is TransferState.Cancelled or TransferState.Paused) { cancelled++; continue; }
            if (item.Job.State != TransferState.Completed) { failed++; messages.Add($"{item.Item.RelativePath}: {item.Job.Error}"); continue; }
            try
            {
                // Only replacements need publishing. New files were already written to their final
                // path.
                if (item.Item.Kind == SyncAction.Upload && item.Item.Remote is not null)
                    await PublishRemote(item.Job.Destination, item.Remote, item.Item.Remote, item.Job.PublicationHash, item.Job.Size, ct);
                else if (item.Item.Kind == SyncAction.Download && item.Item.Local is not null)
                    PublishLocal(item.Job.Destination, item.Local, item.Item.Local, item.Job.PublicationHash, item.Job.Size);
                var localResult = Stamp(item.Local);
                var remoteResult = await fs.StatAsync(item.Remote, ct);
                // A baseline is recorded only if the source side still matches the job's size and
                // source time. For an upload of 100 bytes modified at T, the local stamp must
                // still read (100, T). Otherwise the item still counts as done but keeps its old
                // baseline.
                if ((item.Item.Kind == SyncAction.Upload ? localResult : remoteResult) == new FileStamp(item.Job.Size, item.Job.SourceModifiedUtc))
                    manifest[item.Item.RelativePath] = new SyncBaselineEntry(localResult, remoteResult, item.Job.PublicationHash);
                done++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { failed++; messages.Add($"{item.Item.RelativePath}: {ex.Message}"); }
        }
        manifestStore.Save(manifest);
        // Counts are done, conflicts, failed and cancelled, in that order, followed by the
        // per-item messages.
        return new SyncResult(done, plan.Count(x => x.Conflict), failed, cancelled, messages);
    }

    /// <summary>
    /// The relative path must be non-blank, use only '/', and not start with '/'. Each segment goes
    /// through Paths.Leaf. For example, "docs/a.txt" under "/srv" gives the remote path
    /// "/srv/docs/a.txt" and a local path below the full local root.
    /// </summary>
    private static (string Local, string Remote) Resolve(string localRoot, string remoteRoot, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || relative.StartsWith('/') || relative.Contains('\\'))
            throw new IOException(TextCatalog.T("Geçersiz senkronizasyon yolu."));
        foreach (var part in relative.Split('/')) Paths.Leaf(part);
        string local = Path.Combine(Path.GetFullPath(localRoot), relative.Replace('/', Path.DirectorySeparatorChar));
        Paths.NoReparse(local);
        string remote = Paths.Remote(remoteRoot.TrimEnd('/') + "/" + relative);
        return (local, remote);
    }

    private async Task EnsureParents(string path, CancellationToken ct)
    {
        string current = "";
        // The final segment is excluded. For "/srv/docs/a.txt" this visits "/srv" and then
        // "/srv/docs", creating whichever is missing.
        foreach (var part in path[..path.LastIndexOf('/')].Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current += "/" + part;
            if (!await fs.ExistsAsync(current, ct)) await fs.CreateDirectoryAsync(current, ct);
            else _ = await fs.StatAsync(current, ct);
        }
    }

    private async Task PublishRemote(string incoming, string target, FileStamp expected, string hash, long size, CancellationToken ct)
    {
        // Re-checks the target after the transfer. On a mismatch the verified upload stays at its
        // temporary name and the target is left alone.
        if (await fs.StatAsync(target, ct) != expected)
            throw new IOException(TextCatalog.T("Uzak hedef değişti; doğrulanan yeni sürüm ayrı tutuldu."));
        var id = Guid.NewGuid();
        var mutation = new SyncMutation(id, true, target, incoming, target + ".rift-backup-" + id.ToString("N"), expected, hash, size, peerIdentity, false);
        // The record is written before the first rename, so an interruption at any later point
        // leaves a record for RecoverAsync.
        JsonStore.Write(MutationPath(id), mutation);
        await fs.RenameAsync(target, mutation.Backup, ct);
        try { await fs.RenameAsync(incoming, target, ct); }
        catch
        {
            // The backup is restored only when the target name is free. If a target exists, the
            // record stays incomplete for recovery.
            if (!await fs.ExistsAsync(target, CancellationToken.None))
            {
                await fs.RenameAsync(mutation.Backup, target, CancellationToken.None);
                JsonStore.Write(MutationPath(id), mutation with { Completed = true });
            }
            throw;
        }
        JsonStore.Write(MutationPath(id), mutation with { Completed = true });
    }

    private void PublishLocal(string incoming, string target, FileStamp expected, string hash, long size)
    {
        // Same guard as the remote path: a changed target leaves the downloaded temp file in
        // place.
        if (Stamp(target) != expected)
            throw new IOException(TextCatalog.T("Yerel hedef değişti; doğrulanan yeni sürüm ayrı tutuldu."));
        var id = Guid.NewGuid();
        var mutation = new SyncMutation(id, false, target, incoming, target + ".rift-backup-" + id.ToString("N"), expected, hash, size, peerIdentity, false);
        JsonStore.Write(MutationPath(id), mutation);
        Paths.NoReparse(incoming);
        Paths.NoReparse(mutation.Backup);
        // File.Replace moves incoming over target and keeps the previous content at the backup
        // path in one call.
        File.Replace(incoming, target, mutation.Backup, false);
        JsonStore.Write(MutationPath(id), mutation with { Completed = true });
    }

    private async Task TrashRemote(string path, CancellationToken ct)
    {
        // The trash folder sits beside the deleted file. For example, "/srv/docs/a.txt" moves to
        // "/srv/docs/.rift-trash/<guid>-a.txt", and the GUID prefix keeps repeated deletions of
        // one name from colliding.
        string trash = path[..path.LastIndexOf('/')] + "/.rift-trash";
        if (!await fs.ExistsAsync(trash, ct)) await fs.CreateDirectoryAsync(trash, ct);
        else _ = await fs.StatAsync(trash, ct);
        await fs.RenameAsync(path, trash + "/" + Guid.NewGuid().ToString("N") + "-" + Paths.Leaf(path[(path.LastIndexOf('/') + 1)..]), ct);
    }

    private static void TrashLocal(string path)
    {
        string trash = Path.Combine(Path.GetDirectoryName(path)!, ".rift-trash");
        Paths.NoReparse(trash);
        Directory.CreateDirectory(trash);
        // Overwrite is false, and the GUID prefix already makes the name unique.
        File.Move(path, Path.Combine(trash, Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(path)), false);
    }

    /// <summary>
    /// There is one record per mutation id, and RecoverAsync enumerates these files.
    /// </summary>
    private string MutationPath(Guid id) => Path.Combine(journalRoot, id.ToString() + ".json");

    /// <summary>
    /// Returns how many incomplete records were resolved. Records that can't yet be resolved stay
    /// incomplete for a later call.
    /// </summary>
    public async Task<int> RecoverAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(journalRoot)) return 0;
        Paths.NoReparse(journalRoot);
        int recovered = 0;
        foreach (var file in Directory.EnumerateFiles(journalRoot, "*.json"))
        {
            // Records read as null or already completed are skipped.
            var mutation = JsonStore.Read<SyncMutation?>(file, null);
            if (mutation is null || mutation.Completed) continue;
            // A record from another peer stops the whole recovery with an exception instead of
            // being skipped.
            if (mutation.PeerIdentity != peerIdentity) throw new InvalidDataException(TextCatalog.T("Senkronizasyon kurtarma kaydı farklı bir sunucuya ait."));
            bool targetExists = mutation.Remote ? await fs.ExistsAsync(Paths.Remote(mutation.Target), ct) : File.Exists(mutation.Target);
            bool backupExists = mutation.Remote ? await fs.ExistsAsync(Paths.Remote(mutation.Backup), ct) : File.Exists(mutation.Backup);
            // The target is missing but the backup survives, meaning the first rename happened and
            // the second did not, so the old version is put back.
            if (!targetExists && backupExists)
            {
                if (mutation.Remote) await fs.RenameAsync(mutation.Backup, mutation.Target, ct);
                else { Paths.NoReparse(mutation.Backup); Paths.NoReparse(mutation.Target); File.Move(mutation.Backup, mutation.Target, false); }
                JsonStore.Write(file, mutation with { Completed = true });
                recovered++;
                continue;
            }
            // 64 is the hex length of a SHA-256 digest. Without a usable hash there is no way to
            // confirm the new version.
            if (!targetExists || mutation.Hash is null || mutation.Hash.Length != 64) continue;
            var stamp = mutation.Remote ? await fs.StatAsync(mutation.Target, ct) : Stamp(mutation.Target);
            // A size mismatch shows the target is not the incoming file, so the record is left
            // open.
            if (stamp.Size != mutation.IncomingSize) continue;
            await using var stream = mutation.Remote
                ? await fs.OpenReadAsync(mutation.Target, ct)
                : new FileStream(mutation.Target, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.Asynchronous);
            string actual = Convert.ToHexString(await StreamIntegrity.Sha256Async(stream, stamp.Size, ct));
            // Convert.ToHexString yields uppercase, so the comparison ignores case. A match
            // confirms the swap finished and only the completion write was lost.
            if (actual.Equals(mutation.Hash, StringComparison.OrdinalIgnoreCase))
            {
                JsonStore.Write(file, mutation with { Completed = true });
                recovered++;
            }
        }
        return recovered;
    }

    /// <summary>
    /// The stamp is the file length plus last write time in UTC. FileInfo.Length throws if the file
    /// does not exist.
    /// </summary>
    private static FileStamp Stamp(string path)
    {
        Paths.NoReparse(path);
        var info = new FileInfo(path);
        return new FileStamp(info.Length, info.LastWriteTimeUtc);
    }
}
