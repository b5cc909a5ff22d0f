using System.IO;
using System.Diagnostics;
using System.Text;

namespace Teltazo.Rendering;

/// <summary>
/// Bounds live LuxCoreConsole processes. Every lease consumes an admission slot; an idle host
/// with another key is removed inside the same lock and replaced. A failed start is compensated
/// with an equal Release before the exception reaches the caller.
/// </summary>
public sealed class LuxCorePersistentHostPool : IAsyncDisposable
{
    private readonly SemaphoreSlim admission;
    private readonly Func<int> retainedLimit;
    private readonly Task maintenance;
    private bool disposed;
    private readonly object gate = new();
    private readonly List<Host> hosts = [];
    private readonly CancellationTokenSource stopping = new();

    public LuxCorePersistentHostPool(int capacity, Func<int> retainedLimit)
    {
        admission = new(capacity, capacity);
        this.retainedLimit = retainedLimit;
        maintenance = MaintainAsync();
    }

    internal async Task<Host> RentAsync(string key, Func<Task<Host>> start, CancellationToken token)
    {
        // A slot is held for the whole lease, whether the host is reused or freshly started;
        // ReturnAsync gives it back.
        await admission.WaitAsync(token);
        Host? extra = null;
        try
        {
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                var exact = hosts.FirstOrDefault(h => !h.Busy && h.Key == key && h.IsAlive);
                if (exact is not null)
                {
                    exact.Busy = true;
                    return exact;
                }
                // With no idle host matching the key, one idle host of any key is evicted so the
                // process count stays within the admission capacity.
                extra = hosts.FirstOrDefault(h => !h.Busy);
                if (extra is not null)
                    hosts.Remove(extra);
            }
            // The evicted host is torn down outside the lock because disposal waits for process
            // exit.
            if (extra is not null)
                await extra.DisposeAsync();
            var host = await start();
            lock (gate)
                hosts.Add(host);
            return host;
        }
        catch
        {
            admission.Release();
            throw;
        }
    }

    internal async Task ReturnAsync(Host host, bool healthy)
    {
        bool discard;
        lock (gate)
        {
            // A host goes back to the pool only when the pool is live, the caller reports it
            // healthy, its process is running and the pool is within the retained limit; a
            // negative limit counts as zero.
            discard = disposed || !healthy || !host.IsAlive || hosts.Count > Math.Max(0, retainedLimit());
            if (discard)
                hosts.Remove(host);
            else
            {
                host.Busy = false;
                host.IdleSince = Stopwatch.GetTimestamp();
            }
        }
        try
        {
            if (discard) await host.DisposeAsync();
        }
        finally
        {
            // The slot is released even if teardown throws, so a failing dispose cannot shrink
            // admission; once the pool is disposed, so is the semaphore, and nothing is released.
            lock (gate)
                if (!disposed) admission.Release();
        }
    }

    public async Task ReleaseIdleAsync()
    {
        Host[] idle;
        lock (gate)
        {
            // Leased hosts are left alone and their holders return them later.
            idle = hosts.Where(h => !h.Busy).ToArray();
            foreach (var host in idle)
                hosts.Remove(host);
        }
        // Every host is torn down even when one of them throws.
        await Task.WhenAll(idle.Select(host => host.DisposeAsync().AsTask()));
    }

    /// <summary>Every five seconds, removes idle hosts that have exited or have been idle for
    /// more than a minute. Leased hosts are never harvested.</summary>
    private async Task MaintainAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), stopping.Token);
                Host[] stale;
                lock (gate)
                {
                    // The one-minute bound lets an interactive user reuse a warm LuxCore backend
                    // between refinements, while an idle workstation gets its memory back.
                    stale = hosts.Where(h => !h.Busy && (!h.IsAlive || Stopwatch.GetElapsedTime(h.IdleSince) > TimeSpan.FromMinutes(1))).ToArray();
                    foreach (var host in stale)
                        hosts.Remove(host);
                }
                // Teardown errors are only traced, so one failing host cannot stop harvesting.
                try { await Task.WhenAll(stale.Select(host => host.DisposeAsync().AsTask())); }
                catch (Exception error) { Trace.WriteLine("LuxCore idle host retirement failed: " + error); }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
    }

    public async ValueTask DisposeAsync()
    {
        Host[] remaining;
        lock (gate)
        {
            // Repeated disposal returns at once, so hosts and the semaphore are disposed only
            // once. Leased hosts are left to their holders, whose ReturnAsync disposes them.
            if (disposed) return;
            disposed = true;
            remaining = hosts.Where(h => !h.Busy).ToArray();
            hosts.Clear();
        }
        // Maintenance is stopped and awaited before hosts are disposed, so it cannot dispose the
        // same host at the same time.
        await stopping.CancelAsync();
        await maintenance;
        // Host teardown waits for process exit without a token, so shutdown does not return
        // while an idle host still holds its executable. Every host is torn down, and the token
        // source and semaphore are disposed, even when one teardown throws.
        try { await Task.WhenAll(remaining.Select(host => host.DisposeAsync().AsTask())); }
        finally
        {
            stopping.Dispose();
            admission.Dispose();
        }
    }

    internal sealed class Host : IAsyncDisposable
    {
        public string Key { get; }
        public Process Process { get; }
        public int Port { get; }
        private string logPath;
        private readonly Task stdout;
        private readonly Task stderr;
        // The scene lease is owned by the host and released only after its process has exited.
        private IDisposable? sceneLease;
        private int disposed;
        public bool Uploaded { get; set; }
        public long IdleSince { get; set; }
        public bool IsAlive => !Process.HasExited;
        /// <summary>
        /// A new host starts leased, matching the state RentAsync returns it in.
        /// </summary>
        public bool Busy { get; set; } = true;
        private readonly object logGate = new();

        public Host(string key, Process process, int port, string log, IDisposable? sceneLease = null)
        {
            Key = key;
            Process = process;
            Port = port;
            logPath = log;
            this.sceneLease = sceneLease;
            // Both pipes are drained from construction so a chatty process cannot block on a full
            // output buffer.
            stdout = DrainAsync(process.StandardOutput);
            stderr = DrainAsync(process.StandardError);
        }

        public void SetLog(string path)
        {
            lock (logGate) logPath = path;
        }

        /// <summary>Appends text to the current host log. Keeping every write inside logGate
        /// means a log switch and the output drains cannot interleave lines.</summary>
        public void AppendLog(string text)
        {
            lock (logGate) File.AppendAllText(logPath, text, new UTF8Encoding(false));
        }

        private async Task DrainAsync(StreamReader reader)
        {
            while (await reader.ReadLineAsync() is { } line)
                AppendLog(line + "\r\n");
        }

        public async ValueTask DisposeAsync()
        {
            // Only the first caller disposes; pool eviction and shutdown may both reach the same
            // host.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
                return;
            bool exited = false;
            try
            {
                // Kill throws InvalidOperationException when the process exits between the check
                // and the call.
                if (!Process.HasExited) try { Process.Kill(true); } catch (InvalidOperationException) { }
                await Process.WaitForExitAsync();
                exited = true;
                // Complete both output drains even if one side faults. The lease is also
                // kept until process exit.
                await Task.WhenAll(stdout, stderr);
            }
            finally
            {
                try { Process.Dispose(); }
                finally { if (exited) Interlocked.Exchange(ref sceneLease, null)?.Dispose(); }
            }
        }
    }
}
