/*
 * Groups animation shutter-sample jobs into parent jobs that share one zipped input archive, and
 * carries those parents through submission, input download, rendering and result packaging. Plan
 * gives each child an id made of its parent's 24-character prefix plus an 8-digit hex sample
 * counter, and ParentId reverses that mapping. SubmitAsync zips each group's prepared inputs,
 * stages a parent request and moves it into the queue under the mutation lock. DownloadInputAsync
 * verifies and extracts that archive, and RenderAsync renders the children one by one while the
 * previous frame's compose step overlaps the next render, checkpointing every child's state.
 * PublishAsync and DownloadResultAsync then package the finished frames into frames.zip and unpack
 * one child's files from it.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Teltazo.Rendering;

/// <summary>Packs animation frames into versioned parent jobs that each carry one input archive for up to 50 frames.</summary>
public static class RenderFrameArchive
{
    /// <summary>
    /// A parent carries ArchiveVersion and a child must not. MaximumArchiveSamples equals 50 frames
    /// times 64 samples (3200), which is the highest counter a parent can hand out.
    /// </summary>
    private const int ArchiveVersion = 3, MaximumArchiveSamples = 3200, MaximumFrameSamples = 64, MaximumArchiveFrames = 50;

    /// <summary>
    /// Returns how many distinct frames go into one parent: one per started block of ten frames,
    /// capped at 50. For example, 1 to 10 frames give 1, 11 gives 2, 95 gives 10 (so ten parents of
    /// ten frames), and 491 or more give 50.
    /// </summary>
    public static int BatchSize(int frames)
    {
        if (frames < 1) throw new ArgumentOutOfRangeException(nameof(frames));
        return Math.Min(MaximumArchiveFrames, 1 + (frames - 1) / 10);
    }

    /// <summary>
    /// Returns the parent id for a child id, or null when the hex suffix after position 24 is not a
    /// counter from 1 to 3200. A parent id ends in "00000000", which parses to 0, so passing a
    /// parent id also returns null.
    /// </summary>
    public static string? ParentId(string id)
    {
        RenderQueue.ValidateId(id);
        if (!uint.TryParse(id.AsSpan(24), System.Globalization.NumberStyles.HexNumber, null, out uint frame) ||
            frame < 1 || frame > MaximumArchiveSamples) return null;
        return id[..24] + "00000000";
    }

    /// <summary>
    /// Renames the given jobs in place. Frames are grouped in first-appearance order and cut into
    /// chunks of BatchSize frames. Each chunk gets a fresh random parent id, and its sample counter
    /// runs across all frames in the chunk, starting at 1.
    /// </summary>
    public static void Plan(IReadOnlyList<CyclesJob> jobs)
    {
        if (jobs.Count == 0) throw new ArgumentException("No animation frames.");
        IGrouping<int, CyclesJob>[] samplesByFrame = jobs.GroupBy(job => job.Frame).ToArray();
        foreach (IGrouping<int, CyclesJob>[] frames in samplesByFrame.Chunk(BatchSize(samplesByFrame.Length)))
        {
            // Keeps 24 hex characters of the GUID and appends eight zeros, so a parent id never
            // parses as a valid child counter.
            string parent = Guid.NewGuid().ToString("N")[..24] + "00000000";
            int sample = 0;
            foreach (IGrouping<int, CyclesJob> frame in frames)
            {
                if (frame.Count() > MaximumFrameSamples) throw new InvalidDataException("At most 64 shutter samples per frame.");
                // Example: a chunk with frames 1 and 2, each with two samples, yields children
                // ending 00000001 to 00000004.
                foreach (CyclesJob job in frame) { job.Id = parent[..24] + (++sample).ToString("x8"); job.ArchiveParentId = parent; }
            }
        }
    }

    /// <summary>
    /// Rejects a parent unless it holds 1 to 3200 children with distinct ids, at most 50 frames and
    /// 64 samples per frame, and exactly one file named input.zip. Each child must then point back
    /// to this parent by both field and id prefix, must not itself be an archive, and must match
    /// the parent on scene, batch, engine, device and watermark.
    /// </summary>
    public static void Validate(CyclesJob parent)
    {
        if (parent.Version != ArchiveVersion || parent.ArchiveParentId != null || parent.ArchiveJobs is not { Length: > 0 } children ||
            children.Length > MaximumArchiveSamples || children.Select(j => j.Id).Distinct(StringComparer.Ordinal).Count() != children.Length ||
            children.Select(j => j.Frame).Distinct().Count() > MaximumArchiveFrames ||
            children.GroupBy(j => j.Frame).Any(g => g.Count() > MaximumFrameSamples) ||
            parent.Files.Count != 1 || !parent.Files.ContainsKey("input.zip"))
            throw new InvalidDataException("Invalid frame archive.");
        foreach (CyclesJob child in children)
        {
            if (child.ArchiveJobs != null || child.Version == ArchiveVersion || child.ArchiveParentId != parent.Id ||
                ParentId(child.Id) != parent.Id || child.SceneId != parent.SceneId || child.BatchId != parent.BatchId ||
                child.Engine != parent.Engine || child.Device != parent.Device || child.TrialWatermark != parent.TrialWatermark)
                throw new InvalidDataException("Frame archive contains an incompatible sample.");
            RenderQueue.Validate(child);
        }
    }

    /// <summary>
    /// Requires jobs already planned and listed in the batch in the same order. Index positions are
    /// kept alongside each job so prepare and submitted can report against the caller's list.
    /// </summary>
    public static async Task SubmitAsync(RenderQueue queue, RenderBatch batch, IReadOnlyList<CyclesJob> jobs, string scratch,
        Action<int, string> prepare, Action<int> submitted, CancellationToken token)
    {
        if (!batch.Jobs.SequenceEqual(jobs.Select(j => j.Id)) || jobs.Any(j => j.BatchId != batch.Id || j.ArchiveParentId == null || ParentId(j.Id) != j.ArchiveParentId))
            throw new InvalidDataException("Plan archives before creating the batch receipt.");
        // Each group is uploaded separately. One group's staged parent becomes visible before the
        // next group is zipped.
        queue.Initialize();
        string batchPath = RenderQueue.SafePath(queue.Root, $"batches/{RenderQueue.ValidateId(batch.Id)}.json");
        // Tracks whether this call has already written the batch receipt. The check under the lock
        // relies on it.
        bool released = false;
        foreach (var group in jobs.Select((job, index) => (job, index)).GroupBy(x => x.job.ArchiveParentId!))
        {
            token.ThrowIfCancellationRequested();
            string local = RenderQueue.SafePath(scratch, group.Key);
            Directory.CreateDirectory(local);
            // A GUID suffix keeps concurrent or retried uploads of the same parent from sharing a
            // staging directory.
            string staging = RenderQueue.SafePath(queue.Root, "staging/" + group.Key + "." + Guid.NewGuid().ToString("N"));
            try
            {
                string zipPath = Path.Combine(local, "input.zip");
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                    foreach (var item in group)
                    {
                        token.ThrowIfCancellationRequested();
                        // The caller's prepare callback fills this per-child directory. It is
                        // zipped under a "<childId>/" prefix and then deleted, so only one child's
                        // prepared inputs sit in scratch at a time.
                        string frame = RenderQueue.SafePath(local, item.job.Id);
                        prepare(item.index, frame);
                        // Without an expected inventory, AddDirectoryAsync records every file it
                        // finds, and that becomes the child's Files list checked by
                        // ValidateInputs.
                        item.job.Files = await AddDirectoryAsync(zip, frame, item.job.Id + "/", token);
                        RenderQueue.ValidateInputs(item.job, frame);
                        RenderQueue.DeleteGeneratedDirectory(local, item.job.Id, token);
                    }
                // A JSON round trip deep-copies the first child, so changing the parent's fields
                // does not alter that child.
                var parent = JsonSerializer.Deserialize<CyclesJob>(JsonSerializer.Serialize(group.First().job))!;
                parent.Id = group.Key; parent.Version = ArchiveVersion; parent.ArchiveParentId = null;
                parent.ArchiveJobs = group.Select(x => x.job).ToArray();
                parent.Name = $"{batch.Name} - frames {parent.ArchiveJobs.Min(j => j.Frame)}-{parent.ArchiveJobs.Max(j => j.Frame)}";
                parent.Files = new Dictionary<string, RenderFile> { ["input.zip"] = await RenderQueue.FingerprintAsync(zipPath, token) };
                RenderQueue.Validate(parent);
                Directory.CreateDirectory(staging);
                await CopyFileAsync(zipPath, Path.Combine(staging, "input.zip"), token);
                RenderQueue.WriteJson(Path.Combine(staging, "request.json"), parent);
                RenderQueue.WriteJson(Path.Combine(staging, "status.json"), new RenderStatus());
                using (queue.AcquireMutationLock(token))
                {
                    token.ThrowIfCancellationRequested();
                    // released must match whether the receipt exists. The first group requires
                    // that no receipt exists yet. Later groups require the receipt this call wrote
                    // to still be there, so a batch cleared mid-upload stops the remaining groups.
                    if (!Directory.Exists(RenderQueue.SafePath(queue.Root, "scenes/" + parent.SceneId)) ||
                        queue.WasRemoved(parent.Id) || released != File.Exists(batchPath))
                        throw new IOException("The animation or its scene was cleared during upload.");
                    if (!released) { RenderQueue.WriteJson(batchPath, batch); released = true; }
                    // The receipt is written only with the first group. Moving staging into the
                    // job directory is what makes the parent visible to the queue.
                    Directory.Move(staging, queue.JobDirectory(parent.Id));
                }
                foreach (var item in group) submitted(item.index);
            }
            finally
            {
                // Runs on success or failure. After a successful move the staging directory no
                // longer exists, so only the scratch copy is removed.
                if (Directory.Exists(local)) RenderQueue.DeleteGeneratedDirectory(scratch, group.Key);
                if (Directory.Exists(staging)) RenderQueue.DeleteGeneratedDirectory(queue.Root, "staging/" + Path.GetFileName(staging));
            }
        }
    }

    /// <summary>
    /// If job is a parent, every child is extracted into destination/&lt;childId&gt;. Otherwise the
    /// parent is read from the queue and only this child's entries are extracted directly into
    /// destination.
    /// </summary>
    internal static async Task DownloadInputAsync(RenderQueue queue, CyclesJob job, string destination, CancellationToken token)
    {
        CyclesJob parent = job.ArchiveJobs != null ? job : queue.ReadJob(job.ArchiveParentId!);
        Validate(parent);
        Directory.CreateDirectory(destination);
        // The archive is copied to a uniquely named file and checked against the parent's recorded
        // fingerprint before any entry is read.
        string temporary = Path.Combine(destination, "input." + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await CopyFileAsync(Path.Combine(queue.JobDirectory(parent.Id), "input.zip"), temporary, token);
            if (!parent.Files.TryGetValue("input.zip", out RenderFile? expected) ||
                await RenderQueue.FingerprintAsync(temporary, token) != expected)
                throw new InvalidDataException("Frame archive checksum failed.");
            using ZipArchive zip = ZipFile.OpenRead(temporary);
            // The using declaration disposes the zip at the end of the try block, before the
            // finally deletes the temporary copy.
            if (job.ArchiveJobs != null)
            {
                foreach (CyclesJob child in parent.ArchiveJobs!)
                {
                    string frame = RenderQueue.SafePath(destination, child.Id);
                    await ExtractAsync(zip, child.Id + "/", child.Files, frame, token);
                    RenderQueue.ValidateInputs(child, frame);
                }
                return;
            }
            await ExtractAsync(zip, job.Id + "/", job.Files, destination, token);
            RenderQueue.ValidateInputs(job, destination);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Renders the children in order. After each render, compose and output collection (Finish) can
    /// run in the background while the next child renders. Because each iteration awaits the
    /// previous Finish first, at most one Finish is outstanding. states and results are guarded by
    /// gate, and listeners only ever receive copies.
    /// </summary>
    internal static async Task<RenderStatus> RenderAsync(CyclesJob parent, string scene, string inputs, string result,
        IRenderJobExecutor executor, Action<CyclesProgress> progress, Action<Dictionary<string, RenderStatus>> statesChanged,
        string worker, CancellationToken workerToken, CancellationToken token, Func<bool>? stopAfterCurrent = null,
        Func<string, int, CancellationToken, Task>? preview = null, RenderPostprocessQueue? finishing = null,
        AdaptiveRenderScheduler? scheduler = null)
    {
        Directory.CreateDirectory(result);
        var states = new Dictionary<string, RenderStatus>(StringComparer.Ordinal);
        var results = new Dictionary<string, RenderResult>(StringComparer.Ordinal);
        object gate = new();
        CyclesJob[] children = parent.ArchiveJobs!;
        // A stop caused by the worker token or by stopAfterCurrent counts as Interrupted.
        // Cancellation of token alone counts as Cancelled.
        RenderJobState WorkerStoppedState() =>
            workerToken.IsCancellationRequested || (stopAfterCurrent?.Invoke() ?? false) ? RenderJobState.Interrupted : RenderJobState.Cancelled;
        // With checkpoint set, the full frames-and-states snapshot is rewritten to
        // archive-checkpoint.json, which PublishAsync later packages.
        void Publish(string id, RenderStatus state, bool checkpoint = false, RenderResult? frameResult = null)
        {
            lock (gate)
            {
                states[id] = state;
                if (frameResult != null) results[id] = frameResult;
                statesChanged(new Dictionary<string, RenderStatus>(states, StringComparer.Ordinal));
                if (checkpoint) RenderQueue.WriteJson(Path.Combine(result, "archive-checkpoint.json"),
                    new RenderResult("", new Dictionary<string, RenderFile>()) { Frames = new(results), FrameStates = new(states) });
            }
        }
        // outcome stays Completed on success and is what the scheduler records. The published
        // state on success is Publishing at 98%, since the frame still awaits the return archive.
        async Task Finish(CyclesJob child, string working, CyclesImage? image, AdaptiveRenderScheduler.Ticket? admission)
        {
            var outcome = new RenderStatus { State = RenderJobState.Completed, Worker = worker, Percent = 100, Samples = child.Samples };
            try
            {
                if (image != null) await ((IStagedRenderJobExecutor)executor).ComposeAsync(child, working, image, token);
                token.ThrowIfCancellationRequested();
                string saved = Path.Combine(result, child.Id);
                CyclesOutput.CollectResult(working, saved);
                var inventory = new Dictionary<string, RenderFile>(StringComparer.Ordinal);
                // The frame's recipe decides whether an EXR layer file is required and kept.
                bool exr = child.Recipe["ExrLayers"]?["Enabled"]?.GetValue<bool>() == true;
                foreach (string path in Directory.EnumerateFiles(saved, "*", SearchOption.AllDirectories))
                {
                    string relative = Path.GetRelativePath(saved, path).Replace('\\', '/');
                    // Unless RetainResultLayers is set, every file except Final.png and, with EXR
                    // layers enabled, Final.layers.exr is deleted before fingerprinting. For
                    // example, with EXR disabled a Final.layers.exr is removed.
                    if (!child.RetainResultLayers && relative != "Final.png" && !(exr && relative == "Final.layers.exr"))
                    { File.Delete(path); continue; }
                    inventory[relative] = await RenderQueue.FingerprintAsync(path, token);
                }
                // A retained-layers frame must also have produced Final.postprocess.json.
                if (!inventory.ContainsKey("Final.png") || exr && !inventory.ContainsKey("Final.layers.exr") || child.RetainResultLayers && !inventory.ContainsKey("Final.postprocess.json"))
                    throw new InvalidDataException("The frame did not produce all requested output files.");
                Publish(child.Id, new RenderStatus { State = RenderJobState.Publishing, Worker = worker, Percent = 98, Samples = child.Samples, Message = "Rendered; waiting for the batch return archive" }, true,
                    new RenderResult("Final.png", inventory));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                outcome.State = WorkerStoppedState(); outcome.Message = "Batch stopped; completed samples are retained";
                Publish(child.Id, outcome, true);
            }
            catch (Exception error) { outcome.State = RenderJobState.Failed; outcome.Message = error.Message; Publish(child.Id, outcome, true); }
            finally
            {
                // The scheduler records the outcome and a pipeline key taken from
                // Final.timings.json, or "Unavailable" when that file is missing. The read ignores
                // cancellation so the record still completes after a stop. The inner finally
                // releases the admission and deletes the working directory even if recording
                // throws.
                try { if (scheduler is not null) { await scheduler.RecordRenderOutcomeAsync(child, outcome); string pipeline = "Unavailable"; string timings = Path.Combine(working, "Final.timings.json"); if (File.Exists(timings)) using (JsonDocument document = JsonDocument.Parse(await File.ReadAllTextAsync(timings, CancellationToken.None))) pipeline = AdaptiveRenderScheduler.PipelineKey(document.RootElement); await scheduler.RecordCompletionAsync(child, outcome, pipeline); } }
                finally { if (admission is not null) await admission.DisposeAsync(); DeleteWorking(result, working, child.Id); }
            }
        }
        // Holds the compose task of the previous child, which must finish before the next child
        // composes and before results are aggregated.
        Task previousFinish = Task.CompletedTask;
        bool stopped = false;
        foreach (CyclesJob child in children)
        {
            // Checked before each child, so a stop request lets the current child finish but
            // starts no new one.
            if ((stopAfterCurrent?.Invoke() ?? false) || token.IsCancellationRequested) { stopped = true; break; }
            string working = Path.Combine(result, "work", child.Id);
            AdaptiveRenderScheduler.Ticket? admission = null;
            try
            {
                if (scheduler is not null)
                {
                    // Polls every 100 ms for an admission ticket. stopAfterCurrent ends the wait,
                    // and token cancellation surfaces as an exception from Task.Delay.
                    while ((admission = await scheduler.TryBeginAsync(child, token)) == null)
                    {
                        if (stopAfterCurrent?.Invoke() ?? false) { stopped = true; break; }
                        await Task.Delay(100, token);
                    }
                    if (stopped) break;
                    admission.Claimed = true;
                }
                Directory.CreateDirectory(working);
                string? previewPath = null;
                // No renderer preview is wired when the child is completion-only or no preview
                // callback was given. The callback relies on the "Starting" report having already
                // created this child's entry in states.
                Func<string, int, CancellationToken, Task>? rendererPreview = child.Delivery == RenderDeliveryMode.CompletionOnly || preview == null ? null : async (png, samples, cancel) =>
                {
                    await preview(png, samples, cancel);
                    previewPath = "previews/Preview.png";
                    lock (gate)
                    {
                        RenderStatus current = states[child.Id];
                        current.Preview = previewPath; current.Samples = samples; current.UpdatedUtc = DateTimeOffset.UtcNow;
                        statesChanged(new Dictionary<string, RenderStatus>(states, StringComparer.Ordinal));
                    }
                };
                void Report(CyclesProgress value)
                {
                    Publish(child.Id, new RenderStatus { State = RenderJobState.Rendering, Worker = worker, Percent = value.Percent, Samples = value.Samples, Message = value.Message, Preview = previewPath });
                    // Counts children that reached Publishing or Failed, for the overall progress
                    // figure.
                    int finished; lock (gate) finished = states.Count(x => x.Value.State is RenderJobState.Publishing or RenderJobState.Failed);
                    // Overall percent is (finished × 100 + current) / child count, capped at 97.
                    // For example, with 4 children, 1 finished and the current one at 50, the
                    // result is 150 / 4 = 37.
                    progress(new CyclesProgress((int)Math.Min(97, (finished * 100.0 + value.Percent) / children.Length), value.Samples, $"Frame {child.Frame}: {value.Message}", child.Device));
                }
                Report(new CyclesProgress(0, 0, "Starting", child.Device));
                CyclesImage? image = null;
                if (executor is IStagedRenderJobExecutor staged)
                    image = await staged.RenderAsync(child, scene, Path.Combine(inputs, child.Id), working, Report, rendererPreview, token);
                else
                    await executor.ExecuteAsync(child, scene, Path.Combine(inputs, child.Id), working, Report, rendererPreview, token);
                token.ThrowIfCancellationRequested();
                // Waits for the previous frame's compose before reporting this frame as
                // compositing, keeping composes strictly one at a time.
                await previousFinish;
                Report(new CyclesProgress(93, child.Samples, "Compositing final image", child.Device));
                // The ticket is captured in a local because admission is cleared below. Ownership
                // passes to Finish, which disposes it.
                AdaptiveRenderScheduler.Ticket? ticket = admission;
                // A non-staged executor returns no image, so Finish runs inline without a compose
                // step.
                if (image == null) { await Finish(child, working, null, ticket); previousFinish = Task.CompletedTask; }
                else previousFinish = finishing == null ? Task.Run(() => Finish(child, working, image, ticket)) :
                    await finishing.EnqueueAsync(cancel => Finish(child, working, image, ticket), token);
                // Clearing admission stops the finally from disposing a ticket that Finish now
                // owns.
                admission?.ReleaseFrame(); admission = null;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            { stopped = true; Publish(child.Id, new RenderStatus { State = WorkerStoppedState(), Worker = worker, Message = "Batch stopped; completed samples are retained" }, true); DeleteWorking(result, working, child.Id); break; }
            catch (Exception error) { Publish(child.Id, new RenderStatus { State = RenderJobState.Failed, Worker = worker, Message = error.Message }, true); DeleteWorking(result, working, child.Id); }
            finally { if (admission != null) await admission.DisposeAsync(); }
        }
        // Results are aggregated only after the last outstanding compose has finished.
        await previousFinish;
        // Children never reached by the loop get a stopped state so every child appears in the
        // returned ArchiveStates.
        foreach (CyclesJob child in children.Where(c => !states.ContainsKey(c.Id)))
            Publish(child.Id, new RenderStatus { State = WorkerStoppedState(), Worker = worker, Message = "Batch stopped before this sample rendered" });
        RenderQueue.WriteJson(Path.Combine(result, "archive-checkpoint.json"),
            new RenderResult("", new Dictionary<string, RenderFile>()) { Frames = new(results), FrameStates = new(states) });
        bool failed = states.Values.Any(s => s.State == RenderJobState.Failed);
        bool interrupted = states.Values.Any(s => s.State == RenderJobState.Interrupted);
        bool cancelled = states.Values.Any(s => s.State == RenderJobState.Cancelled);
        // Precedence is stopped, then interrupted, cancelled, failed, and finally completed. The
        // message counts only frames that reached Publishing.
        return new RenderStatus
        {
            State = stopped ? WorkerStoppedState() : interrupted ? RenderJobState.Interrupted : cancelled ? RenderJobState.Cancelled : failed ? RenderJobState.Failed : RenderJobState.Completed,
            Worker = worker,
            Percent = 100,
            Message = $"{results.Count}/{children.Length} samples rendered",
            ArchiveStates = states
        };
    }

    /// <summary>
    /// Does nothing beyond verification if results already exist, so repeating the call is
    /// harmless. Otherwise only files listed in each checkpointed frame's inventory are zipped, and
    /// each is re-hashed against that inventory.
    /// </summary>
    internal static async Task PublishAsync(RenderQueue queue, CyclesJob job, string source, CancellationToken token)
    {
        string results = Path.Combine(queue.JobDirectory(job.Id), "results");
        if (Directory.Exists(results))
        {
            RenderResult existing = RenderQueue.ReadJson<RenderResult>(Path.Combine(results, "result.json"));
            await RenderQueue.VerifyAsync(results, existing.Files, token);
            return;
        }
        RenderResult checkpoint = RenderQueue.ReadJson<RenderResult>(Path.Combine(source, "archive-checkpoint.json"));
        string archive = Path.Combine(source, "frames.zip");
        if (File.Exists(archive)) File.Delete(archive);
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach ((string id, RenderResult frameResult) in checkpoint.Frames ?? [])
            {
                RenderQueue.ValidateId(id);
                await AddDirectoryAsync(zip, RenderQueue.SafePath(source, id), id + "/", token, frameResult.Files);
            }
        // The manifest copies the checkpoint but gets a new Files dictionary, holding just the
        // frames.zip fingerprint, so the checkpoint object is left unchanged.
        RenderResult manifest = checkpoint with { }; Dictionary<string, RenderFile> package = new();
        manifest.Files = package; package[Path.GetFileName(archive)] = await RenderQueue.FingerprintAsync(archive, token);
        // The results are staged under a temporary name inside the job's own directory and renamed
        // to "results" under the lock, unless the job was removed meanwhile.
        string temporary = RenderQueue.SafePath(queue.Root, "jobs/" + job.Id + "/results.tmp." + job.Id); Directory.CreateDirectory(temporary);
        await CopyFileAsync(archive, Path.Combine(temporary, Path.GetFileName(archive)), token);
        RenderQueue.WriteJson(Path.Combine(temporary, "result.json"), manifest);
        using(queue.AcquireMutationLock(token)){ token.ThrowIfCancellationRequested(); if(queue.WasRemoved(job.Id))return; Directory.Move(temporary,results);}
    }

    /// <summary>
    /// Returns the full path of the child's main image inside destination.
    /// </summary>
    internal static async Task<string> DownloadResultAsync(RenderQueue queue, CyclesJob child, string destination, CancellationToken token)
    {
        string source = Path.Combine(queue.JobDirectory(child.ArchiveParentId!), "results");
        RenderResult manifest = RenderQueue.ReadJson<RenderResult>(Path.Combine(source, "result.json"));
        if (manifest.Frames == null || !manifest.Frames.TryGetValue(child.Id, out RenderResult? frame)) throw new InvalidDataException("Return archive does not contain this sample.");
        // frames.zip is cached in a folder named after the parent, next to destination. Sibling
        // children of the same parent can reuse the cached copy instead of copying it again.
        string cache = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(destination))!, child.ArchiveParentId!);
        Directory.CreateDirectory(cache);
        string zipPath = Path.Combine(cache, "frames.zip");
        if (!File.Exists(zipPath))
        {
            string temporary = zipPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await CopyFileAsync(Path.Combine(source, "frames.zip"), temporary, token);
                if (await RenderQueue.FingerprintAsync(temporary, token) != manifest.Files["frames.zip"]) throw new InvalidDataException("Return archive checksum failed.");
                // If another download placed the cached zip first, the move fails with the file
                // present and the existing copy is kept.
                try { File.Move(temporary, zipPath); } catch (IOException) when (File.Exists(zipPath)) { }
            }
            finally { File.Delete(temporary); }
        }
        // A corrupt or mismatched entry deletes the cached zip, so the next call copies and
        // verifies it again.
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(zipPath);
            await ExtractAsync(zip, child.Id + "/", frame.Files, destination, token);
        }
        catch (InvalidDataException) { File.Delete(zipPath); throw; }
        return RenderQueue.SafePath(destination, frame.Image);
    }

    /// <summary>
    /// Streams each file into the zip while computing its SHA-256 and length, and returns relative
    /// path → (length, hex hash). With an expected inventory, files not listed are skipped and each
    /// listed file must hash the same.
    /// </summary>
    private static async Task<Dictionary<string, RenderFile>> AddDirectoryAsync(ZipArchive zip, string directory, string prefix, CancellationToken token, Dictionary<string, RenderFile>? expected = null)
    {
        var files = new Dictionary<string, RenderFile>(StringComparer.Ordinal);
        foreach (string path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            token.ThrowIfCancellationRequested(); string relative = Path.GetRelativePath(directory, path).Replace('\\', '/'); RenderQueue.SafePath(directory, relative);
            if (expected != null && !expected.ContainsKey(relative)) continue;
            // Image formats that are already compressed are stored as-is. Other files use the
            // fastest compression level.
            string extension = Path.GetExtension(relative).ToLowerInvariant(); bool alreadyCompressed = extension is ".png" or ".exr" or ".hdr" or ".jpg" or ".jpeg";
            ZipArchiveEntry entry = zip.CreateEntry(prefix + relative, alreadyCompressed ? CompressionLevel.NoCompression : CompressionLevel.Fastest);
            using FileStream input = File.OpenRead(path); await using Stream output = entry.Open();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); byte[] buffer = new byte[128 * 1024]; long length = 0;
            for (int read; (read = await input.ReadAsync(buffer, token)) > 0; ) { hash.AppendData(buffer, 0, read); await output.WriteAsync(buffer.AsMemory(0, read), token); length += read; }
            var actual = new RenderFile(length, Convert.ToHexString(hash.GetHashAndReset()));
            if (expected != null && expected[relative] != actual) throw new InvalidDataException("Frame changed before packaging.");
            files.Add(relative, actual);
        }
        // Since unlisted files are skipped and listed ones verified, equal counts mean every
        // expected file was found.
        if (expected != null && files.Count != expected.Count) throw new InvalidDataException("Missing frame files before packaging.");
        return files;
    }

    /// <summary>
    /// Only files named in the inventory are extracted. Each entry is checked against its declared
    /// length, then its streamed byte count, then its fingerprint, before a temporary file replaces
    /// the target.
    /// </summary>
    private static async Task ExtractAsync(ZipArchive zip, string prefix, Dictionary<string, RenderFile> files, string destination, CancellationToken token)
    {
        Directory.CreateDirectory(destination);
        var entries = zip.Entries.Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal)).ToDictionary(e => e.FullName[prefix.Length..], StringComparer.Ordinal);
        foreach (var (relative, expected) in files)
        {
            token.ThrowIfCancellationRequested(); string target = RenderQueue.SafePath(destination, relative);
            if (!entries.TryGetValue(relative, out ZipArchiveEntry? entry) || entry.Length != expected.Length) throw new InvalidDataException("Archive entry is missing or has an incorrect length.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (Stream input = entry.Open())
                await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[128 * 1024]; long length = 0;
                    for (int read; (read = await input.ReadAsync(buffer, token)) > 0; )
                    {
                        length += read;
                        // Stops as soon as the decompressed data runs past the inventory length,
                        // rather than writing the whole entry first.
                        if (length > expected.Length) throw new InvalidDataException("Archive entry exceeds its declared length.");
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                    }
                }
                if (await RenderQueue.FingerprintAsync(temporary, token) != expected) throw new InvalidDataException("Archive entry checksum failed.");
                File.Move(temporary, target, true);
            }
            finally { File.Delete(temporary); }
        }
    }

    /// <summary>
    /// The target is created or overwritten.
    /// </summary>
    private static async Task CopyFileAsync(string source, string target, CancellationToken token)
    {
        await using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using FileStream output = new(target, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await input.CopyToAsync(output, token);
    }

    /// <summary>
    /// Cleanup failures are swallowed, so they cannot replace the state already published for the
    /// frame.
    /// </summary>
    private static void DeleteWorking(string result, string working, string id) { try { if (Directory.Exists(working)) RenderQueue.DeleteGeneratedDirectory(Path.Combine(result, "work"), id); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
