/*
 * Admits render jobs one at a time into a frame gate and tunes concurrency limits from throughput
 * measured between those jobs. TryBeginAsync admits a job and hands out a Ticket, keyed by a hash
 * of the job's cost-relevant settings. RecordRenderOutcomeAsync and PublishedAsync report each
 * job's result. Disposing the ticket ends it through EndAsync. A periodic ObserveAsync call folds
 * hardware samples into a measurement window and, when enough comparable frames have completed,
 * either proposes trial limits or keeps or rolls back the current trial by comparing frames per
 * minute against the recorded baseline. All mutable state is shared and guarded by one async
 * mutex.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Teltazo.Rendering;

/// <summary>Thread-safe, in-process concurrency policy for rendering jobs.</summary>
public sealed class AdaptiveRenderScheduler
{
    /// <summary>
    /// Single-count semaphore used as an async lock, because several critical sections await
    /// ApplyAsync or the configure callback while holding it.
    /// </summary>
    readonly SemaphoreSlim mutex = new(1, 1);
    /// <summary>
    /// Admitted jobs by job id; an empty map means the scheduler is idle, and a new workload can
    /// only be adopted then.
    /// </summary>
    readonly Dictionary<string, Ticket> active = [];
    /// <summary>
    /// Policy keys of limit sets that lost a trial or were backed off under memory pressure; passed
    /// to Propose so they are not retried, and cleared when the workload changes.
    /// </summary>
    readonly HashSet<string> rejected = [];
    /// <summary>
    /// Called with compositor count and thread count before the gates change, whenever limits are
    /// applied.
    /// </summary>
    readonly Func<int, int, Task> configure;
    /// <summary>
    /// Returns active and waiting compositor counts; any waiting count marks the sampled interval
    /// as backlog time.
    /// </summary>
    readonly Func<(int Active, int Waiting)> composition;
    readonly TimeProvider clock;
    readonly int requestedThreads;
    readonly string session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Latest hardware reading; starts as the machine description and is replaced on every
    /// ObserveAsync.
    /// </summary>
    WorkerResourceSample resources;
    WorkerLimits limits;
    string reason = "Waiting for work; hardware-based starting limits.";
    string? workload;
    string? pipeline;
    bool gpu;
    Window window = new();
    /// <summary>
    /// Set when a completion or ticket end invalidates measurement; consumed by the next
    /// ObserveAsync, which rolls back any running trial.
    /// </summary>
    bool failedWindow;
    bool memoryFailure;
    /// <summary>
    /// Incremented by every ApplyAsync; a ticket whose captured epoch differs from this at
    /// completion spanned a limit change and is not comparable.
    /// </summary>
    int epoch;
    /// <summary>
    /// warmUntil defers measurement after changes and excludes frames started earlier; lastBackoff
    /// spaces memory backoffs at least 30 s apart and blocks proposals for 2 min after one.
    /// </summary>
    DateTimeOffset lastTick, warmUntil, lastBackoff;
    DateTimeOffset activeSince, idleSince;
    /// <summary>
    /// Active time banked when the last job ends, so the next ObserveAsync still counts it;
    /// consumed there and discarded after an idle gap.
    /// </summary>
    double accumulatedActiveSeconds;
    /// <summary>
    /// Non-null exactly while a trial runs; holds the limits a rollback restores.
    /// </summary>
    WorkerLimits? baselineLimits;
    double baselineRate;
    int measurementResets;
    int excludedFrames;
    DateTimeOffset? lastMeasurementResetUtc;
    string? lastMeasurementResetReason;
    string? lastExcludedFrameReason;
    string? invalidationReason;

    public AdaptiveConcurrencyGate Frames { get; }

    public AdaptiveConcurrencyGate Cycles { get; }

    public WorkerLimits Ceiling { get; }

    /// <summary>
    /// Read without the mutex, so it uses a volatile read paired with the volatile write in
    /// ApplyAsync.
    /// </summary>
    public WorkerLimits Limits => Volatile.Read(ref limits);

    public Action<string>? Log { get; init; }

    public AdaptiveRenderScheduler(
        WorkerResourceSample machine,
        WorkerLimits ceiling,
        Func<int, int, Task> configure,
        Func<(int, int)> composition,
        int requestedThreads = 0,
        TimeProvider? clock = null)
    {
        resources = machine;
        Ceiling = ceiling;
        this.configure = configure;
        this.composition = composition;
        this.requestedThreads = requestedThreads;
        this.clock = clock ?? TimeProvider.System;
        // At construction GPU use is assumed whenever the machine reports any GPU; the
        // per-workload device choice replaces this in TryBeginAsync.
        limits = AdaptiveWorkerPolicy.Initial(machine, ceiling, machine.Gpus.Length > 0, requestedThreads);
        Frames = new(limits.Frames);
        Cycles = new(limits.Cycles);
    }

    /// <summary>
    /// Hashes every job setting that affects per-frame cost into an uppercase 64-character SHA-256
    /// hex key. Scene files are sorted ordinally so their order does not change the key, and the
    /// Turntable and Animation recipe entries are dropped so jobs differing only there share a
    /// workload.
    /// </summary>
    public static string WorkloadKey(CyclesJob job)
    {
        // Works on a deep clone so removing entries leaves the job's own recipe untouched.
        JsonObject recipe = (JsonObject)job.Recipe.DeepClone();
        recipe.Remove("Turntable");
        recipe.Remove("Animation");
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Scene = job.SceneFiles.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray(),
            job.Engine,
            job.Width,
            job.Height,
            job.Samples,
            job.Device,
            job.CapturePreset,
            job.RequireLayers,
            job.RetainResultLayers,
            job.HdriDiffusePercentile,
            job.Delivery,
            Recipe = recipe.ToJsonString()
        });
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Returns null instead of waiting when the frame gate is full, the id is already admitted, a
    /// different workload still has active frames, or no frame slot is granted. A workload switch
    /// resets all per-workload state and applies fresh starting limits.
    /// </summary>
    public async Task<Ticket?> TryBeginAsync(CyclesJob job, CancellationToken token)
    {
        // Quick check without the mutex; the frame slot is actually taken by TryEnter further
        // down.
        if (Frames.Active >= Frames.Limit)
        {
            return null;
        }
        // Hashing happens before taking the mutex, keeping serialization and hashing out of the
        // critical section.
        string key = WorkloadKey(job);
        await mutex.WaitAsync(token);
        try
        {
            if (active.ContainsKey(job.Id))
            {
                return null;
            }
            if (key != workload)
            {
                if (active.Count != 0)
                {
                    return null;
                }
                workload = key;
                // Any device string other than CPU, compared case-insensitively, is treated as GPU
                // rendering.
                gpu = !job.Device.Equals("CPU", StringComparison.OrdinalIgnoreCase);
                rejected.Clear();
                pipeline = null;
                baselineLimits = null;
                failedWindow = false;
                memoryFailure = false;
                WorkerLimits initial = AdaptiveWorkerPolicy.Initial(resources, Ceiling, gpu, requestedThreads);
                // Under memory pressure a new workload starts with one frame, one cycles slot and
                // one compositor, keeping the computed thread count.
                if (AdaptiveWorkerPolicy.MemoryPressure(resources, true))
                {
                    initial = initial with { Frames = 1, Cycles = 1, Compositors = 1 };
                }
                await ApplyAsync(initial, "New workload: hardware-based starting limits.");
            }
            // After more than 15 s with nothing active, partial measurements and banked time are
            // discarded and a running trial is rolled back before new work is admitted.
            if (active.Count == 0
                && idleSince != default
                && clock.GetUtcNow() - idleSince > TimeSpan.FromSeconds(15))
            {
                ResetWindow("Work resumed after an idle gap longer than 15 seconds.");
                accumulatedActiveSeconds = 0;
                if (baselineLimits is not null)
                {
                    await RollbackAsync("Trial interrupted by an idle gap.");
                }
            }
            // A null lease means no frame slot was granted, so no ticket is created or recorded.
            IDisposable? lease = Frames.TryEnter();
            if (lease is null)
            {
                return null;
            }
            // The ticket captures the current epoch and limits so its completion can be judged
            // against later changes.
            Ticket ticket = new(this, job.Id, epoch, limits, clock.GetUtcNow(), lease);
            // Marks the start of a busy stretch; ObserveAsync and EndAsync measure active time
            // from here.
            if (active.Count == 0)
            {
                activeSince = clock.GetUtcNow();
            }
            active.Add(job.Id, ticket);
            return ticket;
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>
    /// Reads the denoiser details from spool/result/Final.timings.json, records the completion, and
    /// writes the resulting metadata to adaptive-job.json in the spool. A missing or unreadable
    /// timings file yields "Unavailable", which excludes the frame from measurement.
    /// </summary>
    public async Task PublishedAsync(CyclesJob job, RenderStatus outcome, string spool)
    {
        string observedPipeline = "Unavailable";
        string timings = Path.Combine(spool, "result", "Final.timings.json");
        try
        {
            if (File.Exists(timings))
            {
                using FileStream stream = new(
                    timings,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using JsonDocument document = JsonDocument.Parse(stream);
                observedPipeline = PipelineKey(document.RootElement);
            }
        }
        catch (Exception failure) when (failure is IOException or JsonException or UnauthorizedAccessException)
        {
            observedPipeline = "Unavailable";
        }
        Completion? completion = await RecordCompletionAsync(job, outcome, observedPipeline);
        // Null when the job is not admitted or was already published, so a repeated publication
        // writes nothing.
        if (completion is null)
        {
            return;
        }
        try
        {
            RenderQueue.WriteJson(Path.Combine(spool, "adaptive-job.json"), completion);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            Log?.Invoke("Adaptive job metadata unavailable: " + failure.Message);
        }
    }

    /// <summary>
    /// Stores the render result on the ticket so EndAsync can tell a deferred publication from a
    /// failed render. A memory failure is flagged even when the job is no longer admitted.
    /// </summary>
    internal async Task RecordRenderOutcomeAsync(CyclesJob job, RenderStatus outcome)
    {
        await mutex.WaitAsync();
        try
        {
            if (active.TryGetValue(job.Id, out Ticket? ticket))
            {
                ticket.RenderOutcome = outcome;
            }
            if (IsMemoryFailure(outcome))
            {
                memoryFailure = true;
            }
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>
    /// True only for a Failed status whose message contains one of the phrases, ignoring case; for
    /// example Failed with "Out of memory in kernel" is true, while Completed with the same message
    /// is false.
    /// </summary>
    static bool IsMemoryFailure(RenderStatus outcome) =>
        outcome.State == RenderJobState.Failed && new[] { "out of memory", "out_of_memory", "memory allocation" }
            .Any(text => outcome.Message.Contains(text, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Marks the ticket published and decides whether the frame counts toward throughput: it must
    /// have completed, started in the current epoch, started after warm-up, and have readable,
    /// unchanged pipeline data. For example a frame started in epoch 3 that finishes after limits
    /// moved to epoch 4 is recorded with Comparable false.
    /// </summary>
    internal async Task<Completion?> RecordCompletionAsync(CyclesJob job, RenderStatus outcome, string observedPipeline)
    {
        await mutex.WaitAsync();
        try
        {
            if (!active.TryGetValue(job.Id, out Ticket? ticket) || ticket.Published)
            {
                return null;
            }
            ticket.Published = true;
            DateTimeOffset completed = clock.GetUtcNow();
            bool comparable = outcome.State == RenderJobState.Completed
                && ticket.Epoch == epoch
                && ticket.Started >= warmUntil;
            // Missing timing data only excludes this frame; the window and the known pipeline are
            // kept.
            if (observedPipeline == "Unavailable")
            {
                comparable = false;
                ExcludeFrame(job.Id, "Timing metadata unavailable; preserving prior measurements.");
            }
            else if (outcome.State == RenderJobState.Completed)
            {
                // The first completed frame fixes the pipeline; a later change resets the window
                // and marks it failed, so the next observation rolls back a running trial.
                if (pipeline is not null && pipeline != observedPipeline)
                {
                    invalidationReason = $"Denoising pipeline changed from {pipeline} to {observedPipeline}.";
                    ResetWindow(invalidationReason);
                    comparable = false;
                    failedWindow = true;
                }
                pipeline = observedPipeline;
            }
            if (outcome.State != RenderJobState.Completed)
            {
                invalidationReason = $"Frame {job.Id}: {outcome.State}: {outcome.Message}";
                ResetWindow(invalidationReason);
                failedWindow = true;
                comparable = false;
                if (IsMemoryFailure(outcome))
                {
                    memoryFailure = true;
                }
            }
            // Only the completion time is recorded here; active time and utilization come from
            // ObserveAsync samples.
            if (comparable)
            {
                window.RecordCompletion(completed);
            }
            // Both the start and end epoch are written so readers can see whether limits changed
            // while the frame rendered.
            return new(session, workload!, ticket.Started, completed, ticket.Epoch, epoch, ticket.Limits, comparable, observedPipeline);
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>
    /// Joins the denoiser's Device, Version and FallbackReason with slashes, using "?" for a
    /// missing property; for example {"Denoiser":{"Device":"GPU","Version":2}} gives "GPU/2/?".
    /// Without a Denoiser object the key is "Unknown", which still counts as available.
    /// </summary>
    internal static string PipelineKey(JsonElement root)
    {
        if (!root.TryGetProperty("Denoiser", out JsonElement denoiser) || denoiser.ValueKind != JsonValueKind.Object)
        {
            return "Unknown";
        }
        return string.Join("/", new[] { "Device", "Version", "FallbackReason" }
            .Select(k => denoiser.TryGetProperty(k, out JsonElement value) ? value.ToString() : "?"));
    }

    /// <summary>
    /// Handle for one admitted job; ReleaseFrame frees its frame slot early, and disposal ends the
    /// admission through EndAsync.
    /// </summary>
    public sealed class Ticket : IAsyncDisposable
    {
        readonly AdaptiveRenderScheduler owner;
        internal readonly string JobId;
        internal readonly int Epoch;
        internal readonly WorkerLimits Limits;
        internal readonly DateTimeOffset Started;
        internal readonly IDisposable Lease;
        /// <summary>
        /// Set by RecordCompletionAsync; blocks a second publication and stops EndAsync from
        /// treating the job as abandoned.
        /// </summary>
        internal bool Published;
        internal RenderStatus? RenderOutcome;

        /// <summary>
        /// Set by the caller; EndAsync only judges unpublished tickets that were claimed, so
        /// unclaimed ones end without affecting measurement.
        /// </summary>
        public bool Claimed { get; set; }

        internal Ticket(AdaptiveRenderScheduler owner, string id, int epoch, WorkerLimits limits, DateTimeOffset started, IDisposable lease)
        {
            this.owner = owner;
            JobId = id;
            Epoch = epoch;
            Limits = limits;
            Started = started;
            Lease = lease;
        }

        public void ReleaseFrame() => Lease.Dispose();

        public ValueTask DisposeAsync() => owner.EndAsync(this);
    }

    /// <summary>
    /// Per-job metadata written as adaptive-job.json.
    /// </summary>
    internal sealed record Completion(
        string SessionId,
        string Workload,
        DateTimeOffset StartedUtc,
        DateTimeOffset CompletedUtc,
        int StartEpoch,
        int EndEpoch,
        WorkerLimits Limits,
        bool Comparable,
        string Pipeline);

    /// <summary>
    /// Accumulates duration-weighted hardware readings and comparable completion times between
    /// resets.
    /// </summary>
    sealed class Window
    {
        int completed;
        double seconds, cpu, gpu, cpuSeconds, gpuSeconds, cycleLimit, backlog, frameLimit, peakGpu, peakRam;
        DateTimeOffset? firstCompletion, lastCompletion;

        public bool HasMeasurements => completed > 0 || seconds > 0;

        /// <summary>
        /// Seconds between the first and last comparable completion; decisions need at least 120.
        /// </summary>
        public double CompletionSpanSeconds =>
            firstCompletion is { } first && lastCompletion is { } last
                ? Math.Max(0, (last - first).TotalSeconds)
                : 0;

        public void RecordCompletion(DateTimeOffset now)
        {
            firstCompletion ??= now;
            lastCompletion = now;
            completed++;
        }

        /// <summary>
        /// Weights every reading by the interval length. CPU is averaged only over intervals that
        /// had a CPU reading, and GPU only when every GPU reported utilization and memory, using
        /// the busiest GPU and the largest memory use. RAM peak is total minus available.
        /// </summary>
        public void Add(double duration, WorkerResourceSample s, bool atCycles, bool waiting, bool atFrames)
        {
            seconds += duration;
            if (s.CpuPercent is { } sampledCpu)
            {
                cpu += sampledCpu * duration;
                cpuSeconds += duration;
            }
            if (s.Gpus.Length > 0 && s.Gpus.All(g => g.Utilization is not null && g.UsedMiB is not null && g.TotalMiB is not null))
            {
                gpu += s.Gpus.Max(g => g.Utilization!.Value) * duration;
                gpuSeconds += duration;
                peakGpu = Math.Max(peakGpu, s.Gpus.Max(g => g.UsedMiB!.Value));
            }
            if (s.RamTotalMiB is { } total && s.RamAvailableMiB is { } free)
            {
                peakRam = Math.Max(peakRam, total - free);
            }
            // Time spent at the cycles limit, with a compositor backlog, or at the frame limit;
            // Snapshot turns these into fractions of measured time.
            if (atCycles) cycleLimit += duration;
            if (waiting) backlog += duration;
            if (atFrames) frameLimit += duration;
        }

        /// <summary>
        /// Frames per minute are (completed - 1) * 60 / seconds since the first completion; for
        /// example 11 completions with the first 150 s ago give 10 * 60 / 150 = 4.0. Readings count
        /// as complete when they cover at least 95% of measured time.
        /// </summary>
        public WorkerTuningWindow Snapshot(DateTimeOffset now)
        {
            double span = firstCompletion is { } first ? Math.Max(0, (now - first).TotalSeconds) : 0;
            return new(seconds, completed, completed > 1 && span > 0 ? (completed - 1) * 60d / span : 0,
                cpuSeconds > 0 ? cpu / cpuSeconds : null, gpuSeconds > 0 ? gpu / gpuSeconds : null,
                seconds > 0 ? cycleLimit / seconds : 0, seconds > 0 ? backlog / seconds : 0,
                seconds > 0 ? frameLimit / seconds : 0, peakGpu, peakRam,
                seconds > 0 && gpuSeconds >= seconds * .95,
                seconds > 0 && cpuSeconds >= seconds * .95);
        }
    }

    /// <summary>
    /// Reconfigures compositors and threads first, then resizes the gates, publishes the limits,
    /// bumps the epoch so in-flight frames stop counting, and restarts measurement with a 20 s
    /// warm-up. Callers hold the mutex.
    /// </summary>
    async Task ApplyAsync(WorkerLimits next, string message)
    {
        await configure(next.Compositors, next.Threads);
        Cycles.SetLimit(next.Cycles);
        Frames.SetLimit(next.Frames);
        Volatile.Write(ref limits, next);
        epoch++;
        reason = message;
        ResetWindow(message);
        warmUntil = clock.GetUtcNow().AddSeconds(20);
        Log?.Invoke($"Automatic scheduling [{AdaptiveWorkerPolicy.Key(next)}]: {message}");
    }

    /// <summary>
    /// Requires a running trial: the trial's key is rejected so Propose will not offer it again,
    /// and the baseline limits are reapplied.
    /// </summary>
    async Task RollbackAsync(string message)
    {
        rejected.Add(AdaptiveWorkerPolicy.Key(limits));
        WorkerLimits baseline = baselineLimits!;
        baselineLimits = null;
        await ApplyAsync(baseline, message + " Restored previous limits.");
    }

    /// <summary>
    /// Always starts a new window, but counts and logs the reset only when data was lost or the
    /// cause differs from the last one, so repeated identical resets of an empty window stay
    /// silent.
    /// </summary>
    void ResetWindow(string cause)
    {
        if (window.HasMeasurements || lastMeasurementResetReason != cause)
        {
            measurementResets++;
            lastMeasurementResetUtc = clock.GetUtcNow();
            lastMeasurementResetReason = cause;
            Log?.Invoke("Automatic measurement reset: " + cause);
        }
        window = new();
    }

    /// <summary>
    /// Counts and logs a frame left out of measurement without disturbing the current window.
    /// </summary>
    void ExcludeFrame(string id, string cause)
    {
        excludedFrames++;
        lastExcludedFrameReason = "Frame " + id + ": " + cause;
        Log?.Invoke("Automatic measurement excluded: " + lastExcludedFrameReason);
    }

    /// <summary>
    /// The reference check stops a stale ticket from removing a newer admission under the same id.
    /// A claimed, unpublished ticket whose render completed is merely excluded; otherwise the
    /// window is invalidated. When the last job leaves, its busy stretch is banked for the next
    /// observation.
    /// </summary>
    async ValueTask EndAsync(Ticket ticket)
    {
        await mutex.WaitAsync();
        try
        {
            if (active.TryGetValue(ticket.JobId, out Ticket? held) && ReferenceEquals(held, ticket))
            {
                active.Remove(ticket.JobId);
                ticket.Lease.Dispose();
                if (!ticket.Published && ticket.Claimed)
                {
                    if (ticket.RenderOutcome?.State == RenderJobState.Completed)
                    {
                        ExcludeFrame(ticket.JobId, "Result publication deferred; preserving prior measurements.");
                    }
                    else
                    {
                        failedWindow = true;
                        invalidationReason = "Frame " + ticket.JobId + ": admission ended before a successful render was recorded.";
                        ResetWindow(invalidationReason);
                    }
                }
                if (active.Count == 0)
                {
                    idleSince = clock.GetUtcNow();
                    accumulatedActiveSeconds += Math.Max(0, (idleSince - activeSince).TotalSeconds);
                }
            }
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>Update measurements and adaptive concurrency from one hardware reading.</summary>
    public async Task<AdaptiveWorkerState> ObserveAsync(WorkerResourceSample sample)
    {
        // Only one branch acts per sample, in priority order: sampling or idle gap, stale
        // readings, memory backoff, failed window, then measurement.
        await mutex.WaitAsync();
        try
        {
            DateTimeOffset now = clock.GetUtcNow();
            resources = sample;
            (int compositors, int waiting) = composition();
            bool fresh = AdaptiveWorkerPolicy.IsFresh(sample, now);
            // Zero on the first sample; a negative or longer-than-15 s interval breaks continuity
            // and resets the window.
            double sampledSeconds = lastTick == default ? 0 : (now - lastTick).TotalSeconds;
            // Banked time plus the current busy stretch; activeSince is moved to now so each
            // second is counted once.
            double activeSeconds = accumulatedActiveSeconds
                + (active.Count > 0 ? Math.Max(0, (now - activeSince).TotalSeconds) : 0);
            accumulatedActiveSeconds = 0;
            if (active.Count > 0)
            {
                activeSince = now;
            }
            lastTick = now;
            bool idle = active.Count == 0;
            bool idleGap = idle
                && idleSince != default
                && now - idleSince > TimeSpan.FromSeconds(15);
            if (idleGap || sampledSeconds < 0 || sampledSeconds > 15)
            {
                ResetWindow(idleGap ? "No active frames for more than 15 seconds."
                    : $"Hardware sampling gap: {sampledSeconds:F1} seconds.");
                if (baselineLimits is not null)
                {
                    await RollbackAsync("Trial ended without a continuous comparable rendering window.");
                }
            }
            else if (!fresh)
            {
                ResetWindow("Hardware readings are stale.");
                if (baselineLimits is not null)
                {
                    await RollbackAsync("Trial abandoned because hardware readings are stale.");
                }
                reason = "Hardware readings are stale; retaining conservative limits.";
            }
            else if ((memoryFailure || AdaptiveWorkerPolicy.MemoryPressure(sample, true)) && now - lastBackoff > TimeSpan.FromSeconds(30))
            {
                // Drops frames by a quarter, at least one: 8 becomes 6, 3 becomes 2, 1 stays 1.
                // Cycles and compositors each drop by one and never exceed the new frame count.
                int nextFrames = Math.Max(1, limits.Frames - Math.Max(1, limits.Frames / 4));
                int nextCycles = Math.Max(1, Math.Min(nextFrames, limits.Cycles - 1));
                int nextCompositors = Math.Max(1, Math.Min(nextFrames, limits.Compositors - 1));
                rejected.Add(AdaptiveWorkerPolicy.Key(limits));
                baselineLimits = null;
                lastBackoff = now;
                memoryFailure = false;
                failedWindow = false;
                await ApplyAsync(new(
                    nextFrames,
                    nextCycles,
                    nextCompositors,
                    AdaptiveWorkerPolicy.Threads(sample.LogicalProcessors, nextCompositors, requestedThreads)),
                    "Memory pressure: reduced new admissions; active frames will finish.");
                // Extends the 20 s warm-up set by ApplyAsync to 2 minutes after a backoff.
                warmUntil = now.AddMinutes(2);
            }
            else if (failedWindow)
            {
                failedWindow = false;
                if (baselineLimits is not null)
                {
                    await RollbackAsync("Trial discarded after failed/cancelled work or a changed denoising pipeline.");
                }
                else
                {
                    // Without a trial to roll back, measurement restarts and warm-up lasts at
                    // least another 20 s.
                    ResetWindow(invalidationReason ?? "A claimed frame did not finish rendering.");
                    if (warmUntil < now.AddSeconds(20))
                    {
                        warmUntil = now.AddSeconds(20);
                    }
                }
            }
            else if (!idle && now >= warmUntil && activeSeconds > 0)
            {
                window.Add(activeSeconds, sample, Cycles.Active >= limits.Cycles, waiting > 0, Frames.Active >= limits.Frames);
                var measurement = window.Snapshot(now);
                // Decisions wait for at least 120 s of active time, 10 comparable completions and
                // 120 s between the first and last of them.
                if (measurement.ActiveSeconds >= 120 && measurement.CompletedFrames >= 10 && window.CompletionSpanSeconds >= 120)
                {
                    if (baselineLimits is not null)
                    {
                        // A trial is kept only when CPU readings, and GPU readings for GPU
                        // workloads, covered the window and KeepTrial accepts the new rate over
                        // the baseline.
                        if (measurement.CpuReadingsComplete
                            && (!gpu || measurement.GpuReadingsComplete)
                            && AdaptiveWorkerPolicy.KeepTrial(baselineRate, measurement.FramesPerMinute))
                        {
                            reason = $"Kept trial: {baselineRate:F2} -> {measurement.FramesPerMinute:F2} comparable frames/min.";
                            baselineLimits = null;
                            Log?.Invoke(reason);
                            ResetWindow("Accepted a faster concurrency setting.");
                            warmUntil = now.AddSeconds(20);
                        }
                        else
                        {
                            await RollbackAsync($"Trial did not establish a 5% throughput gain ({baselineRate:F2} -> {measurement.FramesPerMinute:F2} frames/min).");
                        }
                    }
                    else if (now - lastBackoff >= TimeSpan.FromMinutes(2))
                    {
                        var decision = AdaptiveWorkerPolicy.Propose(limits, Ceiling, measurement, sample, gpu, requestedThreads, rejected);
                        if (decision is not null)
                        {
                            // The baseline is captured before applying the proposal so a rollback
                            // can restore it and compare against its rate.
                            baselineLimits = limits;
                            baselineRate = measurement.FramesPerMinute;
                            await ApplyAsync(decision.Limits,
                                $"{decision.Reason} Baseline {baselineRate:F2} frames/min.");
                        }
                    }
                }
            }
            // Builds a status snapshot for callers, including the current window and whether a
            // trial is running.
            return new(
                now,
                "Automatic",
                session,
                epoch,
                workload,
                limits,
                Ceiling,
                Frames.Active,
                Cycles.Active,
                compositors,
                waiting,
                reason,
                resources,
                window.Snapshot(now),
                baselineLimits is not null)
            {
                OutstandingJobs = active.Count,
                MeasurementResets = measurementResets,
                LastMeasurementResetUtc = lastMeasurementResetUtc,
                LastMeasurementResetReason = lastMeasurementResetReason,
                ExcludedFrames = excludedFrames,
                LastExcludedFrameReason = lastExcludedFrameReason,
                MeasurementStatus = idle ? "Waiting for work." : now < warmUntil
                    ? $"Warming up: {Math.Ceiling((warmUntil - now).TotalSeconds)} seconds remaining."
                    : $"Measuring {(baselineLimits is null ? "baseline" : "trial")}: {window.CompletionSpanSeconds:F0}/120 seconds between comparable completions; {window.Snapshot(now).CompletedFrames} frames."
            };
        }
        finally
        {
            mutex.Release();
        }
    }
}
