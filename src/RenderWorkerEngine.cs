/*
 * Runs a render worker that claims jobs from a shared queue, copies their scene and frame inputs
 * into a local cache, renders them through an executor and publishes each outcome back to the
 * queue. RunAsync holds an exclusive lock file, clears finished cache state, marks crashed renders
 * as interrupted, then calls RunOneAsync repeatedly. Each pass first resumes or publishes local
 * spools left from earlier work, then claims at most one queued job. A job either renders and
 * publishes in one pass through RenderAsync, or, with a staged executor and a postprocess queue,
 * stops at a rendered.json checkpoint and moves to a background finishing task tracked in the
 * finishing map. The marker files job.json, outcome.json, rendered.json and published.json in each
 * jobs/<id> spool decide recovery, publication and cleanup, and directories are removed by moving
 * them into retired/ before deleting.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Teltazo.Rendering;

public sealed partial class RenderWorkerEngine
{
    /// <summary>
    /// Shared queue used for claims, status updates, heartbeats, cancellation checks, input
    /// downloads and result publication.
    /// </summary>
    private readonly RenderQueue queue;
    /// <summary>
    /// Absolute cache root; every cache-relative path below is resolved against it through
    /// SafePath.
    /// </summary>
    private readonly string cache;
    /// <summary>
    /// Validated worker id written into claims and statuses; PublishOutcomeAsync refuses to publish
    /// when claim.json names a different worker.
    /// </summary>
    private readonly string worker;
    /// <summary>
    /// Without SupportsJob, a job's Device must match one of these case-insensitively; the
    /// heartbeat reports them joined with commas.
    /// </summary>
    private readonly string[] devices;
    private readonly IRenderJobExecutor executor;
    /// <summary>
    /// Id reported by Heartbeat while a render or its upload runs; when null, the heartbeat falls
    /// back to the first unfinished finishing task.
    /// </summary>
    private string? activeJob;

    /// <summary>
    /// The cache path is made absolute before anything else so SafePath and the reparse-point check
    /// all work against one root. The jobs and scenes folders are created here because the sweeps
    /// and RunOneAsync enumerate them without checking that they exist.
    /// </summary>
    public RenderWorkerEngine(RenderQueue queue, string cache, string worker,
                              string[] devices, IRenderJobExecutor executor)
    {
        this.queue = queue;
        this.cache = Path.GetFullPath(cache);
        this.worker = RenderQueue.ValidateId(worker);
        this.devices = devices;
        this.executor = executor;
        Directory.CreateDirectory(this.cache);
        Directory.CreateDirectory(Path.Combine(this.cache, "jobs"));
        Directory.CreateDirectory(Path.Combine(this.cache, "scenes"));
    }

    public Action<string>? Log { get; set; }
    public Action? Started { get; set; }
    /// <summary>
    /// Only reported in heartbeats; the default job filter in RunOneAsync compares Engine with the
    /// literal "CYCLES_DIRECT" on its own.
    /// </summary>
    public string[] Engines { get; init; } = ["CYCLES_DIRECT"];

    /// <summary>
    /// When set, its answer replaces the default engine and device filter entirely.
    /// </summary>
    public Func<CyclesJob, bool>? SupportsJob { get; init; }
    /// <summary>
    /// When set, RunAsync and RunOneAsync claim nothing while Frames.Active is at or above
    /// Frames.Limit, and each job also needs a ticket from TryBeginAsync.
    /// </summary>
    public AdaptiveRenderScheduler? Scheduler { get; init; }
    /// <summary>
    /// When set and TryEnter returns null, RunOneAsync ends the pass without looking at further
    /// candidates.
    /// </summary>
    public AdaptiveConcurrencyGate? FrameAdmission { get; init; }
    /// <summary>
    /// Together with an executor implementing IStagedRenderJobExecutor this selects the
    /// checkpoint-and-finish path over the single-pass RenderAsync.
    /// </summary>
    public RenderPostprocessQueue? PostprocessQueue { get; init; }
    /// <summary>
    /// Polled at several points; true stops new claims while work already claimed runs on.
    /// </summary>
    public Func<bool>? StopAfterCurrentJobs { get; init; }
    /// <summary>
    /// When set, candidates come from its snapshot instead of queue.ReadJobs, and each candidate
    /// must be reserved before it is tried.
    /// </summary>
    public RenderJobDiscovery? Discovery { get; init; }
    /// <summary>
    /// When false, a pass still publishes local spools and sweeps scenes but claims nothing.
    /// </summary>
    public bool AcceptNewJobs { get; init; } = true;
    public string? WorkerGroupId { get; init; }
    public string? SchedulingMode { get; init; }
    // Reported by the heartbeat: active, limit and ceiling of concurrent Cycles renders.
    public Func<(int, int, int)>? CyclesConcurrency { get; init; }

    private string SceneRoot => RenderQueue.SafePath(cache, "scenes");

    /// <summary>
    /// A scene is cached once per SceneId and counts as complete only when verified.json exists. A
    /// fresh download goes into a unique scene-downloads/&lt;guid&gt; folder, gets its manifest
    /// written, and is then moved to its final name, so the scene folder appears together with its
    /// marker. After a successful move the temporary path is gone and the retirement in finally
    /// returns early; after a failure it clears the partial download.
    /// </summary>
    private async Task<string> PrepareSceneAsync(CyclesJob job, CancellationToken token)
    {
        string scene = RenderQueue.SafePath(cache, "scenes/" + RenderQueue.ValidateId(job.SceneId));
        if (!File.Exists(Path.Combine(scene, "verified.json")))
        {
            string relative = "scene-downloads/" + Guid.NewGuid().ToString("N");
            string temporary = RenderQueue.SafePath(cache, relative);
            try
            {
                await queue.DownloadSceneAsync(job, temporary, token);
                RenderQueue.WriteJson(Path.Combine(temporary, "verified.json"), job.SceneFiles);
                Directory.Move(temporary, scene);
            }
            finally
            {
                RetireCacheDirectory(relative);
            }
        }
        else
        {
            // The cached manifest must match the job exactly: the same number of entries and every
            // key mapping to an equal RenderFile. For example, a cache listing geometry.bin and a
            // texture against a job listing only geometry.bin fails on the count of 2 against 1.
            var cached = RenderQueue.ReadJson<Dictionary<string, RenderFile>>(Path.Combine(scene, "verified.json"));
            if (cached.Count != job.SceneFiles.Count ||
                cached.Any(p => !job.SceneFiles.TryGetValue(p.Key, out var required) || required != p.Value))
                throw new InvalidDataException("A geometry revision was reused with different contents.");
        }
        return scene;
    }

    // Once a job reaches a terminal state its downloaded frame input and working
    // directory are volatile; the collected result is kept only for a completed job.
    private void TrimOutcomePayload(string spool, RenderStatus outcome)
    {
        // The id comes from the spool's folder name and is validated, so the paths below stay
        // inside jobs/. Non-terminal states return untouched. A Failed, Cancelled or Interrupted
        // outcome loses frame, working and result; a Completed one keeps result for
        // PublishResultAsync. A second call for the same spool finds the folders gone and changes
        // nothing.
        string jobRelative = "jobs/" + RenderQueue.ValidateId(Path.GetFileName(spool));
        if (outcome.State is not (RenderJobState.Failed or RenderJobState.Cancelled
            or RenderJobState.Interrupted or RenderJobState.Completed))
            return;
        RetireCacheDirectory(jobRelative + "/frame");
        RetireCacheDirectory(jobRelative + "/working");
        if (outcome.State != RenderJobState.Completed)
            RetireCacheDirectory(jobRelative + "/result");
    }

    /// <summary>
    /// The directory first leaves its original name by a move into retired/&lt;guid&gt; and is only
    /// then deleted. A deletion that fails leaves the moved copy for SweepRetiredCache. Errors are
    /// logged rather than thrown, so callers may retire after publishing without risking the
    /// published result.
    /// </summary>
    private void RetireCacheDirectory(string relative)
    {
        try
        {
            // Nothing is moved or deleted when the cache root itself is a reparse point; the
            // IOException lands in the logging catch below.
            if ((File.GetAttributes(cache) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Refusing cleanup through a linked worker cache.");
            string source = RenderQueue.SafePath(cache, relative);
            if (!Directory.Exists(source)) return;
            string retired = RenderQueue.SafePath(cache, "retired");
            Directory.CreateDirectory(retired);
            string id = Guid.NewGuid().ToString("N");
            // TryRetire receives the move as a callback and returns false when it did not move the
            // folder.
            if (!RenderSceneCacheLease.TryRetire(source, () => Directory.Move(source, RenderQueue.SafePath(retired, id))))
                return; // An unknown/stale reader owns it until explicit sweeping.
            RenderQueue.DeleteGeneratedDirectory(cache, "retired/" + id);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Cache hygiene must not discard the successful result just published.
            Log?.Invoke("Cache cleanup deferred (" + relative + "): " + exception.Message);
        }
    }
    /// <summary>
    /// Keeps a small record of each published job under history/&lt;job id&gt;: selected job fields
    /// with only the geometry.bin scene entry, the outcome, up to two small JSON files copied from
    /// the spool, and a published.json timestamp. It runs before the spool is retired because it
    /// reads from it. Any failure is logged only, since the outcome is already in the queue.
    /// </summary>
    private void SaveCompletionHistory(CyclesJob job, RenderStatus outcome, string spool)
    {
        try
        {
            string jobDirectory = RenderQueue.SafePath(cache, "history/" + RenderQueue.ValidateId(job.Id));
            var geometry = new Dictionary<string, RenderFile>();
            if (job.SceneFiles.TryGetValue("geometry.bin", out var binary)) geometry.Add("geometry.bin", binary);
            RenderQueue.WriteJson(Path.Combine(jobDirectory, "job.json"), new
            {
                job.Id, job.BatchId, job.Frame, job.Samples, job.Width, job.Height,
                job.Device, job.CapturePreset, SceneFiles = geometry
            });
            RenderQueue.WriteJson(Path.Combine(jobDirectory, "outcome.json"), new
            {
                outcome.State,
                Message = outcome.Message[..Math.Min(outcome.Message.Length, 4096)]
            });
            foreach (var auxiliaryRelative in new[] { "adaptive-job.json", "result/Final.timings.json" })
            {
                string source = RenderQueue.SafePath(spool, auxiliaryRelative);
                // Missing files and files over 64 KiB are skipped. The copy is parsed into a
                // JsonElement and rewritten, so a malformed file raises JsonException, which ends
                // this history write through the catch below.
                if (!File.Exists(source) || new FileInfo(source).Length > 65536) continue;
                string destination = RenderQueue.SafePath(jobDirectory, auxiliaryRelative);
                RenderQueue.WriteJson(destination, RenderQueue.ReadJson<JsonElement>(source));
            }
            RenderQueue.WriteJson(Path.Combine(jobDirectory, "published.json"),
                new { PublishedAt = DateTimeOffset.UtcNow });
            // Keeps the newest 128 GUID-named history folders, ordered by their published.json
            // write time. With 130 folders, the two oldest are retired. A folder without
            // published.json gets the earliest possible time from File.GetLastWriteTimeUtc and
            // sorts last.
            var completed = new DirectoryInfo(Path.GetDirectoryName(jobDirectory)!)
                .EnumerateDirectories()
                .Where(directory => Guid.TryParseExact(directory.Name, "N", out _))
                .OrderByDescending(directory => File.GetLastWriteTimeUtc(
                    Path.Combine(directory.FullName, "published.json")))
                .Skip(128)
                .ToArray();
            foreach (var obsolete in completed)
                RetireCacheDirectory("history/" + obsolete.Name);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                          JsonException or InvalidDataException)
        {
            Log?.Invoke("Completion timing history unavailable: " + exception.Message);
        }
    }

    /// <summary>
    /// Deletes GUID-named leftovers in retired/; each failure is logged and the loop moves on to
    /// the next folder.
    /// </summary>
    private void SweepRetiredCache()
    {
        string retired = RenderQueue.SafePath(cache, "retired");
        if (!Directory.Exists(retired)) return;
        foreach (string directory in Directory.EnumerateDirectories(retired))
        {
            string name = Path.GetFileName(directory);
            if (!Guid.TryParseExact(name, "N", out _)) continue;
            try { RenderQueue.DeleteGeneratedDirectory(cache, "retired/" + name); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                              InvalidDataException)
            {
                Log?.Invoke("Cache cleanup deferred (retired/" + name + "): " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Runs at start, at every pass and at shutdown. Spools with a live finishing task are skipped
    /// because that task still reads them. A spool is retired only once published.json exists, so
    /// unpublished outcomes and checkpoints survive.
    /// </summary>
    private void SweepFinishedCache()
    {
        SweepRetiredCache();
        foreach (string directory in Directory.EnumerateDirectories(RenderQueue.SafePath(cache, "jobs")))
        {
            string id = Path.GetFileName(directory);
            if (!Guid.TryParseExact(id, "N", out _) || finishing.ContainsKey(id)) continue;
            // Only spools whose outcome was already published are retired.
            if (File.Exists(Path.Combine(directory, "published.json"))) RetireCacheDirectory("jobs/" + id);
        }
        string transfers = RenderQueue.SafePath(cache, "scene-downloads");
        if (Directory.Exists(transfers))
        {
            // Directories with a valid GUID are private per-download cache entries.
            // A shutdown can stop a copy before the success/failure paths retire
            // it, so reclaiming them here cannot remove recoverable state.
            // Unexpected names remain untouched.
            foreach (string transfer in Directory.EnumerateDirectories(transfers))
            {
                string id = Path.GetFileName(transfer);
                if (Guid.TryParseExact(id, "N", out _))
                    RetireCacheDirectory("scene-downloads/" + id);
            }
        }

        // Leftover temporary scene copies named "<guid>.tmp.<guid>" are retired as well.
        foreach (string transient in Directory.EnumerateDirectories(SceneRoot))
        {
            string name = Path.GetFileName(transient);
            // A matching name is 69 characters: a 32-character GUID, the 5 characters ".tmp.",
            // then another 32-character GUID starting at index 37.
            if (name.Length == 69 && name.Substring(32, 5) == ".tmp." &&
                Guid.TryParseExact(name[..32], "N", out _) &&
                Guid.TryParseExact(name[37..], "N", out _))
                RetireCacheDirectory("scenes/" + name);
        }
    }

    // A promoted immutable scene has a valid random version name and a verified.json
    // marker. Remove only versions that the currently known queue and the local
    // unpublished spools can no longer reference.
    private void SweepUnusedScenes(IEnumerable<CyclesJob> pending)
    {
        try
        {
            var required = new HashSet<string>(pending.Select(job => job.SceneId), StringComparer.Ordinal);
            foreach (string directory in Directory.EnumerateDirectories(RenderQueue.SafePath(cache, "jobs")))
            {
                // Local spools are only volatile recovery state once published.
                // An unpublished descriptor remains the authority for any scene it may restore.
                if (File.Exists(Path.Combine(directory, "published.json"))) continue;
                string descriptor = Path.Combine(directory, "job.json");
                if (File.Exists(descriptor))
                    required.Add(RenderQueue.ReadJson<CyclesJob>(descriptor).SceneId);
            }
            foreach (string directory in Directory.EnumerateDirectories(SceneRoot))
            {
                string name = Path.GetFileName(directory);
                if (Guid.TryParseExact(name, "N", out _) && !required.Contains(name))
                    RetireCacheDirectory("scenes/" + name);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                          JsonException or InvalidDataException)
        {
            // Disk metadata or a NAS read cannot be allowed to discard fetched input.
            Log?.Invoke("Scene-cache cleanup deferred: " + exception.Message);
        }
    }

    /// <summary>
    /// Opening worker.lock with FileShare.None throws when another instance holds the same cache,
    /// before Started runs or anything is touched. The sweep runs before RecoverInterrupted, so
    /// published spools are already gone when unpublished ones without an outcome are marked
    /// Interrupted and later published by RunOneAsync.
    /// </summary>
    public async Task RunAsync(CancellationToken token)
    {
        using var instanceLock = new FileStream(Path.Combine(cache, "worker.lock"), FileMode.OpenOrCreate,
                                                FileAccess.ReadWrite, FileShare.None);
        Started?.Invoke();
        SweepFinishedCache();
        RecoverInterrupted();
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (StopAfterCurrentJobs?.Invoke() == true) break;
                    // With the scheduler's frame slots full, the loop only waits and polls again;
                    // no heartbeat is sent on this path.
                    if (Scheduler is not null && Scheduler.Frames.Active >= Scheduler.Frames.Limit)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), token);
                        continue;
                    }
                    queue.Initialize();
                    Heartbeat();
                    // RunOneAsync returning false means nothing was claimed, so the loop idles for
                    // two seconds before the next pass.
                    if (!await RunOneAsync(token)) await Task.Delay(TimeSpan.FromSeconds(2), token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                // A lost claim (InvalidDataException from PublishOutcomeAsync) also leaves its spool
                // for a later pass instead of stopping the worker.
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    Log?.Invoke("Queue unavailable; local work retained: " + exception.Message);
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                }
            }
        }
        finally
        {
            // Shutdown deliberately drains the finishing queue so accepted native
            // renders reach their outcome instead of being abandoned.
            await DrainPostprocessingAsync();
            // The file lock above proves there is no other live writer.
            SweepFinishedCache();
            // An empty pending list means only unpublished local spools keep their scenes at
            // shutdown.
            SweepUnusedScenes([]);
        }
    }

    /// <summary>
    /// Returns true only after one job was claimed and either fully rendered and published or
    /// handed to finishing; false tells RunAsync to idle. Local spools are handled before anything
    /// new is claimed, so unfinished outcomes are published even when no capacity is free.
    /// </summary>
    public async Task<bool> RunOneAsync(CancellationToken token)
    {
        var fileTime = Stopwatch.StartNew();
        // The snapshot allows removal while iterating; ObserveFinishingAsync never throws, so each
        // completed task is removed.
        foreach (var pending in finishing.ToArray())
        {
            if (!pending.Value.IsCompleted) continue;
            await ObserveFinishingAsync(pending.Value);
            finishing.TryRemove(pending.Key, out _);
        }
        SweepFinishedCache();
        // Spools with a finishing task or published.json are left alone. In staged mode a spool
        // with a checkpoint or an outcome goes back through finishing; otherwise only an outcome
        // is published. A spool holding only job.json stays until RecoverInterrupted gives it an
        // outcome at the next start.
        foreach (string spool in Directory.EnumerateDirectories(Path.Combine(cache, "jobs")))
        {
            if (finishing.ContainsKey(Path.GetFileName(spool)) ||
                File.Exists(Path.Combine(spool, "published.json"))) continue;
            // A staged checkpoint or outcome is resumed through the finishing queue;
            // any other unpublished outcome is published directly.
            if (PostprocessQueue is not null && executor is IStagedRenderJobExecutor &&
                (File.Exists(Path.Combine(spool, "rendered.json")) || File.Exists(Path.Combine(spool, "outcome.json"))))
                await QueueFinishingAsync(spool, null, token);
            else if (File.Exists(Path.Combine(spool, "outcome.json")))
                await PublishOutcomeAsync(spool, token);
        }
        // Capacity and the stop request are checked only after local spools are processed, so
        // recovery still runs when no new job may start.
        if (Scheduler is not null && Scheduler.Frames.Active >= Scheduler.Frames.Limit) return false;
        if (StopAfterCurrentJobs?.Invoke() == true) return false;
        double recoverySeconds = fileTime.Elapsed.TotalSeconds;
        RenderJobDiscovery.DiscoverySnapshot? discovered = Discovery?.Snapshot();
        // Snapshot jobs are wrapped with a fresh RenderStatus; their real queue state is checked
        // per candidate through IsUnclaimedQueued.
        IReadOnlyList<RenderQueueEntry> entries = discovered is not null
            ? [.. discovered.Jobs.Select(job => new RenderQueueEntry(job, new RenderStatus()))]
            : queue.ReadJobs();
        // The scene sweep runs before the pause and AcceptNewJobs checks, so unused scenes are
        // reclaimed even while the worker takes no new jobs.
        SweepUnusedScenes(entries.Where(entry => entry.Status.State is
            RenderJobState.Queued or RenderJobState.Rendering or RenderJobState.Publishing)
            .Select(entry => entry.Job));
        if (!AcceptNewJobs || queue.IsPaused) return false;
        double queueScanSeconds = fileTime.Elapsed.TotalSeconds - recoverySeconds;
        // Only a direct queue read that takes a second or longer is logged.
        if (discovered is null && queueScanSeconds >= 1)
            Log?.Invoke($"NAS queue scan took {queueScanSeconds:F3}s ({entries.Count} entries)");
        double selectionStarted = fileTime.Elapsed.TotalSeconds;
        foreach (var entry in entries)
        {
            token.ThrowIfCancellationRequested();
            if (StopAfterCurrentJobs?.Invoke() == true) return false;
            // Because && binds tighter than ??, the default is Engine == "CYCLES_DIRECT" && device
            // match, used only when SupportsJob is null or absent; a set SupportsJob decides
            // alone.
            if (entry.Status.State != RenderJobState.Queued || !(SupportsJob?.Invoke(entry.Job) ??
                entry.Job.Engine == "CYCLES_DIRECT" &&
                devices.Contains(entry.Job.Device, StringComparer.OrdinalIgnoreCase))) continue;
            using RenderJobDiscovery.Reservation? reservation = Discovery?.TryReserve(entry.Job.Id);
            // The reservation declared with using is disposed at the end of each iteration,
            // including on continue.
            if (Discovery is not null && reservation is null) continue;
            // A snapshot can be stale, so the shared queue is asked again whether the job is still
            // queued and unclaimed.
            if (discovered is not null && !queue.IsUnclaimedQueued(entry.Job.Id))
            {
                reservation?.RetryDiscovery();
                continue;
            }
            // A job that is not yet released is left for a later discovery.
            if (!queue.IsReleased(entry.Job)) { reservation?.RetryDiscovery(); continue; }
            // Every attempt gets a fresh claim token.
            var claim = new RenderClaim(worker, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow);
            // A cancelled job is claimed before frame admission and the scheduler, so it takes no
            // frame slot. Its spool gets job.json and outcome.json first, so a failed publication
            // leaves it for the resumption loop of a later pass.
            if (queue.IsCancellationRequested(entry.Job.Id))
            {
                if (!queue.TryClaim(entry.Job, claim)) { reservation?.RetryDiscovery(); continue; }
                reservation?.Claimed();
                // A cancelled job is claimed and published as cancelled without
                // downloading anything.
                string spool = Path.Combine(cache, "jobs", entry.Job.Id);
                Directory.CreateDirectory(spool);
                RenderQueue.WriteJson(Path.Combine(spool, "job.json"), entry.Job);
                RenderQueue.WriteJson(Path.Combine(spool, "outcome.json"),
                    new RenderStatus { State = RenderJobState.Cancelled, Worker = worker, Message = "Cancelled" });
                await PublishOutcomeAsync(spool, token);
                continue;
            }
            using var frameSlot = FrameAdmission?.TryEnter();
            // Unlike the scheduler check below, a refused frame slot ends the whole pass.
            if (FrameAdmission is not null && frameSlot is null) return false;
            AdaptiveRenderScheduler.Ticket? ticket = Scheduler is null ? null :
                await Scheduler.TryBeginAsync(entry.Job, token);
            // A refused ticket only skips this candidate; the scheduler may still accept another
            // job.
            if (Scheduler is not null && ticket is null) continue;
            try
            {
                // Checked again because TryBeginAsync may have waited.
                if (StopAfterCurrentJobs?.Invoke() == true) return false;
                // A failed claim means another worker won the job; the reservation is returned for
                // later discovery.
                if (!queue.TryClaim(entry.Job, claim))
                {
                    reservation?.RetryDiscovery();
                    continue;
                }
                reservation?.Claimed();
                if (ticket is not null) ticket.Claimed = true;
                // Capture the queue selection/reservation overhead while the
                // frame still owns its worker slot and exclusive claim.
                string admittedDiscovery = discovered is null
                    ? $"NAS queue scan {queueScanSeconds:F3}s ({entries.Count} entries)"
                    : $"shared pending-cache lookup {queueScanSeconds:F3}s ({entries.Count} candidates); " +
                      $"last background discovery {discovered.ScanSeconds:F3}s / {discovered.MetadataReads} metadata reads";
                // These timings are logged here and appended to Stages.log by the render methods.
                string discoveryFacts =
                    $"Claimed frame: local recovery {recoverySeconds:F3}s; " +
                    admittedDiscovery +
                    $"; selection/claim {fileTime.Elapsed.TotalSeconds - selectionStarted:F3}s";
                Log?.Invoke(discoveryFacts);

                if (PostprocessQueue is not null &&
                    executor is IStagedRenderJobExecutor staged)
                {
                    string staging = await RenderStagedAsync(entry.Job, staged, token, discoveryFacts);
                    // Hand the frame to the background finishing queue, which now
                    // owns the scheduler ticket.
                    await QueueFinishingAsync(staging, ticket, token);
                    // The finishing task or QueueFinishingAsync's cancel path now owns the ticket;
                    // clearing it keeps the finally below from disposing it twice.
                    ticket = null;
                }
                else
                {
                    await RenderAsync(entry.Job, token, discoveryFacts);
                }
                // The frame slot's using ends here, so in staged mode the slot is held until
                // handoff, and in single-pass mode until publication finishes.
                return true;
            }
            finally
            {
                if (ticket is not null) await ticket.DisposeAsync();
            }
        }
        return false;
    }
    /// <summary>
    /// Single-pass render. renderToken is cancelled by a queue cancellation and given to the
    /// download and the executor; monitorToken only stops the progress loop. Both link to
    /// workerToken, so a worker stop ends both. The outcome always reaches outcome.json in finally
    /// before publication, so a crash after that point is recovered by a later pass publishing the
    /// spool.
    /// </summary>
    private async Task RenderAsync(CyclesJob job, CancellationToken workerToken, string discovery)
    {
        activeJob = job.Id;
        string spool = Path.Combine(cache, "jobs", job.Id);
        Directory.CreateDirectory(spool);
        RenderQueue.WriteJson(Path.Combine(spool, "job.json"), job);
        using var renderToken = CancellationTokenSource.CreateLinkedTokenSource(workerToken);
        using var monitorToken = CancellationTokenSource.CreateLinkedTokenSource(workerToken);
        // Written by the executor's progress callback and read by the monitor, both through
        // Volatile.
        var latest = new CyclesProgress(1, 0, "Copying scene to local disk", job.Device);
        string? previewPath = null;
        int previewSequence = 0;
        RenderStatus outcome = new() { State = RenderJobState.Rendering, Worker = worker, Message = "Starting" };
        var inputTime = Stopwatch.StartNew();
        // Started before the try so progress and heartbeats cover the scene copy too.
        var monitor = MonitorProgressAsync();
        try
        {
            if (queue.IsCancellationRequested(job.Id)) renderToken.Cancel();
            // A job cancelled before any download ends here as Cancelled.
            renderToken.Token.ThrowIfCancellationRequested();
            string scene = await PrepareSceneAsync(job, renderToken.Token);
            string frame = Path.Combine(spool, "frame");
            await queue.DownloadInputAsync(job, frame, renderToken.Token);
            string working = Path.Combine(spool, "working");
            Directory.CreateDirectory(working);
            File.AppendAllText(Path.Combine(working, "Stages.log"),
                $"{DateTimeOffset.UtcNow:O} Worker: {discovery}; input/cache transfer and verification {inputTime.Elapsed.TotalSeconds:F3}s\r\n",
                new UTF8Encoding(false));
            Log?.Invoke("Rendering " + job.Name + " [" + job.Id + "]");
            await executor.ExecuteAsync(job, scene, frame, working,
                progress => Volatile.Write(ref latest, progress),
                job.Delivery == RenderDeliveryMode.CompletionOnly ? null : async (png, samples, cancel) =>
                {
                    // The first preview becomes previews/preview-000001.png in the shared job
                    // folder. It is copied to a .tmp name and then moved, so readers never see a
                    // half-written PNG.
                    string relative = "previews/preview-" + Interlocked.Increment(ref previewSequence).ToString("D6") + ".png";
                    string target = RenderQueue.SafePath(queue.JobDirectory(job.Id), relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    string temporary = target + ".tmp";
                    await using (var source = File.OpenRead(png))
                    await using (var output = File.Create(temporary))
                        await source.CopyToAsync(output, cancel);
                    File.Move(temporary, target);
                    Volatile.Write(ref previewPath, relative);
                }, renderToken.Token);
            // A cancellation that arrives while the executor is returning still produces Cancelled
            // instead of Completed.
            renderToken.Token.ThrowIfCancellationRequested();
            // Copies the render output into spool/result, which PublishOutcomeAsync uploads.
            CyclesOutput.CollectResult(working, Path.Combine(spool, "result"));
            outcome = new RenderStatus { State = RenderJobState.Completed, Worker = worker,
                                         Percent = 100, Samples = job.Samples, Message = "Complete" };
        }
        catch (OperationCanceledException)
        {
            // A normal queue cancellation is deliberately not automatic retry
            // work. An explicit worker-stop cancellation remains recoverable.
            outcome = new RenderStatus {
                State = workerToken.IsCancellationRequested ? RenderJobState.Interrupted : RenderJobState.Cancelled,
                Worker = worker,
                Message = workerToken.IsCancellationRequested
                    ? "Worker stopped; retry to render again"
                    : "Cancelled"
            };
        }
        catch (Exception exception)
        {
            // The queue receives only the exception message; the full exception goes to the log.
            outcome = new RenderStatus {
                State = RenderJobState.Failed, Worker = worker, Message = exception.Message
            };
            Log?.Invoke("Failed: " + exception);
        }
        finally
        {
            // The monitor is stopped and awaited first, so none of its Rendering updates can land
            // after the final status written during publication.
            monitorToken.Cancel();
            try { await monitor; } catch (OperationCanceledException) { }
            outcome.Preview = previewPath;
            if (Scheduler is not null) await Scheduler.RecordRenderOutcomeAsync(job, outcome);
            // outcome.json is written after the scheduler has recorded the outcome and before any
            // trimming.
            RenderQueue.WriteJson(Path.Combine(spool, "outcome.json"), outcome);
            // Retain logs/previews and the result of a completed render; volatile
            // inputs and working files are retired.
            TrimOutcomePayload(spool, outcome);
            activeJob = null;
        }
        // If the worker is stopping during publication, the spool keeps outcome.json without
        // published.json and is published after restart; other errors go up to RunAsync.
        try { await PublishOutcomeAsync(spool, workerToken); return; }
        catch (OperationCanceledException) when (workerToken.IsCancellationRequested) { return; }

        async Task MonitorProgressAsync()
        {
            // Every two seconds it checks for cancellation, sends a heartbeat and posts progress;
            // I/O errors are logged and retried on the next tick. Task.Delay ends the loop by
            // throwing OperationCanceledException, which the finally above swallows.
            while (!monitorToken.IsCancellationRequested)
            {
                try
                {
                    if (queue.IsCancellationRequested(job.Id)) renderToken.Cancel();
                    Heartbeat();
                    var progress = Volatile.Read(ref latest);
                    queue.Update(job.Id, new RenderStatus {
                        State = RenderJobState.Rendering, Worker = worker, Percent = progress.Percent, Samples = progress.Samples,
                        Message = progress.Message, Preview = Volatile.Read(ref previewPath)
                    });
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    Log?.Invoke("Progress pending: " + exception.Message);
                }
                await Task.Delay(TimeSpan.FromSeconds(2), monitorToken.Token);
            }
        }
    }

    /// <summary>
    /// Requires job.json and outcome.json in the spool. published.json is written before the spool
    /// is retired, so a failed retirement leaves a spool that later sweeps retire instead of
    /// publishing it again. ownActiveJob is false when called from the finishing-cancel path.
    /// </summary>
    private async Task PublishOutcomeAsync(string spool, CancellationToken token, bool ownActiveJob = true)
    {
        var job = RenderQueue.ReadJson<CyclesJob>(Path.Combine(spool, "job.json"));
        // A job removed from the queue is marked published and dropped without touching queue
        // state.
        if (queue.WasRemoved(job.Id))
        {
            RenderQueue.WriteJson(Path.Combine(spool, "published.json"), new { PublishedAt = DateTimeOffset.UtcNow });
            RetireCacheDirectory("jobs/" + job.Id);
            return;
        }
        // Throws InvalidDataException when another worker now owns the claim, leaving the spool
        // unpublished.
        var claim = RenderQueue.ReadJson<RenderClaim>(Path.Combine(queue.JobDirectory(job.Id), "claim.json"));
        if (claim.Worker != worker) throw new InvalidDataException("Worker no longer owns this job.");
        var outcome = RenderQueue.ReadJson<RenderStatus>(Path.Combine(spool, "outcome.json"));
        // A cancel request that wins immediately before publication must
        // outrank a completed result.
        if (queue.IsCancellationRequested(job.Id) && outcome.State == RenderJobState.Completed)
        {
            outcome = new RenderStatus { State = RenderJobState.Cancelled, Worker = worker,
                                         Message = "Cancelled before publication" };
            RenderQueue.WriteJson(Path.Combine(spool, "outcome.json"), outcome);
        }
        // Idempotently trim again for the outcome actually being published.
        TrimOutcomePayload(spool, outcome);
        if (outcome.State == RenderJobState.Completed)
        {
            // 98 percent marks the upload phase, after staged renders reported 93 while waiting.
            queue.Update(job.Id, new RenderStatus {
                State = RenderJobState.Publishing, Worker = worker, Percent = 98,
                Message = "Copying finished result to shared folder"
            });
            using var publishing = CancellationTokenSource.CreateLinkedTokenSource(token);
            if (ownActiveJob) activeJob = job.Id;
            // Task.Run gets CancellationToken.None so the loop always starts; it stops through the
            // publishing token, which is linked to the caller's token.
            var heartbeat = Task.Run(async () =>
            {
                while (!publishing.IsCancellationRequested)
                {
                    try { Heartbeat(); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Log?.Invoke("Heartbeat pending: " + exception.Message); }
                    await Task.Delay(TimeSpan.FromSeconds(3), publishing.Token);
                }
            }, CancellationToken.None);
            // If the upload throws, neither published.json nor a final status is written, so the
            // next pass retries the whole publication.
            try { await queue.PublishResultAsync(job.Id, Path.Combine(spool, "result"), token); }
            finally
            {
                publishing.Cancel();
                try { await heartbeat; } catch (OperationCanceledException) { }
                if (ownActiveJob) activeJob = null;
            }
        }
        // The terminal status is written only after the result upload, so Completed is posted only
        // once the result has been copied.
        queue.Update(job.Id, outcome);
        if (Scheduler is not null) await Scheduler.PublishedAsync(job, outcome, spool);
        RenderQueue.WriteJson(Path.Combine(spool, "published.json"), new { PublishedAt = DateTimeOffset.UtcNow });
        SaveCompletionHistory(job, outcome, spool);
        RetireCacheDirectory("jobs/" + job.Id);
        Log?.Invoke(job.Name + ": " + outcome.State);
    }

    /// <summary>
    /// Runs only at startup, under the lock. A spool with job.json but no outcome.json was
    /// rendering when the process ended; it is given an Interrupted outcome, which the next pass
    /// publishes. Staged spools with rendered.json are skipped because finishing resumes them.
    /// </summary>
    private void RecoverInterrupted()
    {
        foreach (string directory in Directory.EnumerateDirectories(Path.Combine(cache, "jobs")))
        {
            // A durable stage boundary belongs to finishing recovery.
            if (PostprocessQueue is not null && executor is IStagedRenderJobExecutor &&
                File.Exists(Path.Combine(directory, "rendered.json"))) continue;
            // Only an unpublished job whose outcome was lost in a worker/PC crash
            // is marked restart-needed.
            if (File.Exists(Path.Combine(directory, "job.json")) &&
                !File.Exists(Path.Combine(directory, "outcome.json")))
                RenderQueue.WriteJson(Path.Combine(directory, "outcome.json"),
                    new RenderStatus { State = RenderJobState.Interrupted, Worker = worker,
                                       Message = "Worker restarted during rendering; retry explicitly" });
        }
    }

    private void Heartbeat()
    {
        (int, int, int)? cycles = CyclesConcurrency?.Invoke();
        // When no render is active and no finishing task is unfinished, FirstOrDefault yields a
        // default pair whose Key is null. Without CyclesConcurrency all three Cycles fields are
        // null.
        queue.Heartbeat(new RenderWorkerInfo(worker, Environment.MachineName, string.Join(",", devices), DateTimeOffset.UtcNow,
                                             activeJob ?? finishing.FirstOrDefault(x => !x.Value.IsCompleted).Key) {
            Engines = Engines,
            WorkerGroupId = WorkerGroupId,
            SchedulingMode = SchedulingMode,
            ActiveCycles = cycles?.Item1,
            CyclesLimit = cycles?.Item2,
            CyclesCeiling = cycles?.Item3
        });
    }

    /// <summary>
    /// Maps a spool's folder name to its background finishing task. QueueFinishingAsync adds
    /// entries and RunOneAsync removes completed ones; a present key keeps the spool away from the
    /// sweep and from being queued again.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> finishing = new();

    /// <summary>
    /// Final image path relative to the working folder with forward slashes, plus the rendered
    /// sample count.
    /// </summary>
    private sealed record RenderedCheckpoint(string File, int Samples);

    /// <summary>
    /// Runs only the native render stage and returns the spool for QueueFinishingAsync, whether it
    /// wrote rendered.json or an outcome. The monitor's token is cancelled by queue removal or a
    /// cancel request; the worker token alone decides Interrupted versus Cancelled.
    /// </summary>
    private async Task<string> RenderStagedAsync(CyclesJob job, IStagedRenderJobExecutor staged,
                                                 CancellationToken token, string discovery)
    {
        activeJob = job.Id;
        string spool = Path.Combine(cache, "jobs", job.Id);
        Directory.CreateDirectory(spool);
        RenderQueue.WriteJson(Path.Combine(spool, "job.json"), job);
        await using var monitor = new JobMonitor(this, job, token, "Copying scene to local disk");
        try
        {
            monitor.ThrowIfCancelled();
            var inputTime = Stopwatch.StartNew();
            string scene = await PrepareSceneAsync(job, monitor.Token);
            string frame = Path.Combine(spool, "frame"), working = Path.Combine(spool, "working");
            await queue.DownloadInputAsync(job, frame, monitor.Token);
            Directory.CreateDirectory(working);
            File.AppendAllText(Path.Combine(working, "Stages.log"),
                $"{DateTimeOffset.UtcNow:O} Worker: {discovery}; input/cache transfer and verification {inputTime.Elapsed.TotalSeconds:F3}s\r\n",
                new UTF8Encoding(false));
            var rendered = await staged.RenderAsync(job, scene, frame, working,
                monitor.Report, job.Delivery == RenderDeliveryMode.CompletionOnly ? null : monitor.PreviewAsync, monitor.Token);
            monitor.ThrowIfCancelled();
            // For example, output at working/out/Final.exr gives "out/Final.exr"; it is resolved
            // again through SafePath against working before the existence check.
            string relative = Path.GetRelativePath(working, rendered.Path).Replace('\\', '/');
            if (!File.Exists(RenderQueue.SafePath(working, relative)))
                throw new InvalidDataException("Native render did not produce its final image.");
            // A durable checkpoint lets finishing resume after a restart.
            RenderQueue.WriteJson(Path.Combine(spool, "rendered.json"),
                new RenderedCheckpoint(relative, rendered.Samples));
            // 93 percent with full samples is the same state JobMonitor shows when built with
            // percent 93.
            monitor.Report(new(93, rendered.Samples, "Waiting for finishing queue", job.Device));
            Log?.Invoke("Frame " + job.Id + ": native render checkpoint saved; ready for composition.");
        }
        catch (OperationCanceledException)
        {
            await SaveOutcomeAsync(spool, job, new RenderStatus {
                State = token.IsCancellationRequested ? RenderJobState.Interrupted : RenderJobState.Cancelled,
                Worker = worker,
                Message = token.IsCancellationRequested
                    ? "Worker stopped during native rendering; retry explicitly"
                    : "Cancelled"
            });
        }
        catch (Exception exception)
        {
            await SaveOutcomeAsync(spool, job, new RenderStatus {
                State = RenderJobState.Failed, Worker = worker, Message = exception.Message
            });
        }
        finally
        {
            activeJob = null;
        }
        return spool;
    }

    /// <summary>
    /// Same order as RenderAsync's finally: the scheduler is told first, then outcome.json is
    /// written, then volatile folders are trimmed.
    /// </summary>
    private async Task SaveOutcomeAsync(string spool, CyclesJob job, RenderStatus outcome)
    {
        if (Scheduler is not null) await Scheduler.RecordRenderOutcomeAsync(job, outcome);
        RenderQueue.WriteJson(Path.Combine(spool, "outcome.json"), outcome);
        TrimOutcomePayload(spool, outcome);
    }

    /// <summary>
    /// Polls the queue while a staged stage runs. work is the token handed to rendering or
    /// enqueueing and is cancelled when the job is removed or cancelled; stop only ends polling.
    /// The loop starts in the constructor, so each instance must be disposed to stop it.
    /// </summary>
    private sealed class JobMonitor : IAsyncDisposable
    {
        private readonly RenderWorkerEngine owner;
        private readonly CyclesJob job;
        private readonly CancellationTokenSource work, stop;
        private readonly Task monitoring;
        private CyclesProgress latest;
        private string? preview;
        private int sequence;

        public CancellationToken Token => work.Token;

        public JobMonitor(RenderWorkerEngine owner, CyclesJob job, CancellationToken token, string message, int percent = 1)
        {
            this.owner = owner;
            this.job = job;
            work = CancellationTokenSource.CreateLinkedTokenSource(token);
            stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Only percent 93, the finishing-wait state, starts with the job's full sample count;
            // any other percent starts at zero samples.
            latest = new CyclesProgress(percent, percent == 93 ? job.Samples : 0, message, job.Device);
            monitoring = MonitorAsync();
        }

        public void Report(CyclesProgress progress) => Volatile.Write(ref latest, progress);

        /// <summary>
        /// Checks the queue at once instead of waiting up to two seconds for the polling loop.
        /// </summary>
        public void ThrowIfCancelled()
        {
            if (owner.queue.WasRemoved(job.Id) || owner.queue.IsCancellationRequested(job.Id)) work.Cancel();
            work.Token.ThrowIfCancellationRequested();
        }

        private async Task MonitorAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    if (owner.queue.WasRemoved(job.Id) || owner.queue.IsCancellationRequested(job.Id)) work.Cancel();
                    owner.Heartbeat();
                    var progress = Volatile.Read(ref latest);
                    owner.queue.Update(job.Id, new RenderStatus {
                        State = RenderJobState.Rendering, Worker = owner.worker,
                        Percent = progress.Percent, Samples = progress.Samples, Message = progress.Message,
                        Preview = Volatile.Read(ref preview)
                    });
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    owner.Log?.Invoke("Progress pending: " + exception.Message);
                }
                await Task.Delay(TimeSpan.FromSeconds(2), stop.Token);
            }
        }

        /// <summary>
        /// Same scheme as RenderAsync's preview callback: numbered file, written as .tmp, then
        /// moved into place.
        /// </summary>
        public async Task PreviewAsync(string png, int samples, CancellationToken token)
        {
            string relative = $"previews/preview-{Interlocked.Increment(ref sequence):D6}.png";
            string target = RenderQueue.SafePath(owner.queue.JobDirectory(job.Id), relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            string temporary = target + ".tmp";
            await using (var source = File.OpenRead(png))
            await using (var output = File.Create(temporary))
                await source.CopyToAsync(output, token);
            File.Move(temporary, target);
            Volatile.Write(ref preview, relative);
        }

        /// <summary>
        /// Polling is stopped and awaited before both token sources are disposed, so the loop never
        /// touches a disposed source.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await stop.CancelAsync();
            try { await monitoring; } catch (OperationCanceledException) { }
            stop.Dispose();
            work.Dispose();
        }
    }

    /// <summary>
    /// Never throws: cancellation is ignored and any other failure is logged, leaving the spool's
    /// checkpoint for a later pass.
    /// </summary>
    private async Task ObserveFinishingAsync(Task task)
    {
        try { await task; }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // The native checkpoint remains recoverable; never lose the worker
            // over a postprocess failure.
            Log?.Invoke("Finishing deferred; local checkpoint retained: " + exception.Message);
        }
    }

    /// <summary>
    /// Awaits every registered task without removing entries; RunAsync calls it at shutdown before
    /// the final sweeps.
    /// </summary>
    public async Task DrainPostprocessingAsync()
    {
        foreach (var task in finishing.Values) await ObserveFinishingAsync(task);
    }

    /// <summary>
    /// The finishing closure waits for handoffReady, which is set in finally only after the monitor
    /// declared in the try block has been disposed, so this wait's status updates stop before
    /// finishing work starts. RunContinuationsAsynchronously keeps that finishing work from running
    /// inline inside the finally. If the job is cancelled while waiting, and the worker is not
    /// stopping, it is published as Cancelled under the publication lease, its ticket is released,
    /// and nothing is registered.
    /// </summary>
    private async Task QueueFinishingAsync(string spool,
        AdaptiveRenderScheduler.Ticket? admission, CancellationToken token)
    {
        var wait = Stopwatch.StartNew();
        var job = RenderQueue.ReadJson<CyclesJob>(Path.Combine(spool, "job.json"));
        var handoffReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task finish;
        try
        {
            await using var monitor = new JobMonitor(this, job, token, "Waiting for finishing queue", 93);
            monitor.ThrowIfCancelled();
            // The finisher waits until this handoff is recorded, then releases the
            // scheduler ticket when it is done.
            finish = await PostprocessQueue!.EnqueueAsync(async cancel =>
            {
                try
                {
                    await handoffReady.Task;
                    await FinishStagedAsync(spool, cancel);
                }
                finally { if (admission is not null) await admission.DisposeAsync(); }
            }, token, monitor.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            try
            {
                await SaveOutcomeAsync(spool, job, new RenderStatus { State = RenderJobState.Cancelled,
                    Worker = worker, Message = "Cancelled while waiting for finishing" });
                // Publication is serialized through the finishing queue's publication lease.
                using var publicationLease = await PostprocessQueue!.EnterPublicationAsync(token);
                await PublishOutcomeAsync(spool, token, ownActiveJob: false);
            }
            finally { if (admission is not null) await admission.DisposeAsync(); }
            return;
        }
        finally { handoffReady.TrySetResult(); }
        // Registered by folder name, replacing any earlier entry for the same spool.
        finishing[Path.GetFileName(spool)] = finish;
        // Release the frame slot so the next native render can start while this one finishes.
        admission?.ReleaseFrame();
        Log?.Invoke($"Frame {Path.GetFileName(spool)} handed to finishing queue after {wait.Elapsed.TotalSeconds:F3}s; {PostprocessQueue!.Outstanding}/{PostprocessQueue.Limit} outstanding.");
    }
}
