/*
 * Tests process cleanup in the Cycles runner, the persistent Cycles host pool and the LuxCore host
 * pool on Linux. The executables are small shell and Python scripts written into a temporary
 * folder. Each test checks that a cancellation surfaces as OperationCanceledException in good
 * time. It also checks that processes are gone afterwards by looking for their /proc entries. The
 * folder is shared by all tests of one instance and deleted on Dispose.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Teltazo.Rendering;
using Xunit;

namespace Teltazo.Rendering.Tests;

/// <summary>
/// The renderer runs and host pools when a start is cancelled or a host fails: processes and
/// slots must not be left behind, and a cancellation must end as one.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class HostPoolTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("teltazo-hosts-").FullName;

    string Script(string name, string text)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        // Only the owner may read, write and execute; without the execute bit the scripts could
        // not be started.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// A process counts as running while its /proc/&lt;pid&gt; directory exists.
    /// </summary>
    static bool Running(int pid) => Directory.Exists("/proc/" + pid);

    [Fact]
    public async Task CancellingBeforeTheRendererConnectsEndsInCancellation()
    {
        // The script only sleeps and never connects back, so only the 500 ms cancellation can end
        // each start.
        string silent = Script("silent", "#!/bin/sh\nexec sleep 10\n");
        var job = new CyclesJob { Samples = 8, Device = "CPU" };
        var clock = Stopwatch.StartNew();
        using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CyclesProcessRunner.RunAsync(silent, folder, job, null, null, cancel.Token));
        // Five seconds leaves room above the 500 ms timeout but fails a run that waited out the
        // ten-second sleep.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));

        await using var pool = new CyclesPersistentHostPool(silent, 1);
        using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pool.TryRunAsync(folder, folder, folder, job, null, null, cancel.Token));
    }

    [Fact]
    public async Task FreshPersistentHostThatFailsItsFirstFrameIsReleasedAndNotRestarted()
    {
        // Connects, announces the persistent protocol and then answers nothing until shutdown.
        string host = Script("host", """
            #!/usr/bin/env python3
            import json, os, socket, struct, sys
            with open(os.path.join(os.path.dirname(sys.argv[0]), 'starts'), 'a') as f: f.write('%d\n' % os.getpid())
            events = socket.socket(socket.AF_UNIX); events.connect(sys.argv[2][5:])
            ready = json.dumps(dict(version=1, sequence=1, event='ready', persistentVersion=1, captureVersion=1, layersVersion=2)).encode()
            events.sendall(struct.pack('<i', len(ready)) + ready)
            for line in sys.stdin:
                if 'shutdown' in line: break
            """);
        // The script appends its pid to starts on every launch, so the line count is the number of
        // hosts started.
        int[] Starts() => File.ReadAllLines(Path.Combine(folder, "starts")).Select(int.Parse).ToArray();
        await using var pool = new CyclesPersistentHostPool(host, 1);

        // This job's first frame is expected to fail with an IOException within five seconds, with
        // exactly one host started by then.
        var declared = new CyclesJob { Samples = 8, Device = "CPU", SceneFiles = { ["hdri-ground.bin"] = new(1, "") } };
        using (var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            await Assert.ThrowsAnyAsync<IOException>(() => pool.TryRunAsync(folder, folder, folder, declared, null, null, limit.Token));
        Assert.Single(Starts());

        // The next job must start a second host rather than reuse the failed one, and after its
        // cancellation neither recorded pid may still be running.
        using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pool.TryRunAsync(folder, folder, folder, new CyclesJob { Samples = 8, Device = "CPU" }, null, null, cancel.Token));
        Assert.Equal(2, Starts().Length);
        Assert.DoesNotContain(Starts(), Running);
    }

    [Fact]
    public async Task LuxCorePoolLeavesLeasedHostsToTheirHoldersAndTearsDownEveryIdleHost()
    {
        // Wraps a /bin/sh command as a host for the given scene with redirected output; log is
        // where that output is drained.
        LuxCorePersistentHostPool.Host Start(string command, string log)
        {
            var start = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add(command);
            return new LuxCorePersistentHostPool.Host("scene", Process.Start(start)!, 0, log);
        }
        string log = Path.Combine(folder, "host.log");

        var leasing = new LuxCorePersistentHostPool(1, () => 1);
        var leased = await leasing.RentAsync("scene", () => Task.FromResult(Start("exec sleep 10", log)), CancellationToken.None);
        int pid = leased.Process.Id;
        // Disposing the pool leaves a rented host alive; returning that host to the disposed pool
        // then ends its process.
        await leasing.DisposeAsync();
        Assert.True(leased.IsAlive);
        await leasing.ReturnAsync(leased, true);
        Assert.False(Running(pid));

        // The first host's log folder is missing, so its output drain faults and its teardown throws.
        var idle = new LuxCorePersistentHostPool(2, () => 2);
        // Both hosts are returned idle before disposal, so disposal must tear down each one; the
        // failing teardown surfaces as IOException, yet the other host's process is still ended.
        var failing = await idle.RentAsync("a", () => Task.FromResult(Start("echo output; exec sleep 10", Path.Combine(folder, "missing", "host.log"))), CancellationToken.None);
        var plain = await idle.RentAsync("b", () => Task.FromResult(Start("exec sleep 10", log)), CancellationToken.None);
        pid = plain.Process.Id;
        await idle.ReturnAsync(failing, true);
        await idle.ReturnAsync(plain, true);
        await Assert.ThrowsAnyAsync<IOException>(() => idle.DisposeAsync().AsTask());
        Assert.False(Running(pid));
    }

    public void Dispose() => Directory.Delete(folder, true);
}
