/*
 * Runs one worker engine once, as a shared class fixture, over a queue and local cache seeded to
 * look as an earlier run of the same worker left them. The engine is wired from a compositor pool,
 * an adaptive scheduler and a Cycles executor, and runs until no job is queued, rendering or
 * publishing, or three minutes pass. The tests then only read the end state of each seeded job;
 * one test builds its own engine for a job owned by another worker. ReadPng extracts size and
 * inflated image data so outputs can be compared.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Teltazo.Rendering;
using Xunit;

namespace Teltazo.Rendering.Tests;

/// <summary>
/// One worker run on the stand-ins in stubs/: a plain and a trial job, a job cancelled before its
/// claim, a job whose view has no camera, and, left by an earlier run of the same worker, a render
/// lost to a crash and a native render checkpoint not yet composed.
/// </summary>
public sealed class WorkerRun : IAsyncLifetime
{
    public Samples Samples { get; } = new();
    public string Worker { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Set by InitializeAsync; null! only satisfies nullability until then.
    /// </summary>
    public CyclesJob Plain = null!, Trial = null!, Cancelled = null!, Broken = null!, Lost = null!, Staged = null!;

    public async Task InitializeAsync()
    {
        string cache = Path.Combine(Samples.Folder, "cache"), executable = Path.Combine(Samples.Root, "stubs", "cycles", "cycles");
        // Submits, claims under this fixture's worker id with a fresh claim id, and writes
        // job.json into the cache spool, as a previous run would have.
        async Task<string> SpoolAsync(CyclesJob job)
        {
            await Samples.SubmitAsync(job);
            Assert.True(Samples.Queue.TryClaim(job, new RenderClaim(Worker, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow)));
            RenderQueue.WriteJson(Path.Combine(cache, "jobs", job.Id, "job.json"), job);
            return Path.Combine(cache, "jobs", job.Id);
        }
        // Lost has a claim and job.json but no render output, and the restart test expects it to
        // end Interrupted.
        await SpoolAsync(Lost = Samples.Job());
        string working = Path.Combine(await SpoolAsync(Staged = Samples.Job()), "working");
        CyclesSceneAssembler.Assemble(Samples.Example("scene"), Samples.Example("frame"), working, CancellationToken.None);
        // Staged gets a real stub render in working/, and rendered.json one folder up records the
        // output file and sample count, forming the checkpoint the engine must finish.
        var rendered = await CyclesProcessRunner.RunAsync(executable, working, Staged, null, null, CancellationToken.None);
        RenderQueue.WriteJson(Path.Combine(working, "..", "rendered.json"), new { File = Path.GetFileName(rendered.Path), rendered.Samples });

        Plain = await Samples.SubmitAsync();
        Trial = Samples.Job();
        // Trial is submitted with version 2 and the watermark flag; its image must keep Plain's
        // size but differ in pixels.
        Trial.Version = 2;
        Trial.TrialWatermark = true;
        await Samples.SubmitAsync(Trial);
        Cancelled = await Samples.SubmitAsync();
        Samples.Queue.Cancel(Cancelled.Id);
        // The view.xml here holds only a transform and no camera, which must fail with an invalid
        // scene or view message.
        string frame = Directory.CreateDirectory(Path.Combine(Samples.Folder, "no-camera")).FullName;
        File.Copy(Path.Combine(Samples.Example("frame"), "transforms.json"), Path.Combine(frame, "transforms.json"));
        File.WriteAllText(Path.Combine(frame, "view.xml"), "<cycles><transform translate=\"0 0 -4\" /></cycles>");
        Broken = await Samples.SubmitAsync(Samples.Job(), frame);

        var sample = new WorkerResourceSample(DateTimeOffset.UtcNow, Environment.ProcessorCount, null, null, null, []);
        var ceiling = AdaptiveWorkerPolicy.Ceiling(sample);
        await using var compositors = new CyclesCompositorPool(Path.Combine(Samples.Root, "stubs", "runtime"), ceiling.Compositors);
        // The scheduler reconfigures the pool through ConfigureAsync and reads its active and
        // waiting counts through the second delegate.
        var scheduler = new AdaptiveRenderScheduler(sample, ceiling, compositors.ConfigureAsync, () => (compositors.ActiveCount, compositors.WaitingCount));
        var cycles = new CyclesJobExecutor(executable, Path.Combine(Samples.Root, "stubs", "runtime"), null, compositors, scheduler.Cycles);
        var engine = new RenderWorkerEngine(Samples.Queue, cache, Worker, ["CPU"], new RenderEngineDispatcher(cycles, null!))
        {
            Scheduler = scheduler,
            PostprocessQueue = new RenderPostprocessQueue()
        };
        using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var run = engine.RunAsync(stop.Token);
        // Failed, cancelled, interrupted and completed jobs leave these three states, so the loop
        // ends once every job has settled.
        while (!stop.IsCancellationRequested && Samples.Queue.ReadJobs().Any(entry => entry.Status.State is RenderJobState.Queued or RenderJobState.Rendering or RenderJobState.Publishing))
            await Task.Delay(200);
        // Stops the engine and waits for its loop to return before any test reads the queue.
        stop.Cancel();
        await run;
    }

    public Task DisposeAsync()
    {
        Samples.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// One WorkerRun is shared by every test in the class, so the worker runs once.
/// </summary>
public sealed class WorkerTests(WorkerRun run) : IClassFixture<WorkerRun>
{
    [Fact]
    public async Task QueuedJobIsRenderedComposedAndPublished()
    {
        Assert.Equal(RenderJobState.Completed, run.Samples.Queue.ReadStatus(run.Plain.Id).State);
        // The result goes into its own folder, where the post-process record is expected beside
        // the image.
        string image = await run.Samples.Queue.DownloadResultAsync(run.Plain.Id, Path.Combine(run.Samples.Folder, "plain"), CancellationToken.None);
        Assert.Equal((64, 48), ReadPng(image).Size);
        Assert.True(File.Exists(Path.Combine(run.Samples.Folder, "plain", "Final.postprocess.json")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(run.Samples.Queue.JobDirectory(run.Plain.Id), "previews"), "*.png"));
        Assert.Contains(run.Samples.Queue.ReadWorkers(), worker => worker.Id == run.Worker);
    }

    [Fact]
    public async Task TrialJobIsWatermarked()
    {
        Assert.Equal(RenderJobState.Completed, run.Samples.Queue.ReadStatus(run.Trial.Id).State);
        var plain = ReadPng(await run.Samples.Queue.DownloadResultAsync(run.Plain.Id, Path.Combine(run.Samples.Folder, "compare"), CancellationToken.None));
        var trial = ReadPng(await run.Samples.Queue.DownloadResultAsync(run.Trial.Id, Path.Combine(run.Samples.Folder, "trial"), CancellationToken.None));
        Assert.Equal(plain.Size, trial.Size);
        Assert.NotEqual(plain.Pixels, trial.Pixels);
    }

    [Fact]
    public async Task RestartedWorkerMarksALostRenderInterruptedAndFinishesACheckpoint()
    {
        Assert.Equal(RenderJobState.Interrupted, run.Samples.Queue.ReadStatus(run.Lost.Id).State);
        Assert.Equal(RenderJobState.Completed, run.Samples.Queue.ReadStatus(run.Staged.Id).State);
        string image = await run.Samples.Queue.DownloadResultAsync(run.Staged.Id, Path.Combine(run.Samples.Folder, "staged"), CancellationToken.None);
        Assert.Equal((64, 48), ReadPng(image).Size);
    }

    [Fact]
    public async Task CancelledAndFailedJobsEndAccordinglyAndFailedOnesRetry()
    {
        Assert.Equal(RenderJobState.Cancelled, run.Samples.Queue.ReadStatus(run.Cancelled.Id).State);
        var failed = run.Samples.Queue.ReadStatus(run.Broken.Id);
        Assert.Equal(RenderJobState.Failed, failed.State);
        Assert.Contains("Invalid separated Cycles scene or view", failed.Message);

        // The retry is a new queued job linked back through RetryOf and becomes the latest job for
        // the original id.
        var retry = await run.Samples.Queue.RetryJobAsync(run.Broken.Id, CancellationToken.None);
        Assert.Equal(run.Broken.Id, retry.RetryOf);
        Assert.Equal(RenderJobState.Queued, run.Samples.Queue.ReadStatus(retry.Id).State);
        Assert.Equal(retry.Id, run.Samples.Queue.ReadLatestJob(run.Broken.Id).Id);
    }

    [Fact]
    public async Task OutcomeOfAJobNowClaimedByAnotherWorkerWaitsForALaterPass()
    {
        // The job is claimed under a random worker id, while the engine below runs under another
        // id with an outcome.json already spooled for that job.
        using var samples = new Samples();
        var job = await samples.SubmitAsync();
        Assert.True(samples.Queue.TryClaim(job, new RenderClaim(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow)));
        string cache = Path.Combine(samples.Folder, "cache"), spool = Path.Combine(cache, "jobs", job.Id);
        RenderQueue.WriteJson(Path.Combine(spool, "job.json"), job);
        RenderQueue.WriteJson(Path.Combine(spool, "outcome.json"), new RenderStatus { State = RenderJobState.Failed, Message = "Failed" });
        var log = new List<string>();
        var engine = new RenderWorkerEngine(samples.Queue, cache, Guid.NewGuid().ToString("N"), ["CPU"], new RenderEngineDispatcher(null!, null!)) { Log = log.Add };

        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        // Stopping after one second may end in a normal return or OperationCanceledException; both
        // are accepted.
        var error = await Record.ExceptionAsync(() => engine.RunAsync(stop.Token));
        Assert.True(error is null or OperationCanceledException, error?.ToString());
        // The outcome must not be published for a job another worker owns, and the spool is kept
        // for a later pass.
        Assert.Contains("Queue unavailable; local work retained: Worker no longer owns this job.", log);
        Assert.False(File.Exists(Path.Combine(spool, "published.json")));
    }

    /// <summary>
    /// Width and height sit at bytes 16 and 20, after the 8-byte signature and the IHDR length and
    /// type. All IDAT data is joined and zlib-inflated without unfiltering.
    /// </summary>
    internal static ((int, int) Size, byte[] Pixels) ReadPng(string path)
    {
        byte[] png = File.ReadAllBytes(path);
        var size = (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        using var data = new MemoryStream();
        // A chunk is 4 length bytes, 4 type bytes, its data and a 4-byte CRC. A 13-byte IHDR at
        // offset 8 therefore puts the next chunk at 8 + 12 + 13 = 33.
        for (int at = 8; at < png.Length; at += 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at)))
            if (png.AsSpan(at + 4, 4).SequenceEqual("IDAT"u8)) data.Write(png, at + 8, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at)));
        using var pixels = new MemoryStream();
        // The inflated bytes keep each scanline's filter byte, so equal images compare equal even
        // though this is not a plain pixel buffer.
        using (var inflate = new ZLibStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress)) inflate.CopyTo(pixels);
        return (size, pixels.ToArray());
    }
}
