/*
 * Sizes worker concurrency for a render job. Ceiling sets hard caps on frames in flight, Cycles
 * processes and compositors from core count and total RAM, and Initial picks a cautious starting
 * point under those caps. Propose reads a measured window and suggests raising exactly one limit
 * by one when load and memory leave headroom. Key names a candidate so rejected ones are not
 * offered again, and KeepTrial judges a trial against its baseline.
 */
namespace Teltazo.Rendering;

public static class AdaptiveWorkerPolicy
{
    public const int MaximumFrames = 26;

    public static WorkerLimits Ceiling(WorkerResourceSample machine, int frames = MaximumFrames, int cycles = 8, int compositors = 8)
    {
        // Every argument is range-checked, but the exception always names frames, whichever value
        // failed.
        if (frames is < 1 or > MaximumFrames || cycles is < 1 or > 16 || compositors is < 1 or > 16)
            throw new ArgumentOutOfRangeException(nameof(frames));
        var cores = Math.Max(1, machine.LogicalProcessors);
        // Allows one frame per 2048 MiB of total RAM, at least 1, or 2 without a RAM reading.
        // Example: 8 logical processors and 16384 MiB give ramBound 8 and a core bound of 16, so 8
        // frames, 8 cycles and 8 / 4 = 2 compositors.
        var ramBound = machine.RamTotalMiB is > 0 ? Math.Max(1, (int) (machine.RamTotalMiB.Value / 2048)) : 2;
        var limitedFrames = Math.Min(frames, Math.Min(ramBound, Math.Clamp(cores * 2, 2, MaximumFrames)));
        return new(limitedFrames, Math.Min(cycles, limitedFrames), Math.Min(compositors, Math.Min(limitedFrames, Math.Max(1, cores / 4))), 0);
    }

    public static WorkerLimits Initial(WorkerResourceSample machine, WorkerLimits ceiling, bool gpuJob, int requestedThreads)
    {
        var cores = Math.Max(1, machine.LogicalProcessors);
        // Room needs at least one GPU, and every GPU must report 8192 MiB or more; a GPU with no
        // total reading fails the comparison.
        var gpuHasRoom = machine.Gpus.Length > 0 && machine.Gpus.All(g => g.TotalMiB >= 8192);
        var cycles = gpuJob && gpuHasRoom && cores >= 8 ? 2 : 1;
        var compositors = Math.Clamp(cores / 8, 1, 3);
        if (gpuJob && !gpuHasRoom)
            compositors = 1;
        compositors = Math.Min(compositors, ceiling.Compositors);
        if (requestedThreads > 0)
            compositors = Math.Min(compositors, Math.Max(1, cores * 3 / 4 / requestedThreads));
        return new(ceiling.Frames, Math.Min(cycles, ceiling.Cycles), compositors, Threads(cores, compositors, requestedThreads));
    }

    public static int Threads(int cores, int compositors, int requested)
        => requested > 0 ? requested : Math.Max(1, cores * 3 / 4 / compositors);

    public static bool IsFresh(WorkerResourceSample sample, DateTimeOffset now)
        => now >= sample.UpdatedUtc && now - sample.UpdatedUtc < TimeSpan.FromSeconds(20);

    public static bool MemoryPressure(WorkerResourceSample s, bool gpuJob)
        => s.RamAvailableMiB is double free && s.RamTotalMiB is double total && free < Math.Max(512, total * 0.10)
            || gpuJob && s.Gpus.Any(g => g.TotalMiB is double total && g.UsedMiB is double used && total - used < Math.Max(384, total * 0.08));

    public static WorkerTuningDecision Propose(WorkerLimits current, WorkerLimits ceiling, WorkerTuningWindow w,
        WorkerResourceSample resources, bool gpuJob, int requestedThreads, ISet<string> rejected)
    {
        // Null means no change; nothing is proposed until the window is long and complete enough
        // to judge.
        if (w.ActiveSeconds < 120 || w.CompletedFrames < 10 || w.FramesPerMinute <= 0 || !w.CpuReadingsComplete
            || resources.RamTotalMiB is not > 0 || resources.RamAvailableMiB is not > 0)
            return null;
        if (w.CpuPercent is not double cpu || cpu >= 85)
            return null;
        if (gpuJob && (!w.GpuReadingsComplete || w.GpuPercent is not double gpu || gpu >= 90 || resources.Gpus.Length == 0))
            return null;
        // Example: 32768 MiB total and an 8000 MiB peak over 4 frames give 2000 MiB per frame, so
        // at least 4915.2 + 2500 = 7415.2 MiB must be free.
        var peakFrameMemory = Math.Max(512, w.PeakRamMiB / Math.Max(1, current.Frames));
        if (resources.RamAvailableMiB is not double available ||
            available < Math.Max(1024, resources.RamTotalMiB!.Value * 0.15) + peakFrameMemory * 1.25)
            return null;
        if (gpuJob && resources.Gpus.Any(gpu =>
            !gpu.UsedMiB.HasValue || !gpu.TotalMiB.HasValue ||
            gpu.TotalMiB.Value - gpu.UsedMiB.Value < Math.Max(512, gpu.TotalMiB.Value * .12)
            + Math.Max(512, w.PeakGpuMiB / current.Cycles) * 1.25))
            return null;

        WorkerLimits candidate;
        string rationale;
        // Only one limit grows per proposal, tried in this order: compositors for a backlog of 25%
        // or more, then Cycles processes, then frames in flight.
        if (w.CompositionBacklogFraction >= .25 && current.Compositors < ceiling.Compositors)
        {
            var compositors = current.Compositors + 1;
            if (requestedThreads > 0 && compositors * requestedThreads > resources.LogicalProcessors * .85)
                return null;
            candidate = current with { Compositors = compositors, Threads = Threads(resources.LogicalProcessors, compositors, requestedThreads) };
            rationale = "Trial: add one image processor to reduce a sustained composition backlog.";
        }
        else if (w.CompositionBacklogFraction < .10 && w.CyclesAtLimitFraction >= .6 && current.Cycles < ceiling.Cycles && current.Cycles < current.Frames)
        {
            candidate = current with { Cycles = current.Cycles + 1 };
            rationale = "Trial: add one Cycles process with measured CPU/GPU and memory headroom.";
        }
        else if (w.CyclesAtLimitFraction < .6 && w.FramesAtLimitFraction >= .8 && w.CompositionBacklogFraction < .10 && current.Frames < ceiling.Frames)
        {
            candidate = current with { Frames = current.Frames + 1 };
            rationale = "Trial: add one frame in flight to overlap preparation or publishing.";
        }
        else return null;
        // A previously rejected candidate yields no proposal; the code does not fall through to
        // another branch.
        return rejected.Contains(Key(candidate)) ? null : new(candidate, rationale);
    }

    public static string Key(WorkerLimits limits) => $"{limits.Frames}/{limits.Cycles}/{limits.Compositors}/{limits.Threads}";
    /// <summary>
    /// A trial is kept only with a positive baseline and a finite result at least 5% higher, so a
    /// baseline of 10 needs 10.5.
    /// </summary>
    public static bool KeepTrial(double baseline, double candidate) => baseline > 0 && double.IsFinite(candidate) && candidate >= baseline * 1.05;
}
