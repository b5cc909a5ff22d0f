/*
 * Checks that the adaptive scheduler admits a job at the machine's ceiling. When a later reading
 * shows little free RAM, it lowers the frame limit and hands the new compositor count to its
 * configure callback.
 */
using Teltazo.Rendering;
using Xunit;

namespace Teltazo.Rendering.Tests;

public sealed class SchedulerTests
{
    [Fact]
    public async Task MemoryPressureReadingLowersTheLimitsOfNewAdmissions()
    {
        var machine = new WorkerResourceSample(DateTimeOffset.UtcNow, 8, 20, 16000, 32768, []);
        var ceiling = AdaptiveWorkerPolicy.Ceiling(machine);
        var compositors = new List<int>();
        // The first delegate records each compositor count it is given, so compositors[^1] is the
        // latest one. The second reports zero active and zero waiting compositors.
        var scheduler = new AdaptiveRenderScheduler(machine, ceiling, (count, threads) => { compositors.Add(count); return Task.CompletedTask; }, () => (0, 0));
        var job = new CyclesJob { SceneId = Guid.NewGuid().ToString("N"), Width = 64, Height = 48, Samples = 8, Device = "CPU" };
        await using var ticket = await scheduler.TryBeginAsync(job, CancellationToken.None);
        Assert.NotNull(ticket);
        Assert.Equal(ceiling.Frames, scheduler.Frames.Limit);

        // The new reading copies the first sample and changes only the time and the free RAM, so
        // memory is the only input that moved.
        var state = await scheduler.ObserveAsync(machine with { UpdatedUtc = DateTimeOffset.UtcNow, RamAvailableMiB = 100 });
        Assert.StartsWith("Memory pressure", state.Reason);
        Assert.InRange(scheduler.Frames.Limit, 1, ceiling.Frames - 1);
        Assert.Equal(scheduler.Limits.Compositors, compositors[^1]);
    }
}
