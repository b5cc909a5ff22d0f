/*
 * Runs Cycles frames on long-lived worker processes so a scene loaded for one frame can serve
 * later frames without reloading. TryRunAsync takes an idle worker, preferring one whose loaded
 * directory and device match, or starts a new one that takes newline-delimited JSON commands on
 * stdin and reports events over a pipe it connects back to. After the frame the worker returns to
 * the idle list or is disposed. A background loop retires workers idle past the timeout, and a set
 * of hard failures disables the pool so later calls return null and the caller uses its one-shot
 * path.
 */
using System.Diagnostics;
using System.Globalization;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Teltazo.Rendering;

/// <summary>
/// Keeps a bounded set of warm native-Cycles workers. Each active render has an exclusive worker,
/// preserving its scene/session/device/progress protocol. Each idle worker remains warm for one
/// minute from the moment it was returned. The timer belongs to the idle process itself,
/// not to one concrete scene/device cache key.
/// </summary>
public sealed class CyclesPersistentHostPool : IAsyncDisposable
{
    /// <summary>
    /// Default idle lifetime passed by the public constructor; only the internal constructor
    /// accepts another value.
    /// </summary>
    static readonly TimeSpan HostIdleTimeout = TimeSpan.FromMinutes(1);
    readonly TimeSpan idleTimeout;
    readonly string executable;
    readonly int capacity;
    /// <summary>
    /// Called on every healthy return to get how many workers to keep; null means capacity, and the
    /// result is clamped to 0..capacity.
    /// </summary>
    readonly Func<int>? retainedLimit;
    readonly SemaphoreSlim leases;
    readonly CancellationTokenSource maintenanceCancellation = new();
    readonly Task maintenanceTask;
    /// <summary>
    /// Guards hosts, idle, disposed and unsupportedReason for callers and the retirement loop;
    /// nothing is awaited while it is held, so disposals are collected and run after the lock is
    /// released.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Every registered worker, busy or idle; a worker taken from idle stays here while it renders,
    /// so the retained limit counts busy workers too.
    /// </summary>
    readonly HashSet<PersistentCyclesHost> hosts = new();
    /// <summary>
    /// Idle workers in return order, newest last; a worker is in this list only while no render
    /// owns it.
    /// </summary>
    readonly List<PersistentCyclesHost> idle = new();
    bool disposed;
    /// <summary>
    /// Once set by DisableAsync it stays set: new runs return null and returned workers are
    /// disposed rather than kept.
    /// </summary>
    string? unsupportedReason;

    public CyclesPersistentHostPool(
        string executable,
        int capacity,
        Func<int>? retainedLimit = null)
        : this(executable, capacity, retainedLimit, HostIdleTimeout)
    {
    }

