/*
 * Starts a worker on a shared queue and runs it until SIGINT or SIGTERM. After checking its
 * arguments, it builds a compositor pool sized by the adaptive policy's ceiling, a scheduler fed
 * by /proc CPU and memory samples, a dispatcher around the Cycles executor, a discovery scanner
 * and the engine. Discovery and a five-second observation loop run beside the engine. When the
 * engine returns or throws, the shared token is cancelled and both loops are awaited before exit.
 * Exit code 2 means bad arguments, 0 a stop.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace Teltazo.Rendering;

/// <summary>
/// The worker service's start: renders the shared queue's Cycles jobs until Ctrl+C or SIGTERM.
/// </summary>
public static class RenderWorkerProgram
{
    const string Usage = "Usage: TeltazoRendering <queue folder> <cache folder> <cycles executable> <runtime folder> [devices, comma-separated; default CPU]";
    /// <summary>
    /// Idle and total CPU ticks from the previous Sample call; load is derived from the difference
    /// between two readings.
    /// </summary>
    static (long Idle, long Total)? lastCpu;

    public static async Task<int> Main(string[] args)
    {
        // The fifth argument is split on commas with blanks trimmed and empty entries dropped, so
        // "CPU, CUDA," gives CPU and CUDA; an argument of only commas leaves no device and fails
        // the check below.
        string[] devices = (args.Length > 4 ? args[4] : "CPU").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Four or five arguments, at least one device, an existing executable file and an existing
        // runtime folder are all required.
        if (args.Length is < 4 or > 5 || devices.Length == 0 || !File.Exists(args[2]) || !Directory.Exists(args[3]))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        var queue = new RenderQueue(args[0]);
        queue.Initialize();
        string cache = Path.GetFullPath(args[1]), executable = Path.GetFullPath(args[2]), runtime = Path.GetFullPath(args[3]);
        string worker = WorkerId(cache);
        using var stop = new CancellationTokenSource();
        // Setting Cancel suppresses the runtime's default termination, so the process stops
        // through the token instead.
        void Stop(PosixSignalContext signal) { signal.Cancel = true; stop.Cancel(); }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

        // This first sample carries no CPU load, because Sample needs a previous reading; the
        // ceiling is computed from it anyway.
        var sample = Sample();
        var ceiling = AdaptiveWorkerPolicy.Ceiling(sample);
        await using var compositors = new CyclesCompositorPool(runtime, ceiling.Compositors);
        var scheduler = new AdaptiveRenderScheduler(sample, ceiling, compositors.ConfigureAsync, () => (compositors.ActiveCount, compositors.WaitingCount)) { Log = Log };
        // No LuxCore executor: the dispatcher answers LUXCORE_HEADLESS jobs itself.
        var dispatcher = new RenderEngineDispatcher(new CyclesJobExecutor(executable, runtime, null, compositors, scheduler.Cycles), null!);
        var discovery = new RenderJobDiscovery(queue, devices) { Log = Log };
        var engine = new RenderWorkerEngine(queue, cache, worker, devices, dispatcher)
        {
            Log = Log,
            Scheduler = scheduler,
            PostprocessQueue = new RenderPostprocessQueue(),
            Discovery = discovery,
            SchedulingMode = "Automatic",
            CyclesConcurrency = () => (scheduler.Cycles.Active, scheduler.Cycles.Limit, scheduler.Ceiling.Cycles)
        };
        Log($"Worker {worker} serving {queue.Root} on {string.Join(",", devices)}; Ctrl+C stops it.");
        async Task ObserveAsync(CancellationToken token)
        {
            string? reason = null;
            while (true)
            {
                var state = await scheduler.ObserveAsync(Sample());
                // Only a change of reason is logged, so a steady state prints once.
                if (state.Reason != reason) Log(reason = state.Reason);
                // Only this delay observes the token; the cancellation it throws ends the loop
                // through UntilStopped.
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }
        }
        // The loops start before the engine and share the stop token with it.
        var loops = Task.WhenAll(UntilStopped(discovery.RunAsync, stop.Token), UntilStopped(ObserveAsync, stop.Token));
        // RunAsync drains the finishing queue itself once stopped; an engine that fails stops the loops.
        try { await UntilStopped(engine.RunAsync, stop.Token); }
        finally
        {
            // Cancelling here also covers an engine that returned or threw without a signal, so
            // the loops end too.
            stop.Cancel();
            await loops;
        }
        Log("Worker stopped.");
        return 0;
    }

    static void Log(string message) => Console.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}");

    /// <summary>
    /// Swallows a cancellation only when the given token was cancelled; any other exception, or a
    /// cancellation from another source, propagates.
    /// </summary>
    static async Task UntilStopped(Func<CancellationToken, Task> run, CancellationToken token)
    {
        try { await run(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// The id is kept in the cache folder: a restarted worker must still own the jobs it claimed.
    /// </summary>
    static string WorkerId(string cache)
    {
        string path = Path.Combine(cache, "worker-id");
        // A stored id is trimmed and passed through RenderQueue.ValidateId; it is not regenerated
        // here.
        if (File.Exists(path)) return RenderQueue.ValidateId(File.ReadAllText(path).Trim());
        Directory.CreateDirectory(cache);
        string id = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, id);
        return id;
    }

    /// <summary>
    /// CPU load is the share of busy time since the previous reading, so the first has none; a
    /// reading that cannot be taken stays null, and no GPU is read.
    /// </summary>
    static WorkerResourceSample Sample()
    {
        double? cpu = null, available = null, total = null;
        try
        {
            // The first /proc/stat line holds the aggregate CPU ticks. After its label is dropped,
            // fields 3 and 4 (idle and iowait) count as idle, and the sum of all fields as total.
            long[] ticks = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            (long idle, long all) = (ticks[3] + ticks[4], ticks.Sum());
            // For example, readings of idle 800 and total 1000, then 850 and 1200, give 100 × (1 −
            // 50/200) = 75%. Total must grow, so an unchanged or reset counter yields no load.
            if (lastCpu is { } last && all > last.Total) cpu = 100.0 * (1 - (double)(idle - last.Idle) / (all - last.Total));
            lastCpu = (idle, all);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or IndexOutOfRangeException) { }
        try
        {
            // /proc/meminfo values are in kB, so dividing by 1024 gives MiB; "MemTotal: 16384000
            // kB" becomes 16000.
            var memory = File.ReadLines("/proc/meminfo").Select(line => line.Split(':', 2))
                .ToDictionary(pair => pair[0], pair => double.Parse(pair[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture) / 1024);
            total = memory["MemTotal"];
            available = memory["MemAvailable"];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or KeyNotFoundException) { }
        return new(DateTimeOffset.UtcNow, Environment.ProcessorCount, cpu, available, total, []);
    }
}
