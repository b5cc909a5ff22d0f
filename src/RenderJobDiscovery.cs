/*
 * Holds the claimable render jobs for this workstation behind one lock. RunAsync calls
 * RefreshAsync every five seconds, one refresh at a time, on the thread pool. Snapshot lists ready
 * jobs that nobody holds, ordered by submit time and then id. TryReserve hides a job from
 * snapshots until its Reservation is disposed. Claimed or RetryDiscovery on that reservation first
 * drops the job from pending and ready; Claimed also records its id in settled.
 */
namespace Teltazo.Rendering;

/// <summary>
/// Keeps queue discovery off the service loop while exposing an immutable, sorted candidate
/// snapshot.
/// </summary>
public sealed partial class RenderJobDiscovery
{
    public RenderJobDiscovery(RenderQueue queue, string[] devices) : this(queue, devices, RenderQueue.ReadJson<RenderStatus>) { }

    internal RenderJobDiscovery(RenderQueue queue, string[] devices, Func<string, RenderStatus?> readStatus)
    {
        this.queue = queue;
        // Device names match regardless of case, so "GPU0" and "gpu0" count as the same device.
        this.devices = new(devices, StringComparer.OrdinalIgnoreCase);
        this.readStatus = readStatus;
    }

    private readonly RenderQueue queue;
    private readonly HashSet<string> devices;
    private readonly object sync = new();
    private readonly SemaphoreSlim refresh = new(1, 1);
    private readonly HashSet<string> settled = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CyclesJob> pending = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CyclesJob> ready = new(StringComparer.Ordinal);
    private readonly HashSet<string> reserved = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> rejected = new(StringComparer.Ordinal);
    private readonly Func<string, RenderStatus?> readStatus;
    private DateTimeOffset? updated;
    private double scanSeconds;
    private int metadataReads;
    public Action<string>? Log { get; init; }
    public Func<CyclesJob, bool>? SupportsJob { get; init; }

    public sealed record DiscoverySnapshot(
        CyclesJob[] Jobs,
        DateTimeOffset? UpdatedUtc,
        double ScanSeconds,
        int MetadataReads);

    public DiscoverySnapshot Snapshot()
    {
        // Reading under sync keeps the job list and its metrics consistent with each other. The
        // ordinal Id tie-break gives jobs with equal SubmittedUtc a stable order.
        lock (sync)
            return new(ready.Values
                .Where(j => !reserved.Contains(j.Id))
                .OrderBy(j => j.SubmittedUtc).ThenBy(j => j.Id, StringComparer.Ordinal)
                .ToArray(), updated, scanSeconds, metadataReads);
    }

    /// <summary>Atomically removes one job from the claimable snapshot until the reservation
    /// is disposed.</summary>
    public Reservation? TryReserve(string id)
    {
        lock (sync)
        {
            // HashSet.Add returns false for an id that is already reserved, so a second caller
            // gets null until the first reservation is disposed.
            if (!ready.ContainsKey(id) || !reserved.Add(id))
                return null;
            return new(this, id);
        }
    }

    public async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await RefreshAsync(token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log?.Invoke("Queue discovery unavailable; retaining cached candidates: " + e.Message);
            }
            // Cancellation during this delay is thrown out of RunAsync, because it is not inside
            // the try.
            await Task.Delay(TimeSpan.FromSeconds(5), token);
        }
    }

    public async Task RefreshAsync(CancellationToken token)
    {
        // The one-permit semaphore makes concurrent refresh callers wait their turn.
        await refresh.WaitAsync(token);
        // The synchronous Refresh runs on a pool thread, so the caller's thread is not blocked.
        try { await Task.Run(() => Refresh(token), token); }
        finally { refresh.Release(); }
    }

    public sealed class Reservation : IDisposable
    {
        private RenderJobDiscovery? owner;
        private readonly string id;

        internal Reservation(RenderJobDiscovery owner, string id)
        {
            this.owner = owner;
            this.id = id;
        }

        public void Claimed() => Remove(claimed: true);
        public void RetryDiscovery() => Remove(claimed: false);

        /// <summary>
        /// This leaves the id in reserved; only Dispose clears it. After Dispose, owner is null and
        /// this call does nothing.
        /// </summary>
        private void Remove(bool claimed)
        {
            var discovery = owner;
            if (discovery is null)
                return;
            lock (discovery.sync)
            {
                discovery.pending.Remove(id);
                discovery.ready.Remove(id);
                if (claimed)
                    discovery.settled.Add(id);
            }
        }

        public void Dispose()
        {
            // Exchanging owner to null makes Dispose run once, even when called from several
            // threads.
            var discovery = Interlocked.Exchange(ref owner, null);
            if (discovery is null)
                return;
            lock (discovery.sync)
                discovery.reserved.Remove(id);
        }
    }
}
