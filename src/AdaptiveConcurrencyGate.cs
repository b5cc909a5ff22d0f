/*
 * Counts concurrent holders against an adjustable limit: callers take a lease with TryEnter or
 * EnterAsync and release it by disposing it. All counters are guarded by one lock. Each limit
 * change or release completes the current one-shot signal and installs a fresh one, so sleepers
 * wake and re-check under the lock. DrainAsync uses the same signal to wait until no leases
 * remain.
 */
namespace Teltazo.Rendering;

using System.Threading;

public sealed class AdaptiveConcurrencyGate
{
    private int limit;
    private int active;
    private int waiting;
    private readonly object sync = new();
    /// <summary>
    /// Waiters read this task under the lock, so a pulse that happens after they read it still
    /// completes the task they await and cannot be missed.
    /// </summary>
    private TaskCompletionSource changed = NewSignal();

    public AdaptiveConcurrencyGate(int limit)
    {
        SetLimit(limit);
    }

    public int Limit
    {
        get
        {
            lock (sync) return limit;
        }
    }

    public int Active
    {
        get
        {
            lock (sync) return active;
        }
    }

    public int Waiting
    {
        get
        {
            lock (sync) return waiting;
        }
    }

    /// <summary>
    /// Asynchronous continuations keep woken waiters from running inline inside the lock held by
    /// Pulse's caller.
    /// </summary>
    private static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void Pulse()
    {
        // The replacement is installed before completing the old signal, so a waiter that wakes
        // and re-checks gets a fresh, uncompleted task.
        var previous = changed;
        changed = NewSignal();
        previous.TrySetResult();
    }

    public void SetLimit(int value)
    {
        // Zero is accepted and makes every entry wait. Lowering the limit never revokes leases:
        // with 4 active and the limit set to 2, three releases are needed before active (1) is
        // below the limit.
        if (value is < 0 or > AdaptiveWorkerPolicy.MaximumFrames) throw new ArgumentOutOfRangeException(nameof(value));
        lock (sync)
        {
            limit = value;
            Pulse();
        }
    }

    public IDisposable? TryEnter()
    {
        lock (sync)
        {
            if (active >= limit) return null;
            active++;
            return new Lease(this);
        }
    }

    public async Task<IDisposable> EnterAsync(CancellationToken token)
    {
        lock (sync) waiting++;
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                Task signal;
                lock (sync)
                {
                    if (active < limit)
                    {
                        active++;
                        return new Lease(this);
                    }
                    signal = changed.Task;
                }
                // Cancellation throws here, and the finally block still undoes the waiting count.
                await signal.WaitAsync(token);
            }
        }
        finally
        {
            lock (sync) waiting--;
        }
    }

    public async Task DrainAsync()
    {
        while (true)
        {
            Task signal;
            lock (sync)
            {
                if (active == 0) return;
                signal = changed.Task;
            }
            await signal;
        }
    }

    private sealed class Lease(AdaptiveConcurrencyGate owner) : IDisposable
    {
        public void Dispose()
        {
            // Nulling the owner makes a second Dispose a no-op instead of decrementing active
            // twice.
            var current = Interlocked.Exchange(ref owner, null);
            if (current is null) return;
            lock (current.sync)
            {
                current.active--;
                current.Pulse();
            }
        }
    }
}