    internal CyclesPersistentHostPool(
        string executable,
        int capacity,
        Func<int>? retainedLimit,
        TimeSpan idleTimeout)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (idleTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(idleTimeout));
        // Resolved once, so a later change of the current directory cannot change which executable
        // or working directory is used.
        this.executable = Path.GetFullPath(executable);
        this.capacity = capacity;
        this.retainedLimit = retainedLimit;
        this.idleTimeout = idleTimeout;
        leases = new(capacity, capacity);
        // Starts the retirement loop at construction; it runs until DisposeAsync cancels and
        // awaits it.
        maintenanceTask = RetireIdleHostsAsync(maintenanceCancellation.Token);
    }

    /// <summary>
    /// Renders one frame on a persistent worker and returns its image, or null when the pool is or
    /// becomes disabled. The optional gates are entered adaptive first, then renderSlots, and
    /// released in reverse by the nested finally blocks; cancellation while waiting on either
    /// propagates without touching a worker.
    /// </summary>
    public async Task<CyclesImage?> TryRunAsync(
        string sceneDirectory,
        string frameDirectory,
        string outputDirectory,
        CyclesJob options,
        Action<CyclesProgress>? progress,
        Func<CyclesImage, CancellationToken, Task>? preview,
        CancellationToken token,
        SemaphoreSlim? renderSlots = null,
        Action<string>? stageLog = null,
        AdaptiveConcurrencyGate? adaptiveSlots = null)
    {
        IDisposable? adaptiveLease = null;
        if (adaptiveSlots != null)
        {
            adaptiveLease = await adaptiveSlots.EnterAsync(token);
        }
        try
        {
            if (renderSlots != null)
            {
                await renderSlots.WaitAsync(token);
            }
            try
            {
                // Checked here and again on each pass of the retry loop, since disposal or
                // disabling can happen between passes.
                ObjectDisposedException.ThrowIf(disposed, this);
                if (unsupportedReason != null) return null;

                // The key joins the full scene path and the device, so the same directory on
                // another device counts as a different scene and forces a reload on a reused
                // worker.
                string sceneKey = Path.GetFullPath(sceneDirectory) + "|" + options.Device;
                // Loops again only when a reused worker's retained scene files vanished; every
                // other path returns or throws.
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    ObjectDisposedException.ThrowIf(disposed, this);
                    if (unsupportedReason != null) return null;
                    PersistentCyclesHost? host = null;
                    try
                    {
                        // Prefers an idle worker already holding this key, otherwise any live idle
                        // worker, which RenderAsync then reloads.
                        host = await TakeIdleAsync(sceneKey);
                        if (host != null)
                        {
                            try
                            {
                                PersistentRender reused = await host.RenderAsync(
                                    sceneKey,
                                    sceneDirectory,
                                    Path.Combine(frameDirectory, "Poses.json"),
                                    Path.Combine(frameDirectory, "View.json"),
                                    outputDirectory,
                                    options,
                                    progress,
                                    preview,
                                    token,
                                    stageLog);
                                // A successful frame returns the worker as healthy, where the
                                // retention limit may still dispose it.
                                await ReturnAsync(host, true);
                                return new CyclesImage(
                                    reused.Image.Path,
                                    reused.Image.Samples,
                                    reused.Image.Width,
                                    reused.Image.Height,
                                    reused.Device,
                                    reused.Previews);
                            }
                            catch (Exception error) when (error is SceneCacheUnavailableException or PersistentProtocolException or IOException or OperationCanceledException)
                            {
                                // The worker is released as unhealthy in every case here. A
                                // vanished scene cache is retried with another idle or fresh
                                // worker; the other errors rethrow to the outer handlers, where a
                                // protocol error disables the pool and yields null while IO and
                                // cancellation errors propagate to the caller.
                                await ReturnAsync(host, false);
                                if (error is SceneCacheUnavailableException)
                                {
                                    stageLog?.Invoke(error.Message + "; starting a fresh Cycles host");
                                    continue;
                                }
                                throw;
                            }
                            catch (Exception error) when (error is InvalidDataException or InvalidOperationException or ObjectDisposedException or CyclesJobException)
                            {
                                // After the rethrow, InvalidOperationException and
                                // ObjectDisposedException reach the outer handler that disables
                                // the pool and returns null, while InvalidDataException propagates
                                // to the caller.
                                await ReturnAsync(host, false);
                                throw;
                            }
                        }

                        // No usable idle worker, so a new one is started. If StartAsync throws,
                        // host is still null, so no handler below releases a worker; StartAsync's
                        // own cleanup has already killed the child.
                        host = await PersistentCyclesHost.StartAsync(
                            executable,
                            token,
                            stageLog);
                        bool registered;
                        // Re-checks disposal and disabling under the lock, because either may
                        // happen during the startup await; without this a worker could be added
                        // after DisposeAsync took its snapshot of hosts and never be shut down.
                        lock (gate)
                        {
                            registered = !disposed && unsupportedReason == null;
                            if (registered) hosts.Add(host);
                        }
                        if (!registered)
                        {
                            await host.DisposeAsync();
                            return null;
                        }
                        PersistentRender first = await host.RenderAsync(
                            sceneKey,
                            sceneDirectory,
                            Path.Combine(frameDirectory, "Poses.json"),
                            Path.Combine(frameDirectory, "View.json"),
                            outputDirectory,
                            options,
                            progress,
                            preview,
                            token,
                            stageLog);
                        // A fresh worker that finished its first frame becomes idle with this
                        // scene loaded, ready for the next frame with the same key.
                        await ReturnAsync(host, true);
                        return new CyclesImage(
                            first.Image.Path,
                            first.Image.Samples,
                            first.Image.Width,
                            first.Image.Height,
                            first.Device,
                            first.Previews);
                    }
                    catch (Exception error) when (error is SceneCacheUnavailableException)
                    {
                        // Only a fresh host gets here, and another fresh host would find the same
                        // scene or settings missing, so the error ends the run.
                        if (host != null) await ReturnAsync(host, false);
                        throw;
                    }
                    catch (Exception error) when (
                        error is
                            InvalidOperationException or
                            PersistentProtocolException or
                            ObjectDisposedException or
                            NotSupportedException or
                            EntryPointNotFoundException or
                            Win32Exception)
                    {
                        // These failures mark the persistent path as unusable: the worker is
                        // released, idle workers are disposed, and this and every later call
                        // return null.
                        if (host != null) await ReturnAsync(host, false);
                        await DisableAsync(error.Message);
                        stageLog?.Invoke($"Persistent Cycles unavailable; falling back to one-shot path: {error.Message}");
                        return null;
                    }
                    catch when (host != null)
                    {
                        // Any other failure, cancellation or an IO or data error among them, still
                        // returns the host, so its process and slot are released.
                        await ReturnAsync(host, false);
                        throw;
                    }
                }
            }
            finally { renderSlots?.Release(); }
        }
        finally { adaptiveLease?.Dispose(); }
    }

    /// <summary>
    /// Disposes every idle worker now regardless of the idle timeout; busy workers are untouched
    /// and are returned normally later.
    /// </summary>
    public async Task ReleaseIdleAsync()
    {
        PersistentCyclesHost[] released;
        lock (gate)
        {
            released = idle.ToArray();
            idle.Clear();
            foreach (PersistentCyclesHost host in released) hosts.Remove(host);
        }
        // Disposal runs outside the lock because shutting a worker down awaits its process for up
        // to several seconds.
        foreach (PersistentCyclesHost host in released) await host.DisposeAsync();
    }

    /// <summary>
    /// Before choosing, prunes idle workers whose process has exited; they are disposed after the
    /// lock is released.
    /// </summary>
    async Task<PersistentCyclesHost?> TakeIdleAsync(string sceneKey)
    {
        List<PersistentCyclesHost> dead = [];
        PersistentCyclesHost? selected = null;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Walking backwards keeps the remaining indices valid while RemoveAt shifts later
            // entries.
            for (int index = idle.Count - 1; index >= 0; index--)
            {
                if (idle[index].IsAlive) continue;
                PersistentCyclesHost removed = idle[index];
                idle.RemoveAt(index);
                hosts.Remove(removed);
                dead.Add(removed);
            }
            // Example: idle holds live workers for keys A and B; a request for B takes the B
            // worker, and a request for C takes A, the first live one, which RenderAsync then
            // reloads.
            int matching = idle.FindIndex(host => host.SceneKey == sceneKey && host.IsAlive);
            if (matching < 0) matching = idle.FindIndex(host => host.IsAlive);
            if (matching >= 0)
            {
                selected = idle[matching];
                idle.RemoveAt(matching);
                // Zero marks the worker as not idle; only the retirement loop reads this value,
                // and it scans just the idle list, so ReturnAsync stamps it again before it
                // matters.
                selected.IdleSince = 0;
            }
        }
        foreach (PersistentCyclesHost host in dead) await host.DisposeAsync();
        return selected;
    }

    /// <summary>
    /// Returns a worker after a render. An unhealthy, dead or post-disable worker is dropped and
    /// disposed; a healthy one is stamped and appended to idle, then the newest idle workers are
    /// evicted while the registered count exceeds the retained limit.
    /// </summary>
    async Task ReturnAsync(PersistentCyclesHost host, bool healthy)
    {
        List<PersistentCyclesHost> released = [];
        lock (gate)
        {
            for (int index = idle.Count - 1; index >= 0; index--)
            {
                if (idle[index].IsAlive) continue;
                PersistentCyclesHost removed = idle[index];
                idle.RemoveAt(index);
                hosts.Remove(removed);
                released.Add(removed);
            }
            // Removing from both collections does nothing harmful when the host is already absent,
            // as when a worker is returned a second time after a rethrow; its DisposeAsync then
            // returns at once.
            if (!healthy || disposed || unsupportedReason != null || !host.IsAlive)
            {
                hosts.Remove(host);
                idle.Remove(host);
                released.Add(host);
            }
            else
            {
                // The idle timeout counts from this return, so each worker expires on its own
                // schedule.
                host.IdleSince = Stopwatch.GetTimestamp();
                idle.Add(host);
                // Example: capacity 4 with retainedLimit returning 1, two busy workers and this
                // one returned make hosts.Count 3; the loop evicts this just-added idle worker,
                // leaving 2 with idle empty, and stops, because busy workers are never evicted
                // here.
                int limit = Math.Clamp(retainedLimit?.Invoke() ?? capacity, 0, capacity);
                while (hosts.Count > limit && idle.Count > 0)
                {
                    PersistentCyclesHost removed = idle[^1];
                    idle.RemoveAt(idle.Count - 1);
                    hosts.Remove(removed);
                    released.Add(removed);
                }
            }
        }
        foreach (PersistentCyclesHost release in released) await release.DisposeAsync();
    }

    /// <summary>
    /// Polls at a quarter of the idle timeout, held between 10 ms and 1 s: the default minute gives
    /// 60000 / 4 = 15000 ms, clamped to 1000 ms, and a 20 ms timeout gives 5 ms, raised to 10 ms.
    /// The loop ends when the token is cancelled or the pool is found disposed.
    /// </summary>
    async Task RetireIdleHostsAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                await Task.Delay(
                    TimeSpan.FromMilliseconds(Math.Clamp(idleTimeout.TotalMilliseconds / 4, 10, 1000)),
                    token);
                List<PersistentCyclesHost> expired = [];
                long now = Stopwatch.GetTimestamp();
                lock (gate)
                {
                    if (disposed) return;
                    for (int index = idle.Count - 1; index >= 0; index--)
                    {
                        PersistentCyclesHost candidate = idle[index];
                        // Kept only if alive and idle for less than the timeout; a dead worker is
                        // retired whatever its age.
                        if (candidate.IsAlive && Stopwatch.GetElapsedTime(candidate.IdleSince, now) < idleTimeout) continue;
                        idle.RemoveAt(index);
                        hosts.Remove(candidate);
                        expired.Add(candidate);
                    }
                }
                foreach (PersistentCyclesHost host in expired)
                {
                    // A failed disposal is only traced, so one stuck worker cannot stop the loop
                    // from retiring later ones.
                    try { await host.DisposeAsync(); }
                    catch (Exception error) { Trace.WriteLine("Persistent Cycles idle retirement failed: " + error); }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Keeps the first reason across repeated calls and disposes only idle workers; busy ones are
    /// disposed when ReturnAsync sees the pool disabled.
    /// </summary>
    async Task DisableAsync(string reason)
    {
        PersistentCyclesHost[] released;
        lock (gate)
        {
            unsupportedReason ??= reason;
            released = idle.ToArray();
            foreach (PersistentCyclesHost host in released) hosts.Remove(host);
            idle.Clear();
        }
        foreach (PersistentCyclesHost host in released) await host.DisposeAsync();
    }

    /// <summary>
    /// Marks the pool disposed and takes every registered worker, busy ones included, so renders
    /// still running lose their process. The retirement loop is cancelled and awaited before the
    /// workers are shut down; each step's failure is collected so the later steps still run, and
    /// all are thrown together.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        PersistentCyclesHost[] remaining;
        lock (gate)
        {
            // A second call returns at once, so owned resources are disposed only once.
            if (disposed) return;
            disposed = true;
            remaining = hosts.ToArray();
            hosts.Clear();
            idle.Clear();
        }
        List<Exception> failures = [];
        try
        {
            try { await maintenanceCancellation.CancelAsync(); }
            catch (Exception error) { failures.Add(error); }
            try { await maintenanceTask; }
            catch (Exception error) { failures.Add(error); }
            foreach (PersistentCyclesHost host in remaining)
            {
                try { await host.DisposeAsync(); }
                catch (Exception error) { failures.Add(error); }
            }
        }
        finally
        {
            // The nested finally disposes the semaphore even if disposing the token source throws.
            try { maintenanceCancellation.Dispose(); }
            finally { leases.Dispose(); }
        }
        if (failures.Count > 0) throw new AggregateException("Persistent Cycles host pool cleanup failed.", failures);
    }

    /// <summary>
    /// Raised when the handshake, event version, sequence or request id does not match; TryRunAsync
    /// treats it as a reason to disable the pool.
    /// </summary>
    sealed class PersistentProtocolException(string message) : Exception(message);
    /// <summary>
    /// Derives from IOException, but TryRunAsync filters it before any plain IOException handler,
    /// so it alone leads to a retry with another worker.
    /// </summary>
    sealed class SceneCacheUnavailableException(string message) : IOException(message);

    /// <summary>
    /// One frame's result: the final image, the device the worker reported, and a task that
    /// finishes once the preview channel is completed and drained.
    /// </summary>
    sealed record PersistentRender(CyclesImage Image, string Device, Task Previews);

    /// <summary>
    /// Owns one worker process: its command stream on stdin, an event pipe the worker connects back
    /// to, and two tasks draining stdout and stderr into a bounded log. It remembers the loaded
    /// scene key and its leases, so consecutive frames with the same key skip the load command.
    /// </summary>
    sealed class PersistentCyclesHost : IAsyncDisposable
    {
        readonly object logGate = new();
        /// <summary>
        /// Lines from both output streams tagged with a running sequence number; WriteHostLogAsync
        /// uses the numbers to write only what arrived since the previous frame.
        /// </summary>
        readonly List<(long Sequence, string Line)> logs = [];
        readonly CyclesEventServer pipe;
        readonly Process process;
        readonly StreamWriter commands;
        readonly Task stdoutPump;
        readonly Task stderrPump;
        /// <summary>
        /// Highest event sequence accepted so far; each new event must exceed it.
        /// </summary>
        long eventSequence;
        long logSequence;
        /// <summary>
        /// Log sequence already written to a Host.log; the next frame's log starts after it.
        /// </summary>
        long deliveredLogSequence;
        bool disposed;
        /// <summary>
        /// Feature level from the ready event, later checked against the scene by
        /// CyclesProcessRunner.ValidateHdriGroundSupport.
        /// </summary>
        int hdriGroundVersion;
        bool supportsVolumeClippers;
        bool supportsTopologyLayers;
        /// <summary>
        /// sceneLease covers the loaded scene; loadingSceneLease is held during a load and becomes
        /// sceneLease only once the worker reports the scene loaded.
        /// </summary>
        RenderSceneCacheLease? sceneLease, loadingSceneLease;
        string? loadedSceneDirectory;
        /// <summary>
        /// Full paths of the optional settings files found at load time; they are checked again
        /// before and after each frame.
        /// </summary>
        string[] retainedSceneSettings = [];
        public long IdleSince { get; set; }
        public string? SceneKey { get; private set; }
        public int ProcessId => process.Id;
        /// <summary>
        /// Any failure reading the process state counts as dead, so pruning in the pool never
        /// throws here.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                try { return !disposed && !process.HasExited; }
                catch (InvalidOperationException) { return false; }
            }
        }

        PersistentCyclesHost(CyclesEventServer pipe, Process process)
        {
            this.pipe = pipe;
            this.process = process;
            // A fixed newline and auto flush send each JSON command line to the worker as soon as
            // it is written.
            commands = process.StandardInput;
            commands.NewLine = "\n";
            commands.AutoFlush = true;
            // Both redirected streams are drained from construction, since a child writing into an
            // unread pipe can block once it fills.
            stdoutPump = PumpAsync(process.StandardOutput, "stdout");
            stderrPump = PumpAsync(process.StandardError, "stderr");
        }

        /// <summary>
        /// Launches the worker with the event pipe's endpoint, waits for it to connect and send a
        /// ready event, and checks the advertised versions. Any failure disposes the pipe and kills
        /// the process tree before rethrowing.
        /// </summary>
        public static async Task<PersistentCyclesHost> StartAsync(
            string executable,
            CancellationToken token,
            Action<string>? stageLog)
        {
            Stopwatch startup = Stopwatch.StartNew();
            CyclesEventServer pipe = new();
            ProcessStartInfo start = new(executable)
            {
                WorkingDirectory = Path.GetDirectoryName(executable)!,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            start.ArgumentList.Add("--server");
            start.ArgumentList.Add(pipe.Endpoint);
            // The child gets this process's environment without the OCIO variable.
            start.Environment.Remove("OCIO");
            Process? child = null;
            try
            {
                child = Process.Start(start) ?? throw new InvalidOperationException("Cannot start persistent Cycles.");
                PersistentCyclesHost host = new(pipe, child);
                using CancellationTokenSource timeout =
                    CancellationTokenSource.CreateLinkedTokenSource(token);
                // The 45-second limit covers both the connection and the ready event, since both
                // use the linked token; when it fires, the connection wait is cancelled and
                // surfaces as an OperationCanceledException.
                timeout.CancelAfter(TimeSpan.FromSeconds(45));
                Task connection = pipe.WaitForConnectionAsync(timeout.Token);
                // Racing the connection against process exit turns a worker that crashes on
                // startup into a protocol error at once, instead of a 45-second wait. A cancelled
                // exit wait is the caller's cancellation, not an exit.
                if (await Task.WhenAny(connection, child.WaitForExitAsync(token)) != connection)
                {
                    token.ThrowIfCancellationRequested();
                    throw new PersistentProtocolException("Cycles host exited before accepting persistent commands.");
                }
                // Awaited again to surface a fault or cancellation of the connection task that won
                // the race.
                await connection;
                using JsonDocument ready = await host.ReadEventAsync(timeout.Token, null);
                JsonElement root = ready.RootElement;
                // The worker must report ready with persistentVersion 1, captureVersion 1 and
                // layersVersion 2; a missing or different value rejects it as a protocol error.
                if (root.GetProperty("event").GetString() != "ready" ||
                    !root.TryGetProperty("persistentVersion", out JsonElement version) ||
                    version.GetInt32() != 1 ||
                    !root.TryGetProperty("captureVersion", out JsonElement captureVersion) ||
                    captureVersion.GetInt32() != 1 ||
                    !root.TryGetProperty("layersVersion", out JsonElement layersVersion) ||
                    layersVersion.GetInt32() != 2)
                {
                    throw new PersistentProtocolException("Cycles host does not advertise persistent protocol version 1.");
                }
                stageLog?.Invoke($"Persistent Cycles host ready after {startup.Elapsed.TotalSeconds:F3}s (PID {child.Id})");
                // A missing hdriGroundVersion reads as 0, and topology layers and volume clippers
                // count as supported only at version exactly 1.
                host.hdriGroundVersion = root.TryGetProperty("hdriGroundVersion", out JsonElement hdriVersion) ? hdriVersion.GetInt32() : 0;
                host.supportsTopologyLayers = root.TryGetProperty("topologyLayersVersion", out JsonElement topologyVersion) && topologyVersion.GetInt32() == 1;
                host.supportsVolumeClippers = root.TryGetProperty("volumeClippersVersion", out JsonElement clippers) && clippers.GetInt32() == 1;
                return host;
            }
            catch
            {
                pipe.Dispose();
                if (child != null)
                {
                    // Kills the whole process tree; an InvalidOperationException there, as when
                    // the process has just exited, is ignored.
                    if (!child.HasExited) try { child.Kill(true); } catch (InvalidOperationException) { }
                    child.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Runs one frame: rejects scenes needing features this worker lacks, loads the scene if
        /// the key differs, then sends a render command and reads events until completed. Progress
        /// is mapped to percentages, images go to an optional preview consumer, and the host log
        /// since the last frame is written to the output directory.
        /// </summary>
        public async Task<PersistentRender> RenderAsync(
            string sceneKey,
            string sceneDirectory,
            string posesPath,
            string viewPath,
            string outputDirectory,
            CyclesJob options,
            Action<CyclesProgress>? progress,
            Func<CyclesImage, CancellationToken, Task>? preview,
            CancellationToken token,
            Action<string>? stageLog)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!supportsTopologyLayers && File.Exists(
                Path.Combine(sceneDirectory, "topology-layers.bin")))
            {
                throw new InvalidDataException(
                    "Update the render worker's Cycles runtime for separate shaded edge/vertex layers.");
            }
            CyclesProcessRunner.ValidateHdriGroundSupport(
                sceneDirectory, hdriGroundVersion);
            if (!supportsVolumeClippers && File.Exists(
                Path.Combine(sceneDirectory, "volume-clippers.bin")))
                throw new InvalidDataException(
                    "Update the render worker's Cycles runtime for Volume Clippers.");
            // Read before any load, so the frame's Host.log also holds output produced while
            // loading the scene.
            long frameLogStart = Interlocked.Read(ref deliveredLogSequence);
            string device = options.Device;
            // A new key triggers a load; the same key goes straight to the render command.
            if (SceneKey != sceneKey)
            {
                Stopwatch geometryLoad = Stopwatch.StartNew();
                string directory = Path.GetFullPath(sceneDirectory);
                // The new lease waits in loadingSceneLease, so a failed load leaves sceneLease on
                // the previous scene; a pending lease is released when the worker is disposed.
                loadingSceneLease = RenderSceneCacheLease.Acquire(directory);
                // A settings file is expected if the job lists it or it already exists in the
                // directory; an expected file that is missing is refused before the load is sent.
                string[] settings = new[] { "layers.bin", "hdri-ground.bin", "topology-layers.bin" }
                    .Where(name => options.SceneFiles.ContainsKey(name) || File.Exists(Path.Combine(directory, name)))
                    .Select(name => Path.Combine(directory, name)).ToArray();
                ValidateSceneSettings(directory, settings);
                string loadId = Guid.NewGuid().ToString("N");
                // Events for this load must carry loadId, so an event for any other request fails
                // as a protocol error.
                await SendAsync(new
                {
                    command = "load",
                    requestId = loadId,
                    directory,
                    options.Device,
                    options.Samples,
                    options.HdriDiffusePercentile,
                    options.CapturePreset,
                    options.RequireLayers
                });
                stageLog?.Invoke("Persistent scene load command sent");
                while (true)
                {
                    using JsonDocument message = await ReadEventAsync(token, loadId);
                    JsonElement e = message.RootElement;
                    string kind = e.GetProperty("event").GetString() ?? "";
                    // Stage, device and timing events are logged as they arrive; failed, cancelled
                    // and loaded end the wait, and any other kind is skipped.
                    LogHostEvent(e, kind, progress, stageLog, ref device);
                    if (kind == "failed") throw new InvalidOperationException(e.GetProperty("message").GetString());
                    if (kind == "cancelled") throw new OperationCanceledException(token);
                    if (kind == "loaded") break;
                }
                // Leases switch only after a successful load: the old scene's lease is released
                // and the new one kept for later frames.
                sceneLease?.Dispose();
                sceneLease = loadingSceneLease;
                loadingSceneLease = null;
                loadedSceneDirectory = directory;
                retainedSceneSettings = settings;
                SceneKey = sceneKey;
                stageLog?.Invoke($"Persistent scene/session load completed in {geometryLoad.Elapsed.TotalSeconds:F3}s");
            }
            else
            {
                stageLog?.Invoke("Persistent scene/session reused without geometry, material, texture, or BVH reload");
            }
            // Runs on every frame, reused or not, so settings files removed since the load fail
            // the frame as a vanished cache instead of rendering without them.
            ValidateSceneSettings(loadedSceneDirectory, retainedSceneSettings);

            string requestId = Guid.NewGuid().ToString("N");
            Stopwatch elapsed = Stopwatch.StartNew();
            await SendAsync(new
            {
                command = "render",
                requestId,
                outputDirectory = Path.GetFullPath(outputDirectory),
                view = Path.GetFullPath(viewPath),
                poses = Path.GetFullPath(posesPath)
            });
            stageLog?.Invoke("Persistent frame camera/pose update command sent");
            // Capacity 1 with DropOldest keeps only the newest image pending: if three previews
            // arrive while the callback is busy, the first two are dropped and only the third is
            // shown next.
            BoundedChannelOptions channelOptions = new(1)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true
            };
            Channel<CyclesImage> images = Channel.CreateBounded<CyclesImage>(channelOptions);
            Task previews = Task.CompletedTask;
            if (preview != null)
            {
                // The callback runs on its own task, so slow preview handling never delays reading
                // events; a callback error is traced and the next image is still delivered.
                previews = Task.Run(async () =>
                {
                    await foreach (CyclesImage image in images.Reader.ReadAllAsync(token))
                    {
                        try { await preview(image, token); }
                        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                        catch (Exception error) { Trace.WriteLine("Persistent Cycles preview: " + error); }
                    }
                }, CancellationToken.None);
            }
            CyclesImage? final = null;
            bool firstEvent = true;
            bool completed = false;
            try
            {
                // On cancellation a cancel message is sent over the event pipe; the loop then ends
                // when the worker answers cancelled or when the read itself observes the token.
                using (CancellationTokenRegistration cancellation = token.Register(() =>
                    CyclesProcessRunner.TrySendCancel(pipe.Stream, stageLog)))
                {
                    while (true)
                    {
                        using JsonDocument message = await ReadEventAsync(token, requestId);
                        JsonElement e = message.RootElement;
                        string kind = e.GetProperty("event").GetString() ?? "";
                        if (firstEvent)
                        {
                            firstEvent = false;
                            stageLog?.Invoke($"First persistent frame event after {elapsed.Elapsed.TotalSeconds:F3}s ({kind})");
                        }
                        LogHostEvent(e, kind, progress, stageLog, ref device);
                        if (kind == "progress")
                        {
                            int samples = e.GetProperty("samples").GetInt32();
                            // Sampling maps to 10..55 when layers follow and 10..85 otherwise: a
                            // fraction of 0.5 gives 10 + (int)22.5 = 32 with layers and 10 +
                            // (int)37.5 = 47 without.
                            int percent = 10 + (int)(Math.Clamp(e.GetProperty("fraction").GetDouble(), 0, 1) * (options.RequireLayers ? 45 : 75));
                            progress?.Invoke(new CyclesProgress(percent, samples, e.GetProperty("status").GetString() ?? "Rendering", device));
                        }
                        if (kind == "layer_progress")
                        {
                            double fraction = Math.Clamp(e.GetProperty("fraction").GetDouble(), 0, 1);
                            int stage = e.GetProperty("stage").GetInt32();
                            int stages = Math.Max(1, e.GetProperty("stages").GetInt32());
                            // Layer stages share 55..90, with stages held at least 1: stage 2 of 4
                            // at fraction 0.5 gives 55 + (int)(35 × 1.5 / 4) = 55 + 13 = 68.
                            // Samples come from the final image once known, else 0.
                            progress?.Invoke(new CyclesProgress(55 + (int)(35.0 * (stage - 1 + fraction) / stages), final?.Samples ?? 0,
                                e.GetProperty("status").GetString() ?? "Rendering layers", device));
                        }
                        if (kind is "preview_ready" or "final_ready")
                        {
                            string name = e.GetProperty("path").GetString() ?? "";
                            string image = RenderQueue.SafePath(outputDirectory, name);
                            // The reported name must be a bare .exr file name that exists in the
                            // output directory; anything else ends the frame with
                            // InvalidDataException.
                            if (Path.GetFileName(name) != name ||
                                !name.EndsWith(".exr", StringComparison.OrdinalIgnoreCase) ||
                                !File.Exists(image)) throw new InvalidDataException("Invalid persistent Cycles image event.");
                            CyclesImage mapped = new(image, e.GetProperty("samples").GetInt32());
                            // Only final_ready sets the result; both kinds are offered to the
                            // preview consumer.
                            if (kind == "final_ready")
                                final = mapped;
                            if (preview != null)
                                images.Writer.TryWrite(mapped);
                        }
                        // After each layer_ready the final image is queued again, so the preview
                        // consumer receives it once more.
                        if (kind == "layer_ready" && final != null && preview != null)
                            images.Writer.TryWrite(final);
                        if (kind == "failed") throw new InvalidOperationException(e.GetProperty("message").GetString());
                        if (kind == "cancelled") throw new OperationCanceledException(token);
                        if (kind == "completed") { completed = true; break; }
                    }
                }
                // Cancellation that arrives after the worker reported completion still fails the
                // frame.
                token.ThrowIfCancellationRequested();
                stageLog?.Invoke($"Persistent native frame completed in {elapsed.Elapsed.TotalSeconds:F3}s");
                // A completed event with no final_ready before it is rejected.
                if (!completed || final == null) throw new InvalidOperationException("Persistent Cycles did not finish successfully.");
                // Checked again after the frame, so settings removed during rendering also fail it
                // as a vanished cache.
                ValidateSceneSettings(loadedSceneDirectory, retainedSceneSettings);
                // Completing the writer lets the preview loop end once the queued image is
                // handled; the caller receives that task as Previews.
                images.Writer.TryComplete();
                await WriteHostLogAsync(outputDirectory, frameLogStart);
                token.ThrowIfCancellationRequested();
                return new PersistentRender(
                    final,
                    device,
                    previews);
            }
            catch
            {
                // On failure the preview task is drained before rethrowing, so no callback runs
                // after the error leaves; its cancellation is swallowed so the original error is
                // the one seen.
                images.Writer.TryComplete();
                try { await previews; } catch (OperationCanceledException) { }
                throw;
            }
        }

        /// <summary>
        /// A null directory fails like a missing one, because Directory.Exists returns false for
        /// null.
        /// </summary>
        static void ValidateSceneSettings(string? directory, string[] settings)
        {
            if (!Directory.Exists(directory))
                throw new SceneCacheUnavailableException($"Retained Cycles scene disappeared: {directory}");
            foreach (string setting in settings)
                if (!File.Exists(setting))
                    throw new SceneCacheUnavailableException($"Retained Cycles scene settings disappeared; refusing a frame with missing background or layers: {setting}");
        }

        /// <summary>
        /// device is passed by reference so a device event changes the name reported in all later
        /// progress for the frame.
        /// </summary>
        void LogHostEvent(
            JsonElement e,
            string kind,
            Action<CyclesProgress>? progress,
            Action<string>? stageLog,
            ref string device)
        {
            if (kind == "device") device = e.GetProperty("name").GetString() ?? device;
            if (kind == "stage")
            {
                string status = e.GetProperty("status").GetString() ?? "Preparing";
                // Stage events report a fixed 5 percent with zero samples.
                progress?.Invoke(new CyclesProgress(5, 0, status, device));
                stageLog?.Invoke("Persistent host stage: " + status);
            }
            if (kind == "timing")
            {
                string stage = e.TryGetProperty("stage", out JsonElement stageName)
                    ? stageName.GetString() ?? "unknown"
                    : "unknown";
                // The invariant culture keeps a dot as the decimal separator whatever the machine
                // locale.
                string seconds = e.TryGetProperty("seconds", out JsonElement value) && value.TryGetDouble(out double parsed)
                    ? parsed.ToString("F3", CultureInfo.InvariantCulture)
                    : "unknown";
                stageLog?.Invoke($"Persistent host timing: {stage}={seconds}s");
            }
        }

        async Task SendAsync<T>(T command)
        {
            // Writing to a dead worker fails as IOException, which the pool passes to the caller
            // rather than treating as a reason to disable.
            if (!IsAlive) throw new IOException("Persistent Cycles host exited.");
            await commands.WriteLineAsync(JsonSerializer.Serialize(command));
        }

        /// <summary>
        /// Reads the next message from the event pipe and checks it: version 1, a sequence above
        /// every earlier one, and, when requestId is given, a matching id. Example: after sequence
        /// 7, an event numbered 7 or 5 fails. A rejected document is disposed here; the caller owns
        /// and disposes an accepted one.
        /// </summary>
        async Task<JsonDocument> ReadEventAsync(
            CancellationToken token,
            string? requestId)
        {
            JsonDocument message = await CyclesProcessRunner.ReadMessageAsync(
                pipe.Stream,
                token);
            JsonElement root = message.RootElement;
            long sequence = root.GetProperty("sequence").GetInt64();
            if (root.GetProperty("version").GetInt32() != 1 || sequence <= eventSequence)
            {
                message.Dispose();
                throw new PersistentProtocolException("Invalid persistent Cycles event sequence.");
            }
            // Advanced before the request id check, so a mismatched event still uses up its
            // sequence number.
            eventSequence = sequence;
            if (requestId != null &&
                (!root.TryGetProperty("requestId", out JsonElement id) ||
                 id.GetString() != requestId))
            {
                message.Dispose();
                throw new PersistentProtocolException("Persistent Cycles event belongs to a different request.");
            }
            return message;
        }

        /// <summary>
        /// Read failures once the process or its streams are closed end the pump quietly.
        /// </summary>
        async Task PumpAsync(StreamReader reader, string source)
        {
            try
            {
                while (await reader.ReadLineAsync() is { } line)
                    lock (logGate)
                    {
                        logs.Add((++logSequence, source + ": " + line));
                        // Past 4096 lines the oldest 1024 are dropped, leaving 3072, so a very
                        // chatty worker can lose early lines from a frame's log.
                        if (logs.Count > 4096) logs.RemoveRange(0, 1024);
                    }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Writes the lines numbered after start up to the current count to Host.log as
        /// CRLF-separated UTF-8 without a byte-order mark, replacing any earlier file, and marks
        /// them delivered so the next frame starts after them.
        /// </summary>
        async Task WriteHostLogAsync(string outputDirectory, long start)
        {
            long through;
            string text;
            lock (logGate)
            {
                through = logSequence;
                text = string.Join("\r\n", logs
                    .Where(item => item.Sequence > start && item.Sequence <= through)
                    .Select(item => item.Line));
                if (text.Length > 0) text += "\r\n";
                deliveredLogSequence = through;
            }
            await File.WriteAllTextAsync(Path.Combine(outputDirectory, "Host.log"), text, new UTF8Encoding(false));
        }

        /// <summary>
        /// Shuts the worker down in stages: a shutdown command with up to 5 seconds for a stopped
        /// event and exit, then a forced kill with another 5 seconds. Scene leases are released
        /// only once exit is confirmed; otherwise the handles are still closed and an
        /// InvalidOperationException reports the unconfirmed exit.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (disposed) return;
            // Set first, so a repeated call returns at once and IsAlive reports false from here
            // on.
            disposed = true;
            Exception? forcedExitFailure = null;
            try
            {
                // Caller cancellation belongs to a render command. Shutdown has its
                // own bounded request/PID-exit contract and, when that grace expires,
                // uses the owned Process handle for forced termination.
                if (!process.HasExited)
                {
                    string requestId = Guid.NewGuid().ToString("N");
                    await commands.WriteLineAsync(JsonSerializer.Serialize(new
                    {
                        command = "shutdown",
                        requestId
                    }));
                    using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
                    try
                    {
                        // Events other than stopped are read and discarded; a timeout, read error
                        // or protocol error falls through to the forced stage.
                        while (!process.HasExited)
                        {
                            using JsonDocument message = await ReadEventAsync(timeout.Token, requestId);
                            if (message.RootElement.GetProperty("event").GetString() == "stopped") break;
                        }
                        await process.WaitForExitAsync(timeout.Token);
                    }
                    catch (Exception error) when (
                        error is IOException or OperationCanceledException or
                                 InvalidDataException or PersistentProtocolException) { }
                }
            }
            catch (Exception error) when (
                error is IOException or OperationCanceledException or InvalidDataException or
                         InvalidOperationException or PersistentProtocolException or
                         Win32Exception) { }
            finally
            {
                try
                {
                    // If the graceful stage did not end the process, its tree is killed; a failure
                    // is remembered but cleared if exit is confirmed later.
                    if (!TryHasExited(process, out Exception? exitError))
                    {
                        forcedExitFailure = exitError;
                        try { process.Kill(true); }
                        catch (Exception error) when (IsTerminationError(error))
                        {
                            forcedExitFailure ??= error;
                        }
                    }

                    if (!TryHasExited(process, out exitError))
                    {
                        forcedExitFailure ??= exitError;
                        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
                        try
                        {
                            await process.WaitForExitAsync(timeout.Token);
                        }
                        catch (OperationCanceledException error) when (timeout.IsCancellationRequested)
                        {
                            forcedExitFailure ??= new TimeoutException(
                                "Persistent Cycles host did not exit after forced termination.",
                                error);
                        }
                        catch (Exception error) when (IsTerminationError(error))
                        {
                            forcedExitFailure ??= error;
                        }
                    }

                    // A confirmed exit clears any earlier failure, since the process is gone
                    // however it ended; only then are the scene leases released.
                    if (TryHasExited(process, out exitError))
                    {
                        forcedExitFailure = null;
                        sceneLease?.Dispose(); sceneLease = null;
                        loadingSceneLease?.Dispose(); loadingSceneLease = null;
                    }
                    else
                    {
                        forcedExitFailure ??= exitError ??
                            new TimeoutException("Persistent Cycles host exit could not be confirmed.");
                    }
                }
                finally
                {
                    // The pumps are awaited after the handles close; the failure types they expect
                    // are already swallowed inside PumpAsync.
                    commands.Dispose();
                    pipe.Dispose();
                    process.Dispose();
                    try
                    {
                        await Task.WhenAll(stdoutPump, stderrPump);
                    }
                    catch (Exception error) when (error is IOException or InvalidOperationException) { }
                }
            }

            if (forcedExitFailure != null)
                throw new InvalidOperationException(
                    "Persistent Cycles host cleanup could not confirm process exit.",
                    forcedExitFailure);
        }

        /// <summary>
        /// Exception types the Process calls here may raise when its handle is disposed, the
        /// process is gone, or the system call fails.
        /// </summary>
        internal static bool IsTerminationError(Exception error) =>
            error is ObjectDisposedException or InvalidOperationException or Win32Exception;

        /// <summary>
        /// Reads HasExited without throwing: a failure reports not exited and hands back the
        /// exception for the cleanup error.
        /// </summary>
        internal static bool TryHasExited(Process process, out Exception? error)
        {
            try
            {
                error = null;
                return process.HasExited;
            }
            catch (Exception exitError) when (IsTerminationError(exitError))
            {
                error = exitError;
                return false;
            }
        }
    }
}
