/*
 * Keeps a persisted list of transfer jobs and runs the queued ones concurrently over remote
 * connections drawn from a pool. The state lives in a JSON snapshot plus an append-only journal:
 * Checkpoint appends a sequenced event, the constructor replays events newer than the snapshot,
 * and Save rewrites the snapshot and empties the journal. RunAsync is the only scheduler and is
 * guarded by the execution semaphore; it takes pending jobs up to Concurrency, runs each through
 * ExecuteAsync and CopyAsync, and samples throughput in Measure to feed the adaptive window.
 * CopyAsync either hands a large download to SegmentedDownload or streams into a part file with
 * verified resume, then checks the part and publishes it by rename.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using RIFT.Core;
using RIFT.Security;
using System.Text.Json;

namespace RIFT.TransferEngine;

public sealed class TransferEngine : IAsyncDisposable
{
    /// <summary>
    /// Path of the snapshot file; the journal always lives beside it at queuePath + ".journal".
    /// </summary>
    private readonly string queuePath;
    /// <summary>
    /// Every known job in any state, guarded by gate; Jobs hands out a copied array so callers
    /// never enumerate this list while workers change it.
    /// </summary>
    private readonly List<TransferJob> jobs;
    /// <summary>
    /// Jobs waiting to start; entries can go stale when a job is paused or canceled after queuing,
    /// and TakePending discards those.
    /// </summary>
    private readonly Queue<TransferJob> pending = new();
    /// <summary>
    /// Mirrors the ids in pending so QueuePending never enqueues the same job twice.
    /// </summary>
    private readonly HashSet<Guid> pendingIds = [];
    /// <summary>
    /// Ids of jobs that belong to the current run; Measure builds statistics from them and
    /// ClearFinished keeps them while the clock runs.
    /// </summary>
    private readonly HashSet<Guid> runIds = [];
    /// <summary>
    /// One cancellation source per executing job, added under gate in RunAsync and removed in the
    /// worker's finally.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> running = new();
    private readonly object gate = new();
    private readonly string? peerIdentity;
    private readonly SegmentTuning segmentTuning;
    private readonly Func<CancellationToken, Task<IRemoteFileSystem>> connect;
    /// <summary>
    /// Idle connections that finished a job successfully; RentRemoteAsync reuses them before
    /// calling connect.
    /// </summary>
    private readonly ConcurrentBag<IRemoteFileSystem> pool = new();
    /// <summary>
    /// Held for the whole of RunAsync, so only one run exists at a time; RefreshIdleStatistics and
    /// DisposeAsync also take it.
    /// </summary>
    private readonly SemaphoreSlim execution = new(1, 1);
    /// <summary>
    /// Caps open connections, segment leases included, at 16; a slot is held from rent until
    /// return.
    /// </summary>
    private readonly SemaphoreSlim connectionSlots = new(16, 16);
    /// <summary>
    /// Allows one segmented download at a time; CopyAsync takes it without waiting and falls back
    /// to a single stream if it is held.
    /// </summary>
    private readonly SemaphoreSlim segmentExecution = new(1, 1);
    private readonly AdaptiveWindow adaptive = new();
    private readonly Stopwatch clock = new();
    /// <summary>
    /// transferred counts all bytes moved since construction and is updated with Interlocked from
    /// workers; the other values are baselines copied from it at run start or at the last sample.
    /// </summary>
    private long lastBytes, transferred, runStartBytes, lastNotification, tuneStartBytes;
    private long sequence;
    /// <summary>
    /// All in seconds on clock, which restarts at each run.
    /// </summary>
    private double lastSeconds, peak, lastTune, lastMeasure;
    /// <summary>
    /// Last snapshot published by Measure; Sample reads it with Volatile.Read so readers never see
    /// a torn reference.
    /// </summary>
    private TransferStatistics statistics = new(0, 0, 0, 0, 0, 0, 0, 0, null, false, false, null);
    private volatile bool paused;
    /// <summary>
    /// Upper bound on parallel jobs per mode; for a custom mode a value of 0 gives 1 and 40 gives
    /// 16.
    /// </summary>
    public int Maximum =>
        Mode switch
        {
            TransferMode.Eco => 2,
            TransferMode.Balanced => 4,
            TransferMode.Performance => 8,
            TransferMode.Turbo => 16,
            _ => Math.Clamp(CustomConcurrency, 1, 16),
        };
    /// <summary>
    /// The adaptive limit can lower the parallelism but never raise it above Maximum.
    /// </summary>
    public int Concurrency => Math.Min(adaptive.Limit, Maximum);
    public TransferMode Mode { get; set; } = TransferMode.Balanced;
    public int CustomConcurrency { get; set; } = 4;
    /// <summary>
    /// True while anything holds execution, which includes a run, a brief idle statistics refresh
    /// and disposal.
    /// </summary>
    public bool IsRunning => execution.CurrentCount == 0;
    public IReadOnlyList<TransferJob> Jobs { get { lock (gate) return jobs.ToArray(); } }
    public event Action? Changed;
    public event Action<Exception>? Faulted;

    public TransferEngine(string queuePath, Func<CancellationToken, Task<IRemoteFileSystem>> connect, string? peerIdentity = null, SegmentTuning? segmentTuning = null)
    {
        this.queuePath = queuePath; this.connect = connect;
        this.peerIdentity = peerIdentity;
        this.segmentTuning = segmentTuning ?? new(256L * 1024 * 1024, 16L * 1024 * 1024);
        // A file whose text starts with '[' holds a bare job array; it is wrapped into a version 1
        // document with sequence 0.
        var legacy = File.Exists(queuePath) && File.ReadAllText(queuePath).TrimStart().StartsWith('[');
        var document = legacy ? new QueueDocument(1, 0, JsonStore.Read(queuePath, new List<TransferJob>())) : JsonStore.Read(queuePath, new QueueDocument(1,0,[]));
        jobs = document.Jobs; sequence = document.Sequence;
        var recoveredTail = false;
        // Only version 1 is accepted, and the job count is capped at 100000 here, during replay
        // and in Enqueue.
        if (document.Version != 1 || jobs.Count > 100000) throw new InvalidDataException(TextCatalog.T("Desteklenmeyen veya aşırı büyük aktarım kuyruğu."));
        if (File.Exists(queuePath + ".journal"))
        {
            if (new FileInfo(queuePath + ".journal").Length > 64L * 1024 * 1024) throw new InvalidDataException(TextCatalog.T("Aktarım günlüğü sınırı aşıldı."));
            // Maps each job id to its list index so a replayed event replaces the job in place
            // instead of adding a copy.
            var rows = jobs.Select((job, index) => (job.Id, index)).ToDictionary(x => x.Id, x => x.index);
            using var reader = new StreamReader(queuePath + ".journal"); string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                QueueEvent? entry;
                try { entry = JsonSerializer.Deserialize<QueueEvent>(line); }
                catch (JsonException) when (reader.EndOfStream) { recoveredTail = true; break; }
                // Events at or below the snapshot sequence are already contained in the snapshot,
                // which happens when Save wrote the snapshot but the journal was not yet emptied.
                if (entry is null || entry.Sequence <= document.Sequence) continue;
                // Newer events must rise strictly; with snapshot 10 and events 11, 12, 12, the
                // second 12 throws.
                if (entry.Job is null || entry.Sequence <= sequence) throw new InvalidDataException("Invalid transfer journal sequence.");
                sequence = entry.Sequence;
                if (rows.TryGetValue(entry.Job.Id, out var index)) jobs[index] = entry.Job;
                else { if (jobs.Count >= 100000) throw new InvalidDataException(TextCatalog.T("Aktarım kuyruğu sınırına ulaşıldı. Tamamlanan kayıtları temizleyin.")); rows.Add(entry.Job.Id, jobs.Count); jobs.Add(entry.Job); }
            }
        }
        // Jobs interrupted by the previous process are not restarted automatically; as Paused they
        // need ResumeAsync or Retry.
        foreach (var job in jobs.Where(x => x.State is TransferState.Queued or TransferState.Running)) job.State = TransferState.Paused;
        if (recoveredTail) Save();
    }

    public TransferJob Enqueue(Guid profileId, TransferDirection direction, string source, string destination, bool hash = true, FileStamp? expectedSource = null)
    {
        // Both sides are normalized; for downloads the local destination becomes a full path, gets
        // the reparse check, and its file name must pass Paths.Leaf.
        if (direction == TransferDirection.Download) { source = Paths.Remote(source); destination = Path.GetFullPath(destination); Paths.NoReparse(destination); Paths.Leaf(Path.GetFileName(destination)); }
        else { source = Path.GetFullPath(source); Paths.NoReparse(source); destination = Paths.Remote(destination); }
        // When expectedSource is given, its size and time pin the source and CopyAsync refuses a
        // changed source; without it SourceModifiedUtc stays default and the first copy records
        // the stamp.
        var job = new TransferJob { ProfileId = profileId, Direction = direction, Source = source, Destination = destination, VerifyHash = hash, Size = expectedSource?.Size ?? 0, SourceModifiedUtc = expectedSource?.ModifiedUtc ?? default };
        // The part file sits beside the destination and carries the job id in N format, so two
        // jobs to the same destination never share a part.
        job.PartPath = destination + "." + job.Id.ToString("N") + ".riftpart";
        lock (gate)
        {
            if (jobs.Count >= 100000) throw new IOException(TextCatalog.T("Aktarım kuyruğu sınırına ulaşıldı. Tamamlanan kayıtları temizleyin."));
            // The journal entry is written before the job joins the list, so a failed journal
            // write leaves the queue unchanged.
            Checkpoint(job);
            jobs.Add(job); QueuePending(job);
            // A job added during an active run joins that run's statistics.
            if (clock.IsRunning) runIds.Add(job.Id);
        }
        NotifyChanged();
        return job;
    }

    /// <summary>
    /// The snapshot carries the current sequence and is written before the journal is emptied, so a
    /// crash between the two is harmless because replay skips those events.
    /// </summary>
    public void Save() { lock (gate) { JsonStore.Write(queuePath, new QueueDocument(1, sequence, jobs)); File.WriteAllText(queuePath + ".journal", ""); } }
    public void ClearFinished()
    {
        lock (gate)
        {
            // A finished job stays while its worker is still registered or while it belongs to the
            // run in progress.
            jobs.RemoveAll(j => j.State is TransferState.Completed or TransferState.Cancelled && !running.ContainsKey(j.Id) && (!clock.IsRunning || !runIds.Contains(j.Id)));
            // Rebuilds pending without finished entries, keeping their order.
            var active = pending.Where(j => j.State is not (TransferState.Completed or TransferState.Cancelled)).ToArray();
            pending.Clear(); pendingIds.Clear(); foreach (var job in active) QueuePending(job); Save();
        }
        RefreshIdleStatistics();
        NotifyChanged(true);
    }
    private void QueuePending(TransferJob job) { lock (gate) { if (pendingIds.Add(job.Id)) pending.Enqueue(job); } }
    /// <summary>
    /// Dequeues up to maximum startable jobs; stale entries are dropped and do not count, so
    /// pending may drain completely while fewer jobs are returned.
    /// </summary>
    private TransferJob[] TakePending(int maximum)
    {
        lock (gate)
        {
            var taken = new List<TransferJob>();
            while (taken.Count < maximum && pending.TryDequeue(out var job))
            {
                pendingIds.Remove(job.Id);
                if (job.State == TransferState.Queued) taken.Add(job);
            }
            return taken.ToArray();
        }
    }
    /// <summary>
    /// Appends one JSON line with the next sequence number and flushes it to disk before returning,
    /// so a checkpoint survives a crash.
    /// </summary>
    private void Checkpoint(TransferJob job)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(queuePath)!);
            Paths.NoReparse(queuePath + ".journal");
            using var stream = new FileStream(queuePath + ".journal", FileMode.Append, FileAccess.Write, FileShare.Read);
            JsonSerializer.Serialize(stream, new QueueEvent(++sequence, job));
            stream.WriteByte((byte)'\n'); stream.Flush(true);
        }
    }
    /// <summary>
    /// The flag ends the RunAsync loop; cancelling the sources makes running jobs end as Paused
    /// in ExecuteAsync, like queued jobs, so ResumeAsync continues them from their parts.
    /// </summary>
    public void Pause() { paused = true; foreach (var source in running.Values) CancelSource(source); foreach (var job in Jobs.Where(x => x.State == TransferState.Queued)) job.State = TransferState.Paused; Save(); RefreshIdleStatistics(); NotifyChanged(true); }
    public void Cancel(TransferJob job) => CancelMany([job]);
    /// <summary>
    /// States change under gate, but sources are cancelled after the lock is released; completed
    /// jobs are left unchanged.
    /// </summary>
    public void CancelMany(IEnumerable<TransferJob> selected)
    {
        var sources = new List<CancellationTokenSource>();
        lock (gate)
        {
            foreach (var job in selected.Where(job => job.State != TransferState.Completed))
            {
                job.State = TransferState.Cancelled;
                if (running.TryGetValue(job.Id, out var source)) sources.Add(source);
            }
        }
        foreach (var source in sources) CancelSource(source);
        Save(); RefreshIdleStatistics(); NotifyChanged(true);
    }
    /// <summary>
    /// The worker's finally may already have disposed the source, so that exception is ignored.
    /// </summary>
    private static void CancelSource(CancellationTokenSource source) { try { source.Cancel(); } catch (ObjectDisposedException) { } }
    /// <summary>
    /// Only re-queues the job and does not start a run; RunAsync picks it up. If Save fails, the
    /// previous state and error are restored before rethrowing.
    /// </summary>
    public void Retry(TransferJob job)
    {
        lock (gate)
        {
            if (running.ContainsKey(job.Id)) throw new InvalidOperationException(TextCatalog.T("Aktif işlem durduruluyor; tamamlandıktan sonra yeniden deneyin."));
            if (job.State is TransferState.Paused or TransferState.Failed or TransferState.Cancelled)
            {
                var state = job.State; var error = job.Error; job.Error = null; job.State = TransferState.Queued;
                try { Save(); QueuePending(job); }
                catch { job.State = state; job.Error = error; throw; }
            }
        }
    }
    public Task ResumeAsync(CancellationToken ct = default) => RunAsync(ct, resumePaused: true, retryFailed: true);
    public async Task RunAsync(CancellationToken ct = default, bool resumePaused = false, bool retryFailed = false)
    {
        // Waits for any earlier run to finish; the semaphore is released in the finally below or
        // on the early return.
        await execution.WaitAsync(ct);
        // Returns without touching statistics when there is nothing to start.
        if (!Jobs.Any(j => j.State == TransferState.Queued || (resumePaused && j.State == TransferState.Paused) || (retryFailed && j.State == TransferState.Failed))) { execution.Release(); return; }
        // Statistics baselines restart from the current byte total and the adaptive window
        // restarts at two slots, or Maximum if lower.
        paused = false; clock.Restart(); lastBytes = tuneStartBytes = runStartBytes = Interlocked.Read(ref transferred); lastSeconds = lastTune = peak = 0; lastMeasure = -1; adaptive.Reset(Maximum);
        if (resumePaused) foreach (var job in Jobs.Where(x => x.State == TransferState.Paused)) { job.State = TransferState.Queued; QueuePending(job); }
        if (retryFailed) foreach (var job in Jobs.Where(x => x.State == TransferState.Failed)) { job.Error = null; job.State = TransferState.Queued; QueuePending(job); }
        // The run's statistics cover the jobs queued at its start plus those Enqueue adds while it
        // runs.
        lock (gate) { runIds.Clear(); foreach (var job in jobs.Where(j => j.State == TransferState.Queued)) runIds.Add(job.Id); }
        var workers = new List<Task>(); Exception? fault = null;
        try
        {
            while (!ct.IsCancellationRequested && !paused)
            {
                // Awaiting a finished worker rethrows anything that escaped ExecuteAsync, such as
                // a Save failure in its finally; the catch below records it as the fault.
                foreach (var finished in workers.Where(x => x.IsCompleted).ToArray()) { await finished; workers.Remove(finished); }
                // Free slots equal Concurrency minus active workers; with Concurrency 4 and 3
                // workers, one job is taken.
                foreach (var job in TakePending(Math.Max(0, Concurrency - workers.Count)))
                {
                    var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    lock (gate)
                    {
                        // Rechecked under gate because the job may have been canceled after
                        // dequeuing; TryAdd also keeps one job from being started twice.
                        if (job.State != TransferState.Queued || !running.TryAdd(job.Id, cancellation)) { cancellation.Dispose(); continue; }
                        job.State = TransferState.Running;
                    }
                    // CancellationToken.None makes the task always start, so its finally always
                    // unregisters and disposes the source.
                    workers.Add(Task.Run(async () => { try { await ExecuteAsync(job, cancellation.Token); } finally { running.TryRemove(job.Id, out _); cancellation.Dispose(); } }, CancellationToken.None));
                }
                Measure();
                // The loop ends once nothing is running and nothing is queued.
                if (workers.Count == 0 && !Jobs.Any(x => x.State == TransferState.Queued)) break;
                // Wakes on any worker completion or after 100 ms to fill slots and sample; a
                // cancelled delay throws into the catch below.
                await Task.WhenAny(workers.Append(Task.Delay(100, ct)));
            }
        }
        catch (OperationCanceledException) { foreach (var source in running.Values) CancelSource(source); }
        catch (Exception ex) { foreach (var source in running.Values) CancelSource(source); fault = ex; }
        // Waits for every worker even after cancellation, so execution is never released while
        // jobs still run.
        try { await Task.WhenAll(workers); }
        finally { try { Measure(true); clock.Stop(); Save(); NotifyChanged(true); } finally { execution.Release(); } }
        // The fault is rethrown with its original stack only after cleanup and release.
        if (fault != null) { NotifyFault(fault); System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(fault).Throw(); }
    }

    public TransferStatistics Sample() => Volatile.Read(ref statistics);
    /// <summary>
    /// Measures only when no run holds execution; Wait(0) never blocks.
    /// </summary>
    private void RefreshIdleStatistics()
    {
        if (execution.Wait(0)) try { Measure(true); } finally { execution.Release(); }
    }
    private void Measure(bool force = false)
    {
        // Sampling is limited to once every 100 ms unless forced.
        var now = clock.Elapsed.TotalSeconds; if (!force && now - lastMeasure < .1) return; lastMeasure = now; TransferJob[] list;
        lock (gate) list = jobs.Where(j => runIds.Contains(j.Id)).ToArray();
        var bytes = Interlocked.Read(ref transferred); var dt = now - lastSeconds;
        // The rate covers the interval since the last sample, at least 50 ms long; 5,000,000 bytes
        // over 0.5 s gives 10,000,000 bytes per second.
        double rate = dt > .05 ? Math.Max(0, (bytes - lastBytes) / dt) : 0;
        if (dt > .05) { lastBytes = bytes; lastSeconds = now; peak = Math.Max(peak, rate); }
        // Every 3 seconds the adaptive window sees the window's mean throughput, but only while
        // all permitted slots are busy, plus a flag for a managed heap above 256 MiB.
        if (now - lastTune >= 3)
        {
            if (running.Count >= Concurrency) adaptive.Observe((bytes - tuneStartBytes) / (now - lastTune), Maximum, GC.GetTotalMemory(false) > 256L * 1024 * 1024);
            lastTune = now; tuneStartBytes = bytes;
        }
        var completed = list.Sum(x => x.CompletedBytes); var total = list.Sum(x => x.Size);
        // Average since the run began, using the bytes moved in this run only.
        var average = now > 0 ? (bytes - runStartBytes) / now : 0;
        Volatile.Write(ref statistics, new TransferStatistics(completed, total, rate, average, peak, running.Count,
            list.Count(x => x.State == TransferState.Completed), list.Count(x => x.State is not (TransferState.Completed or TransferState.Cancelled)),
            rate > 0 ? TimeSpan.FromSeconds(Math.Clamp((total - completed) / rate, 0, TimeSpan.MaxValue.TotalSeconds)) : null,
            list.Any(j=>j.State==TransferState.Paused), list.Any(j=>j.State==TransferState.Failed),
            list.Length > 0 && list.All(j => j.Direction == list[0].Direction) ? list[0].Direction : null));
    }

    /// <summary>
    /// Maps the copy's outcome to a job state; only a connection that finished successfully goes
    /// back to the pool, and any other is disposed.
    /// </summary>
    private async Task ExecuteAsync(TransferJob job, CancellationToken ct)
    {
        IRemoteFileSystem? remote = null; bool healthy = false;
        try
        {
            remote = await RentRemoteAsync(ct);
            await CopyAsync(remote, job, false, ct);
            healthy = true;
            // The schedule is reset while its DestinationConflict setting is kept.
            job.State = TransferState.Completed; job.Schedule = new(null, 0, job.Schedule.DestinationConflict);
        }
        catch (OperationCanceledException) { job.State = paused && job.State == TransferState.Running ? TransferState.Paused : TransferState.Cancelled; }
        catch (Exception e) { job.State = TransferState.Failed; job.Error = e.Message; }
        finally
        {
            try
            {
                if (remote != null) await ReturnRemoteAsync(remote, healthy);
            }
            finally { Save(); NotifyChanged(); }
        }
    }

    /// <summary>
    /// Takes a slot first, then reuses a pooled connection or opens one; the slot is given back if
    /// connect fails.
    /// </summary>
    private async Task<IRemoteFileSystem> RentRemoteAsync(CancellationToken ct)
    {
        await connectionSlots.WaitAsync(ct);
        try { return pool.TryTake(out var reused) ? reused : await connect(ct); }
        catch { connectionSlots.Release(); throw; }
    }

    private async Task ReturnRemoteAsync(IRemoteFileSystem remote, bool reuse)
    {
        try
        {
            if (reuse) pool.Add(remote);
            else await remote.DisposeAsync();
        }
        finally { connectionSlots.Release(); }
    }

    /// <summary>
    /// Segment connections are wrapped so that releasing them disposes the connection and frees its
    /// slot, never pooling it.
    /// </summary>
    private async Task<IRemoteFileSystem> RentSegmentAsync(CancellationToken ct) => new RemoteLease(await RentRemoteAsync(ct), remote => ReturnRemoteAsync(remote, false));

    /// <summary>
    /// Unforced notifications are limited to one per 100 ms, and the compare-exchange lets only one
    /// of several racing callers win; forced calls always fire.
    /// </summary>
    private void NotifyChanged(bool force = false)
    {
        var current = Stopwatch.GetTimestamp();
        var last = Interlocked.Read(ref lastNotification);
        if (!force && (Stopwatch.GetElapsedTime(last, current).TotalMilliseconds < 100
            || Interlocked.CompareExchange(ref lastNotification, current, last) != last)) return;
        if (force) Interlocked.Exchange(ref lastNotification, current);
        var changed = Changed;
        if (changed == null) return;
        // Each handler runs on its own and its exception is swallowed, so one subscriber cannot
        // stop the others or fail a worker.
        foreach (Action action in changed.GetInvocationList()) { try { action(); } catch (Exception) { } }
    }
    private void NotifyFault(Exception fault)
    {
        var faulted = Faulted;
        if (faulted == null) return;
        foreach (Action<Exception> action in faulted.GetInvocationList()) { try { action(fault); } catch (Exception) { } }
    }

    /// <summary>
    /// The size and last-write UTC time form the stamp compared against the one recorded for the
    /// job.
    /// </summary>
    private static FileStamp LocalStamp(string path)
    {
        Paths.NoReparse(path);
        var info = new FileInfo(path);
        return new(info.Length, info.LastWriteTimeUtc);
    }

    private static FileStream LocalRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 262_144, FileOptions.SequentialScan | FileOptions.Asynchronous);

    /// <summary>
    /// Copies one job. A download takes the segmented path when a segments map exists or when the
    /// tuning picks several segments and the reservation is free; otherwise it streams into the
    /// part file, then checks it and publishes.
    /// </summary>
    private async Task CopyAsync(IRemoteFileSystem remote, TransferJob job, bool segmentReserved, CancellationToken ct)
    {
        var download = job.Direction == TransferDirection.Download;
        var intended = job.PublicationHash;
        // A 64-character publication hash, an existing destination and no part file mean an
        // earlier run published the file but did not record completion.
        if (intended is { Length: 64 } && (download ? File.Exists(job.Destination) : await remote.ExistsAsync(job.Destination, ct)) && !(download ? File.Exists(job.PartPath) : await remote.ExistsAsync(job.PartPath, ct)))
        {
            var published = download ? LocalStamp(job.Destination) : await remote.StatAsync(job.Destination, ct);
            // If the published file has the expected size and hash, the job counts as done without
            // copying again.
            if (published.Size == job.Size) { await using var existing = download ? LocalRead(job.Destination) : await remote.OpenReadAsync(job.Destination, ct); if (Convert.ToHexString(await HashBoundedAsync(existing, job.Size, ct)).Equals(intended, StringComparison.OrdinalIgnoreCase)) { job.CompletedBytes = job.Size; return; } }
            // Any other content at the destination is treated as changed and is never overwritten.
            throw new IOException(TextCatalog.T("Yayınlanan hedef değişti; üzerine yazılmadı."));
        }
        var stamp = download ? await remote.StatAsync(job.Source, ct) : LocalStamp(job.Source);
        // A recorded stamp that no longer matches the source refuses to resume from an old part.
        if (job.SourceModifiedUtc != default && (stamp.Size != job.Size || stamp.ModifiedUtc != job.SourceModifiedUtc)) throw new IOException(TextCatalog.T("Kaynak değişti. Eski parçadan devam edilmedi; yeni aktarım oluşturun."));
        job.Size = stamp.Size;
        job.SourceModifiedUtc = stamp.ModifiedUtc;
        if (download ? File.Exists(job.Destination) : await remote.ExistsAsync(job.Destination, ct))
            throw new IOException(TextCatalog.T("Hedef zaten var. Üzerine yazılmadı."));
        // A segments map beside the part marks an unfinished segmented download, which resumes
        // with at most min(4, Maximum) segments.
        bool mapped = download && File.Exists(job.PartPath + ".segments.json");
        // A new segmented download needs hash checking, a peer identity, no part file, no other
        // queued job and this job as the only one running.
        int segments = mapped ? Math.Min(4, Maximum) :
            download && job.VerifyHash && peerIdentity != null && !File.Exists(job.PartPath) && Jobs.All(x => x.State != TransferState.Queued) && running.Count == 1 ?
            segmentTuning.Choose(job.Size, Mode) : 1;
        var releaseSegment = false;
        // The reservation is tried without waiting; if another segmented download holds it, this
        // job falls through to the single-stream path, and a mapped resume fails below.
        if (!segmentReserved && (mapped || segments > 1) && (segmentReserved = await segmentExecution.WaitAsync(0, ct))) releaseSegment = true;
        if (mapped && !segmentReserved) throw new IOException("Segmented resume reservation is missing.");
        if ((mapped || segments > 1) && segmentReserved)
        {
            try
            {
                if (peerIdentity==null) throw new IOException("Segmented resume requires the original pinned SSH identity.");
                Checkpoint(job); var timer = Stopwatch.StartNew();
                // The progress callback updates the job's progress and the shared byte counter
                // from segment workers.
                var result = await SegmentedDownload.CopyAsync(remote, RentSegmentAsync, job.Source, job.PartPath, stamp, peerIdentity, segments, progress => { job.CompletedBytes = progress.TotalCompleted; Interlocked.Add(ref transferred, progress.BytesWritten); }, ct);
                // Verification time is subtracted so the tuner sees only data transfer time.
                var dataSeconds = timer.Elapsed.TotalSeconds - result.VerificationSeconds;
                // The hash is checkpointed before publishing, so the recovery check at the top can
                // recognize the published file after a crash.
                job.SegmentsUsed = result.Segments; job.PublicationHash = result.Sha256; Checkpoint(job); ct.ThrowIfCancellationRequested();
                await PublishDownloadAsync(job, ct); job.CompletedBytes = job.Size;
                // Only fresh segmented downloads feed the tuner, not resumed ones.
                if (!mapped) segmentTuning.ObserveSegment(result.Segments, job.Size, dataSeconds);
            }
            finally { if (releaseSegment) segmentExecution.Release(); }
            return;
        }
        long offset = 0;
        var partExists = download ? File.Exists(job.PartPath) : await remote.ExistsAsync(job.PartPath, ct);
        if (download) { Paths.NoReparse(job.Destination); Directory.CreateDirectory(Path.GetDirectoryName(job.Destination)!); Paths.NoReparse(job.PartPath); }
        if (partExists)
        {
            // The resume offset is the part's current length, and it may never exceed the source
            // size.
            offset = download ? new FileInfo(job.PartPath).Length : (await remote.StatAsync(job.PartPath, ct)).Size;
            if (offset > job.Size) throw new IOException(TextCatalog.T("Kısmi dosya kaynak boyutundan büyük."));
        }
        Checkpoint(job);
        await using var source = download ? await remote.OpenReadAsync(job.Source, ct) : LocalRead(job.Source);
        if (offset > 0)
        {
            await using var partial = download ? LocalRead(job.PartPath) : await remote.OpenReadAsync(job.PartPath, ct);
            // Before resuming, the part's bytes are compared with the source prefix byte for byte;
            // on mismatch nothing is written.
            if (!await EqualPrefixAsync(source, partial, offset, ct)) throw new IOException(TextCatalog.T("Kısmi dosya doğrulaması başarısız; dosya değiştirilmedi."));
        }
        // The source is placed explicitly at the offset, whatever the prefix comparison left.
        source.Seek(offset, SeekOrigin.Begin);
        var dataTimer = Stopwatch.StartNew(); long readTicks = 0, readCount = 0;
        // A fresh part uses CreateNew so an existing file at that path is never replaced; a resume
        // opens the part and writes after the offset.
        await using (var target = download ? new FileStream(job.PartPath, partExists ? FileMode.Open : FileMode.CreateNew, FileAccess.Write, FileShare.None, 262_144, FileOptions.Asynchronous) : await remote.OpenWriteAsync(job.PartPath, partExists, ct))
        {
            // With a 10 MiB part and a 30 MiB source, writing starts at 10 MiB and 20 MiB remain.
            target.Seek(offset, SeekOrigin.Begin); job.CompletedBytes = offset;
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(262_144);
            try
            {
                long remaining = stamp.Size - offset;
                while (remaining > 0)
                {
                    var started = Stopwatch.GetTimestamp();
                    // Reads are capped at the remaining count, so at most stamp.Size bytes are
                    // copied in total.
                    int n = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), ct);
                    readTicks += Stopwatch.GetTimestamp() - started; readCount++;
                    if (n == 0) throw new IOException(TextCatalog.T("Kaynak beklenenden erken bitti."));
                    await target.WriteAsync(buffer.AsMemory(0, n), ct); job.CompletedBytes += n; Interlocked.Add(ref transferred, n); remaining -= n;
                }
                // A one-byte probe after the copy detects a source that grew past its stamped
                // size.
                if (await source.ReadAsync(buffer.AsMemory(0, 1), ct) > 0) throw new IOException(TextCatalog.T("Kaynak aktarım sırasında büyüdü; hedef yayınlanmadı."));
                await target.FlushAsync(ct);
            }
            finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer, true); }
        }
        dataTimer.Stop();
        // The source is stamped again and must equal the stamp taken before copying.
        var finalStamp = download ? await remote.StatAsync(job.Source, ct) : LocalStamp(job.Source);
        if (finalStamp != stamp) throw new IOException(TextCatalog.T("Aktarım sırasında kaynak değişti; hedef yayınlanmadı."));
        if ((download ? new FileInfo(job.PartPath).Length : (await remote.StatAsync(job.PartPath, ct)).Size) != stamp.Size) throw new IOException(TextCatalog.T("Dosya boyutu doğrulaması başarısız."));
        if (job.VerifyHash)
        {
            // The source is rewound and hashed in full, and the part is hashed again from storage,
            // so both hashes cover exactly job.Size bytes.
            source.Seek(0, SeekOrigin.Begin);
            var sourceHash = await HashBoundedAsync(source, job.Size, ct);
            await using var targetStream = download ? LocalRead(job.PartPath) : await remote.OpenReadAsync(job.PartPath, ct);
            var targetHash = await HashBoundedAsync(targetStream, job.Size, ct);
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(sourceHash, targetHash)) throw new IOException(TextCatalog.T("SHA-256 doğrulaması başarısız."));
            // The verified hash is checkpointed before publishing for the same recovery check as
            // the segmented path.
            job.PublicationHash = Convert.ToHexString(sourceHash);
            Checkpoint(job);
        }
        // The source is closed before publishing, and a late cancellation stops publication.
        await source.DisposeAsync(); ct.ThrowIfCancellationRequested();
        // Uploads publish by renaming the part on the server; downloads go through
        // PublishDownloadAsync.
        if (download) await PublishDownloadAsync(job, ct); else await remote.RenameAsync(job.PartPath, job.Destination, ct);
        job.CompletedBytes = job.Size;
        // Only fresh single downloads feed the tuner; the last value is the mean read time in ms,
        // so 2 s of reads over 100 calls gives 20.
        if (download && offset == 0) segmentTuning.ObserveSingle(job.Size, dataTimer.Elapsed.TotalSeconds, readCount > 0 ? readTicks * 1000.0 / Stopwatch.Frequency / readCount : 0);
    }

    /// <summary>
    /// Publishes a download by moving the part onto the destination with overwrite off, so an
    /// existing destination makes the move throw instead of being replaced.
    /// </summary>
    private static async Task PublishDownloadAsync(TransferJob job, CancellationToken ct)
    {
        Paths.NoReparse(job.Destination);
        // Software-quarantines persist a NUL-free Zone.Identifier in an alternate stream. Write it while both
        // names are still .part so Explorer never observes a user-visible published file without provenance.
        // Other systems have no alternate streams, where the name would make a stray file.
        if (OperatingSystem.IsWindows()) await File.WriteAllTextAsync(job.PartPath + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n", ct);
        // Cancellation is checked one last time before the move makes the file visible.
        ct.ThrowIfCancellationRequested(); File.Move(job.PartPath, job.Destination, false);
        // The segments map is removed afterwards; failing to delete it does not undo the published
        // file.
        try { File.Delete(job.PartPath + ".segments.json"); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Compares the first count bytes of both streams from position 0.
    /// </summary>
    public static Task<bool> EqualPrefixAsync(Stream source, Stream partial, long count, CancellationToken ct) => EqualRangeAsync(source, partial, count, 0, 0, ct);
    /// <summary>
    /// Both streams must be seekable because Position is set directly; ReadExactlyAsync throws if
    /// either ends early, and a count of 0 returns true.
    /// </summary>
    public static async Task<bool> EqualRangeAsync(Stream source, Stream partial, long count, long sourceOffset, long partialOffset, CancellationToken ct)
    {
        if (count < 0 || sourceOffset < 0 || partialOffset < 0) throw new ArgumentOutOfRangeException();
        source.Position = sourceOffset; partial.Position = partialOffset;
        var left = System.Buffers.ArrayPool<byte>.Shared.Rent(262_144); var right = System.Buffers.ArrayPool<byte>.Shared.Rent(262_144);
        try
        {
            while (count > 0)
            {
                int n = (int)Math.Min(left.Length, count);
                await source.ReadExactlyAsync(left.AsMemory(0, n), ct); await partial.ReadExactlyAsync(right.AsMemory(0, n), ct);
                // Stops at the first differing chunk, comparing 262,144 bytes at most per step.
                if (!left.AsSpan(0, n).SequenceEqual(right.AsSpan(0, n))) return false; count -= n;
            }
            return true;
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(left, true); System.Buffers.ArrayPool<byte>.Shared.Return(right, true); }
    }
    // A provider must never reveal data beyond the pinned snapshot/object length. Bound hashing independently
    // of EOF because a buggy or malicious provider could otherwise prepend/append bytes after the checked stat.
    private static async Task<byte[]> HashBoundedAsync(Stream stream, long count, CancellationToken ct)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(262_144);
        try
        {
            // Hashes exactly count bytes and throws if the stream ends early; a count of 600,000
            // reads 262,144, 262,144 and then 75,712.
            while (count > 0)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)), ct);
                if (n == 0) throw new IOException(TextCatalog.T("Hash sırasında dosya kısaldı.")); hash.AppendData(buffer, 0, n); count -= n;
            }
            // A single extra byte after the bound means the stream is longer than count and fails
            // the hash.
            if (await stream.ReadAsync(buffer.AsMemory(0, 1), ct) > 0) throw new IOException(TextCatalog.T("Hash sırasında dosya büyüdü."));
            return hash.GetHashAndReset();
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer, true); }
    }
    /// <summary>
    /// Pauses on the thread pool, then waits for execution so no run is active, disposes every
    /// pooled connection while collecting errors, and always disposes the semaphores.
    /// </summary>
    public async ValueTask DisposeAsync() { await Task.Run(Pause); await execution.WaitAsync(); try { var errors = new List<Exception>(); while (pool.TryTake(out var remote)) { try { await remote.DisposeAsync(); } catch (Exception e) { errors.Add(e); } } if (errors.Count > 0) throw new AggregateException(errors); } finally { execution.Release(); execution.Dispose(); connectionSlots.Dispose(); segmentExecution.Dispose(); } }
}
/// <summary>A pooled connection lent to a segment worker: every call goes to the inner connection, and disposal hands it back once.</summary>
sealed class RemoteLease(IRemoteFileSystem inner, Func<IRemoteFileSystem, Task> release) : IRemoteFileSystem
{
    int released;
    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct = default) => inner.ListAsync(path, ct);
    public Task<FileStamp> StatAsync(string path, CancellationToken ct = default) => inner.StatAsync(path, ct);
    public Task<Stream> OpenReadAsync(string path, CancellationToken ct = default) => inner.OpenReadAsync(path, ct);
    public Task<Stream> OpenWriteAsync(string path, bool resume, CancellationToken ct = default) => inner.OpenWriteAsync(path, resume, ct);
    public Task<bool> ExistsAsync(string path, CancellationToken ct = default) => inner.ExistsAsync(path, ct);
    public Task RenameAsync(string source, string target, CancellationToken ct = default) => inner.RenameAsync(source, target, ct);
    public Task CreateDirectoryAsync(string path, CancellationToken ct = default) => inner.CreateDirectoryAsync(path, ct);
    public Task DeleteAsync(string path, bool directory, CancellationToken ct = default) => inner.DeleteAsync(path, directory, ct);
    public async ValueTask DisposeAsync() { if (Interlocked.Exchange(ref released, 1) == 0) await release(inner); }
}
