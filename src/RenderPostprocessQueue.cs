namespace Teltazo.Rendering;

/// <summary>
/// Workstation-local postprocessing queue with a bounded number of lanes. Submission returns
/// after admission, while the caller still waits for capacity before releasing its
/// rendering slot so the next device wave does not accumulate unbounded postprocessing work.
/// A separate publication gate bounds concurrent artifact publication.
/// </summary>
public sealed class RenderPostprocessQueue
{
    private readonly AdaptiveConcurrencyGate capacity;
    private readonly AdaptiveConcurrencyGate publishers;

    public int Limit => capacity.Limit;
    public int Outstanding => capacity.Active;
    public int WaitingToEnqueue => capacity.Waiting;
    public int Publishing => publishers.Active;
    public int WaitingToPublish => publishers.Waiting;
    public int PublisherLimit => publishers.Limit;

    public RenderPostprocessQueue(int limit = 4, int publishConcurrency = 1)
    {
        // Lanes range from 1 to 26, and publication may not exceed them; each of these problems is
        // reported under the name limit.
        if (limit is < 1 or > AdaptiveWorkerPolicy.MaximumFrames || publishConcurrency < 1 || publishConcurrency > limit)
            throw new ArgumentOutOfRangeException(nameof(limit));
        capacity = new AdaptiveConcurrencyGate(limit);
        publishers = new AdaptiveConcurrencyGate(publishConcurrency);
    }

    /// <summary>Waits until postprocessing has an open lane, then returns immediately.
    /// Freeing the lane after completion allows the next job to start.</summary>
    public async Task<Task> EnqueueAsync(Func<CancellationToken, Task> finish, CancellationToken token, CancellationToken? admissionToken = null)
    {
        // An admission token lets the caller stop waiting for a lane without cancelling the work
        // once it has started.
        var lease = await capacity.EnterAsync(admissionToken ?? token);
        // The returned outer task finishes at admission; the inner task finishes when the work is
        // done and the lane is freed.
        return Task.Run(async () =>
        {
            using var _ = lease;
            await finish(token);
        });
    }

    public Task<IDisposable> EnterPublicationAsync(CancellationToken token) => publishers.EnterAsync(token);

    public Task DrainAsync() => capacity.DrainAsync();
}
