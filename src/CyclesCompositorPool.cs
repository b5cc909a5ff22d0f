/*
 * Runs image post-processing through a pool of long-lived Python server processes, each taking one
 * JSON request line on stdin and answering with one JSON line on stdout. A caller takes a permit
 * from the concurrency gate, pops an idle Session under the inventory semaphore, runs the request,
 * then pushes the session back before releasing the permit. Reconfiguration bumps a generation
 * counter so processes started with old settings are stopped, at once if idle or else when they
 * are returned. A background loop stops processes idle past the timeout, and disposal cancels
 * work, drains permits and stops every process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
namespace Teltazo.Rendering;

public sealed class CyclesCompositorPool : IAsyncDisposable
{
    private static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(1);
    private readonly AdaptiveConcurrencyGate permits;
    private readonly int workerCount;
    private readonly TimeSpan idleTimeout;
    private readonly Task maintenance;

    /// <summary>
    /// Wraps at most one child process, started on first use and again after it exits or is
    /// stopped.
    /// </summary>
    private sealed class Session(Func<ProcessStartInfo> start)
    {
        private Process process;
        private Task stderrReader;
        private long idleSince;
        private readonly StringBuilder diagnostics = new();
        public void MarkIdle() => idleSince = Stopwatch.GetTimestamp();
        /// <summary>
        /// A session with no running process has nothing to retire; idle time counts from the last
        /// MarkIdle.
        /// </summary>
        public bool ShouldRetire(long now, TimeSpan timeout) => process is not null && Stopwatch.GetElapsedTime(idleSince, now) >= timeout;

        private async Task ReadErrorsAsync(Process child)
        {
            var buffer = new char[1024];
            try
            {
                int count;
                while ((count = await child.StandardError.ReadAsync(buffer)) > 0)
                    lock (diagnostics)
                    {
                        diagnostics.Append(buffer, 0, count);
                        // Keeps only the last 4000 characters of stderr for use in error messages.
                        if (diagnostics.Length > 4000) diagnostics.Remove(0, diagnostics.Length - 4000);
                    }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException) { }
        }

        public async Task RunAsync(string json, CancellationToken token, Action<string> log)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                if (process is null || process.HasExited)
                {
                    // Disposes an exited process before replacing it; the stored stderr tail
                    // belongs to the old process, so it is cleared.
                    await StopAsync();
                    lock (diagnostics) diagnostics.Clear();
                    process = Process.Start(start()) ?? throw new InvalidOperationException("Cannot start image processing worker.");
                    stderrReader = ReadErrorsAsync(process);
                    log?.Invoke($"Persistent compositor started (PID {process.Id})");
                }
                log?.Invoke($"Compositor processing (PID {process.Id})");
                await process.StandardInput.WriteLineAsync(json.AsMemory(), token);
                await process.StandardInput.FlushAsync(token);
                // One line is read per request; null means the worker closed its output.
                var response = await process.StandardOutput.ReadLineAsync(token);
                token.ThrowIfCancellationRequested();
                if (response is null)
                {
                    await StopAsync();
                    string diagnosticOutput;
                    lock (diagnostics) diagnosticOutput = diagnostics.ToString();
                    throw new InvalidOperationException($"Image processing worker exited without a response. {diagnosticOutput}");
                }
                using var document = JsonDocument.Parse(response);
                var root = document.RootElement;
                // Anything but a literal true Success counts as failure, reported with the
                // worker's Error text when present.
                if (!root.TryGetProperty("Success", out var success) || success.ValueKind != JsonValueKind.True)
                    throw new InvalidOperationException("Image processing failed: " + (root.TryGetProperty("Error", out var error) ? error.GetString() : "Invalid worker response."));
                if (root.TryGetProperty("Timings", out var timings))
                    log?.Invoke("Image processing timings: " + timings.GetRawText());
                log?.Invoke($"Compositor finished (PID {process.Id})");
            }
            catch
            {
                // Any failure, including cancellation mid-request, kills the process, so a late or
                // partial response can never be read as the answer to the next request.
                await StopAsync();
                throw;
            }
        }

        public async Task StopAsync()
        {
            var child = process;
            if (child is null)
                return;
            var stopped = false;
            try
            {
                stopped = IsExited(child);
                if (!stopped)
                {
                    // Kill(true) ends the whole process tree; errors are ignored only if the
                    // process has exited meanwhile.
                    try { child.Kill(true); }
                    catch (InvalidOperationException) when (IsExited(child)) { }
                    catch (System.ComponentModel.Win32Exception) when (IsExited(child)) { }
                    catch (ObjectDisposedException) { stopped = true; }
                }
                if (!stopped)
                {
                    try
                    {
                        await child.WaitForExitAsync();
                        stopped = true;
                    }
                    catch (InvalidOperationException) when (IsExited(child)) { stopped = true; }
                    catch (System.ComponentModel.Win32Exception) when (IsExited(child)) { stopped = true; }
                    catch (ObjectDisposedException) { stopped = true; }
                }
                // The stderr reader ends once the killed process's stream closes, so awaiting it
                // keeps the diagnostics complete.
                if (stderrReader is not null)
                    await stderrReader;
            }
            finally
            {
                // Fields are cleared only once the process is known to have stopped, so a later
                // StopAsync can retry after an unexpected error.
                if (stopped)
                {
                    process = null;
                    child.Dispose();
                    stderrReader = null;
                }
            }
        }

        private static bool IsExited(Process child)
        {
            // HasExited throws InvalidOperationException when no process is associated, and that
            // case is treated as exited.
            try { return child.HasExited; }
            catch (InvalidOperationException) { return true; }
        }
    }

    private readonly ConcurrentStack<Session> available = new();
    /// <summary>
    /// Serialises access to the session stack and the generation counter.
    /// </summary>
    private readonly SemaphoreSlim inventory = new(1, 1);
    private readonly CancellationTokenSource shutdown = new();
    private readonly object lifecycle = new();
    /// <summary>
    /// Generation counts reconfigurations that need a restart; disposed is read and written under
    /// the lifecycle lock.
    /// </summary>
    private int generation; private int configuredThreads; private bool disposed;
    public int ActiveCount => Volatile.Read(ref activeCount); private int activeCount;
    public int WaitingCount => Volatile.Read(ref waitingCount); private int waitingCount;
    public int Limit => permits.Limit;
    public int ThreadsPerWorker => Volatile.Read(ref configuredThreads);

    public CyclesCompositorPool(string runtime, int workerCount = 2, int threadsPerWorker = 0)
    {
        if (workerCount is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(workerCount));
        this.workerCount = workerCount;
        idleTimeout = DefaultIdleTimeout;
        configuredThreads = ResolveThreadCount(workerCount, threadsPerWorker);
        permits = new(workerCount);
        for (var index = 0; index < workerCount; index++)
            available.Push(new(() => CreateStartInfo(runtime, ThreadsPerWorker)));
        maintenance = MaintainAsync();
    }

    /// <summary>
    /// Uses a fixed start delegate and leaves ThreadsPerWorker at 0 until ConfigureAsync sets it.
    /// </summary>
    internal CyclesCompositorPool(Func<ProcessStartInfo> start, int workerCount, TimeSpan? idleTimeout = null)
    {
        if (workerCount is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(workerCount));
        this.workerCount = workerCount;
        this.idleTimeout = idleTimeout ?? DefaultIdleTimeout;
        if (this.idleTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(idleTimeout));
        permits = new(workerCount);
        for (var index = 0; index < workerCount; index++)
            available.Push(new(start));
        maintenance = MaintainAsync();
    }


    public async Task ConfigureAsync(int count, int threads)
    {
        if (count is < 1 || count > workerCount || threads < 1)
            throw new ArgumentOutOfRangeException(nameof(count));
        lock (lifecycle) ObjectDisposedException.ThrowIf(disposed, this);
        // A disposal that begins during this wait surfaces as ObjectDisposedException.
        try { await inventory.WaitAsync(shutdown.Token); }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { throw new ObjectDisposedException(nameof(CyclesCompositorPool)); }
        try
        {
            lock (lifecycle) ObjectDisposedException.ThrowIf(disposed, this);
            // Lowering the worker count or changing threads forces restarts; raising the count
            // alone keeps running processes.
            var restart = count < permits.Limit || threads != ThreadsPerWorker;
            Volatile.Write(ref configuredThreads, threads);
            if (restart) generation++;
            permits.SetLimit(count);
            // Only idle sessions are stopped here; sessions in use are stopped when returned,
            // because their captured generation no longer matches.
            if (restart) foreach (var session in available) await session.StopAsync();
        }
        finally { inventory.Release(); }
    }

    public static int ResolveThreadCount(int workers, int requested)
    {
        if (workers is < 1 or > 16 || requested is < 0 or > 1024)
            throw new ArgumentOutOfRangeException(nameof(requested));
        // Uses the same floored three-quarters share as the policy: 16 processors and 2 workers
        // give 6 threads per worker.
        return requested > 0 ? requested : Math.Max(1, Environment.ProcessorCount * 3 / 4 / workers);
    }

    internal static ProcessStartInfo CreateStartInfo(string runtime, int threads)
    {
        var script = Path.GetFullPath(Path.Combine(runtime, "..", "RenderPostProcess", "postprocess.py"));
        var startInfo = new ProcessStartInfo(Path.Combine(runtime, "python", OperatingSystem.IsWindows() ? "python.exe" : "bin/python3"))
        { WorkingDirectory = Path.GetDirectoryName(script), UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        // The -B flag stops Python from writing bytecode cache files.
        startInfo.ArgumentList.Add("-B");
        startInfo.ArgumentList.Add(script);
        startInfo.ArgumentList.Add("--server");
        startInfo.Environment["LUXCORE_CONTROLLER_DIRECTORY"] = Path.GetFullPath(runtime);
        // Inherited Python path settings are removed so they cannot redirect the bundled
        // interpreter.
        startInfo.Environment.Remove("PYTHONHOME");
        startInfo.Environment.Remove("PYTHONPATH");
        // Each library thread-pool variable gets the same per-worker count, capping the libraries'
        // own threading.
        foreach (var variable in new[] { "VPGA_POSTPROCESS_THREADS", "OIDN_NUM_THREADS", "OMP_NUM_THREADS", "OPENBLAS_NUM_THREADS", "MKL_NUM_THREADS", "NUMEXPR_NUM_THREADS" })
            startInfo.Environment[variable] = threads.ToString(CultureInfo.InvariantCulture);
        startInfo.Environment["OIDN_SET_AFFINITY"] = "0";
        return startInfo;
    }

    public async Task RunAsync(string requestJson, CancellationToken token, Action<string> log = null)
    {
        Session session;
        int sessionGeneration;
        Stopwatch waitTime;
        IDisposable permit = null;
        CancellationTokenSource request;
        lock (lifecycle)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Request cancellation must stop the process without consuming the session.
            request = CancellationTokenSource.CreateLinkedTokenSource(token, shutdown.Token);
        }
        try
        {
            waitTime = Stopwatch.StartNew();
            Interlocked.Increment(ref waitingCount);
            try { permit = await permits.EnterAsync(request.Token); }
            finally { Interlocked.Decrement(ref waitingCount); }
            await inventory.WaitAsync();
            try
            {
                // An empty stack here means more permits were granted than sessions exist, since
                // each caller pushes its session back before releasing its permit.
                if (!available.TryPop(out session)) throw new InvalidOperationException("Missing compositor session.");
                sessionGeneration = generation;
            }
            finally { inventory.Release(); }
            Interlocked.Increment(ref activeCount);
            // The failure is held rather than thrown so the session is always returned; it is
            // rethrown afterwards with its original stack trace.
            Exception failure = null;
            try
            {
                request.Token.ThrowIfCancellationRequested();
                log?.Invoke($"Compositor acquired after {waitTime.Elapsed.TotalSeconds:F3}s waiting");
                await session.RunAsync(requestJson, request.Token, log);
            }
            catch (Exception error) { failure = error; }
            // Waits without a token, so the session goes back even after cancellation or shutdown.
            await inventory.WaitAsync();
            try
            {
                // Replace only after a requested thread-count change has been drained.
                try
                {
                    // A session taken before a reconfiguration is stopped so its next use starts
                    // with the new settings; it is pushed back even if stopping fails.
                    if (sessionGeneration != generation) await session.StopAsync();
                }
                finally
                {
                    session.MarkIdle();
                    available.Push(session);
                }
            }
            finally { Interlocked.Decrement(ref activeCount); inventory.Release(); }
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        finally
        {
            // The permit is released only after the session is back on the stack.
            permit?.Dispose();
            request?.Dispose();
        }
    }


    private async Task MaintainAsync()
    {
        // Checks four times per timeout, between 10 ms and 1 s: the default one minute gives 15000
        // ms, clamped to 1000.
        var interval = Math.Clamp(idleTimeout.TotalMilliseconds / 4, 10, 1000);
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(interval));
        try
        {
            while (await timer.WaitForNextTickAsync(shutdown.Token))
            {
                // Holding inventory keeps sessions from being popped while they are stopped; only
                // idle sessions on the stack are checked.
                await inventory.WaitAsync(shutdown.Token);
                try
                {
                    var now = Stopwatch.GetTimestamp();
                    foreach (var session in available)
                        if (session.ShouldRetire(now, idleTimeout))
                        {
                            // A failed stop is traced, and the loop keeps running.
                            try { await session.StopAsync(); }
                            catch (Exception error)
                            { Trace.WriteLine("Compositor idle retirement failed: " + error); }
                        }
                }
                finally { inventory.Release(); }
            }
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
    }

    public async ValueTask DisposeAsync()
    {
        lock (lifecycle)
        {
            // Repeat calls return at once; setting disposed makes later RunAsync and
            // ConfigureAsync calls throw.
            if (disposed) return;
            disposed = true;
        }
        // Cancelling shutdown ends the maintenance loop and cancels in-flight requests through
        // their linked tokens.
        await shutdown.CancelAsync();
        await maintenance;
        await permits.DrainAsync();
        await inventory.WaitAsync();
        List<Exception> failures = null;
        try
        {
            // Every session gets a stop attempt; failures are collected and thrown together at the
            // end.
            while (available.TryPop(out var session))
                try { await session.StopAsync(); }
                catch (Exception error) { (failures ??= []).Add(error); }
        }
        finally
        {
            inventory.Release();
            shutdown.Dispose();
            inventory.Dispose();
        }
        if (failures is not null)
            throw new AggregateException("One or more compositor processes could not be stopped.", failures);
    }
}
