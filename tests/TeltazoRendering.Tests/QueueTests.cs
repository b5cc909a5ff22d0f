/*
 * Tests the file-based queue through a Samples fixture. The cases cover claiming, batch release
 * and pausing, the set of jobs discovery offers, recipe path checks at submission, and the
 * handling of empty metadata and a missing final image. Every test builds its own temporary queue,
 * while all of them share one static worker id.
 */
using System.Text.Json.Nodes;
using Teltazo.Rendering;
using Xunit;

namespace Teltazo.Rendering.Tests;

public sealed class QueueTests
{
    static readonly string Worker = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Each call uses the shared worker, a fresh GUID and the current time.
    /// </summary>
    static RenderClaim Claim() => new(Worker, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow);

    [Fact]
    public async Task SubmittedJobIsClaimedOnceAndReadBack()
    {
        using var samples = new Samples();
        var job = await samples.SubmitAsync();

        var queued = Assert.Single(samples.Queue.ReadJobs());
        Assert.Equal((job.Id, RenderJobState.Queued), (queued.Job.Id, queued.Status.State));
        // The sample frame contributes exactly transforms.json and view.xml; Order makes the
        // comparison independent of dictionary order.
        Assert.Equal(["transforms.json", "view.xml"], queued.Job.Files.Keys.Order());
        Assert.True(samples.Queue.TryClaim(queued.Job, Claim()));
        // A second claim of the same job fails.
        Assert.False(samples.Queue.TryClaim(queued.Job, Claim()));
        // ReadJobs reports the claimed job as Rendering, while ReadStatus still returns Queued.
        Assert.Equal(RenderJobState.Rendering, samples.Queue.ReadJobs()[0].Status.State);
        Assert.Equal(RenderJobState.Queued, samples.Queue.ReadStatus(job.Id).State);
    }

    [Fact]
    public async Task BatchJobsWaitForTheirBatchAndPausedQueueRefusesClaims()
    {
        using var samples = new Samples();
        var batch = Guid.NewGuid().ToString("N");
        var job = await samples.SubmitAsync();
        var held = samples.Job();
        held.BatchId = batch;
        await samples.SubmitAsync(held);

        // A job naming a batch stays unreleased and unclaimable until that batch is published.
        Assert.False(samples.Queue.IsReleased(held));
        Assert.False(samples.Queue.TryClaim(held, Claim()));
        samples.Queue.PublishBatch(new RenderBatch(batch, "Turntable", [held.Id], 24));
        Assert.True(samples.Queue.IsReleased(held));

        samples.Queue.SetPaused(true);
        Assert.True(samples.Queue.IsPaused);
        // Pausing refuses even the unbatched job; after resuming, the now-released batch job can
        // be claimed.
        Assert.False(samples.Queue.TryClaim(job, Claim()));
        samples.Queue.SetPaused(false);
        Assert.True(samples.Queue.TryClaim(held, Claim()));
    }

    [Fact]
    public async Task DiscoveryOffersReleasedSupportedJobsAndHidesReservations()
    {
        using var samples = new Samples();
        var ready = await samples.SubmitAsync();
        var batched = samples.Job();
        batched.BatchId = Guid.NewGuid().ToString("N");
        await samples.SubmitAsync(batched);
        var cuda = samples.Job();
        cuda.Device = "CUDA";
        await samples.SubmitAsync(cuda);
        var logged = new List<string>();
        var discovery = new RenderJobDiscovery(samples.Queue, ["CPU"]) { Log = logged.Add };

        // The first scan offers only the plain CPU job: the batched one is pending, and the CUDA
        // one is rejected and logged.
        await discovery.RefreshAsync(CancellationToken.None);
        Assert.Equal([ready.Id], discovery.Snapshot().Jobs.Select(j => j.Id));
        Assert.Contains(logged, line => line.Contains(cuda.Id));

        samples.Queue.PublishBatch(new RenderBatch(batched.BatchId, "Batch", [batched.Id], 24));
        await discovery.RefreshAsync(CancellationToken.None);
        var snapshot = discovery.Snapshot();
        Assert.Equal(2, snapshot.Jobs.Length);
        Assert.NotNull(snapshot.UpdatedUtc);
        // There is still one log line, because the rejected CUDA job is not read or logged again
        // on the second scan.
        Assert.Single(logged);

        using (var reservation = discovery.TryReserve(ready.Id))
        {
            Assert.NotNull(reservation);
            // A reserved job cannot be reserved twice and is hidden from the snapshot while held.
            Assert.Null(discovery.TryReserve(ready.Id));
            Assert.Equal([batched.Id], discovery.Snapshot().Jobs.Select(j => j.Id));
            reservation.Claimed();
        }
        // Once the remaining job is claimed directly on the queue, the next scan settles it
        // through its claim file and nothing is offered.
        Assert.True(samples.Queue.TryClaim(batched, Claim()));
        await discovery.RefreshAsync(CancellationToken.None);
        Assert.Empty(discovery.Snapshot().Jobs);
    }

    [Fact]
    public async Task SubmissionRefusesARecipePathEscapingItsInputFolder()
    {
        using var samples = new Samples();
        var job = samples.Job();
        // HdriPath ends in Path and sits nested under Environment, so submission resolves it,
        // refuses the escape and leaves no job in the queue.
        job.Recipe = new JsonObject { ["Environment"] = new JsonObject { ["HdriPath"] = "../scenes/outside.exr" } };

        await Assert.ThrowsAsync<InvalidDataException>(() => samples.SubmitAsync(job));
        Assert.Empty(samples.Queue.ReadJobs());
    }

    [Fact]
    public void EmptyMetadataReadsAsNotYetVisibleAndMissingFinalImageFailsCollection()
    {
        using var samples = new Samples();
        string status = Path.Combine(samples.Folder, "status.json");
        File.WriteAllText(status, "");
        // An empty metadata file throws an IOException that names its path.
        Assert.Contains(status, Assert.Throws<IOException>(() => RenderQueue.ReadJson<RenderStatus>(status)).Message);

        string working = Directory.CreateDirectory(Path.Combine(samples.Folder, "working")).FullName;
        // Final.timings.json matches Final.* but is not Final.png, so collection still fails.
        File.WriteAllText(Path.Combine(working, "Final.timings.json"), "{}");
        Assert.Throws<InvalidDataException>(() => CyclesOutput.CollectResult(working, Path.Combine(samples.Folder, "result")));
    }
}
