/*
 * Launches a one-shot Cycles renderer process and turns its event stream into progress reports,
 * preview images and one final image. It can first wait for an adaptive lease and a semaphore
 * slot, then passes the scene path, directory, device, sample count, event endpoint, HDRI
 * percentile and capture preset as process arguments. Events arrive through CyclesEventServer as
 * length-prefixed JSON read by ReadMessageAsync. On "ready" the run checks feature versions,
 * including the HDRI ground file check in ValidateHdriGroundSupport. Images go through a one-slot
 * channel to a background preview task. Cleanup kills a live process, releases each slot once,
 * drains previews and writes the process output to Host.log.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Teltazo.Rendering;

public static class CyclesProcessRunner
{
    /// <summary>
    /// The adaptive lease is taken before the semaphore, and both are released only through
    /// ReleaseRenderSlot. That helper may run up to three times on one path but frees each slot at
    /// most once. If the token is cancelled during a wait, nothing further is acquired.
    /// </summary>
    public static async Task<CyclesImage> RunAsync(
        string executable,
        string directory,
        CyclesJob options,
        Action<CyclesProgress>? progress,
        Func<CyclesImage, CancellationToken, Task>? preview,
        CancellationToken token,
        SemaphoreSlim? renderSlots = null,
        Action<string>? stageLog = null,
        AdaptiveConcurrencyGate? adaptiveSlots = null)
    {
        // Set only after WaitAsync succeeds and cleared on release, so renderSlots.Release runs
        // once per successful wait.
        var acquiredSlot = false;
        // Cleared with Interlocked.Exchange in ReleaseRenderSlot so the lease is disposed once,
        // however many release points are reached.
        IDisposable? adaptiveLease = null;
        var stageTimer = Stopwatch.StartNew();
        try
        {
            if (adaptiveSlots is not null)
            {
                var adaptiveWait = Stopwatch.StartNew();
                // Progress uses a unified percent scale: 4 while queued, 5 for host stages, 10 to
                // 55 or 85 for sampling, 55 to 90 for layers, and 92 while finishing.
                progress?.Invoke(new(4, 0, "Waiting for Cycles render slot", options.Device));
                stageLog?.Invoke("Waiting for adaptive Cycles render slot");
                adaptiveLease = await adaptiveSlots.EnterAsync(token);
                stageLog?.Invoke($"Adaptive Cycles render slot acquired after {adaptiveWait.Elapsed.TotalSeconds:F3}s");
            }
            if (renderSlots is not null)
            {
                var queueWait = Stopwatch.StartNew();
                progress?.Invoke(new(4, 0, "Waiting for Cycles render slot", options.Device));
                stageLog?.Invoke("Waiting for Cycles render slot");
                await renderSlots.WaitAsync(token);
                acquiredSlot = true;
                stageLog?.Invoke($"Cycles render slot acquired after {queueWait.Elapsed.TotalSeconds:F3}s");
            }
            // Catches a cancellation that lands just as a slot is granted, before a process is
            // started.
            token.ThrowIfCancellationRequested();
            using var server = new CyclesEventServer();
            var endpoint = server.Endpoint;
            var startInfo = new ProcessStartInfo(executable)
            {
                WorkingDirectory = Path.GetDirectoryName(executable),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            // The renderer reads these arguments by position, so their order matters. Numbers use
            // the invariant culture so a comma decimal separator never reaches the child.
            // ArgumentList keeps paths with spaces as single arguments.
            foreach (var argument in new[]
                         { Path.Combine(directory, "scene.xml"), directory, options.Device,
                           options.Samples.ToString(CultureInfo.InvariantCulture), endpoint,
                           options.HdriDiffusePercentile.ToString(
                               CultureInfo.InvariantCulture), options.CapturePreset })
            {
                startInfo.ArgumentList.Add(argument);
            }

            // Keeps an OCIO variable set in this process's environment from being inherited by the
            // renderer.
            startInfo.Environment.Remove("OCIO");
            using var process = Process.Start(startInfo) ??
                                throw new InvalidOperationException("Cannot start Cycles.");
            stageLog?.Invoke(
                $"One-shot Cycles process launched after {stageTimer.Elapsed.TotalSeconds:F3}s (PID {process.Id})");

            // Both pipes are drained from the start, because a child that fills an unread output
            // pipe blocks and never exits.
            var output = process.StandardOutput.ReadToEndAsync();
            var err = process.StandardError.ReadToEndAsync();
            // With capacity 1 and DropOldest, TryWrite never blocks the event loop. When previews
            // are slow, only the newest image waits and older ones are discarded.
            var images = Channel.CreateBounded<CyclesImage>(
                new BoundedChannelOptions(1)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    SingleReader = true,
                    SingleWriter = true
                });
            var previewTask = Task.CompletedTask;
            CyclesImage? final = null;
            var complete = false;
            var device = options.Device;
            try
            {
                stageLog?.Invoke($"Cycles started (PID {process.Id})");
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The 45 second limit applies only to the connection wait, not to the render.
                linked.CancelAfter(TimeSpan.FromSeconds(45));
                var connected = server.WaitForConnectionAsync(linked.Token);
                // Waiting on both tasks stops a renderer that crashes at startup from costing the
                // full 45 second connect timeout. The exit wait uses the caller token, not the
                // linked one, so its cancellation is the caller's and not an exit.
                var connectedOrExited = await Task.WhenAny(connected, process.WaitForExitAsync(token));
                // If the caller cancelled, WhenAny can return the cancelled exit wait, so this
                // throws the caller's cancellation rather than reporting an early exit.
                token.ThrowIfCancellationRequested();
                // A fast renderer can connect, finish and exit before its connection is accepted,
                // so the accept gets a short grace once the process is gone.
                if (!ReferenceEquals(connectedOrExited, connected) &&
                    !ReferenceEquals(await Task.WhenAny(connected, Task.Delay(TimeSpan.FromSeconds(2))), connected))
                    throw new InvalidOperationException(
                        "Cycles exited before connecting: " + await err);

                // Rethrows a failure or the 45 second timeout of the connection wait as an
                // exception.
                await connected;
                stageLog?.Invoke($"One-shot Cycles owner channel connected after {stageTimer.Elapsed.TotalSeconds:F3}s");
                if (preview is not null)
                {
                    // Previews run on their own task so slow handling never stalls event reading.
                    // A failing preview is traced and the loop moves on to the next image. The
                    // loop ends when the writer completes or the token is cancelled.
                    previewTask = Task.Run(async () =>
                    {
                        await foreach (var image in images.Reader.ReadAllAsync(token))
                        {
                            try
                            {
                                await preview(image, token);
                            }
                            catch (OperationCanceledException) when (token.IsCancellationRequested)
                            {
                                return;
                            }
                            catch (Exception error)
                            {
                                Trace.WriteLine("Cycles preview: " + error);
                            }
                        }
                    });
                }
                // Sequence numbers must rise strictly from above 0: for example 1, 2, 5 is
                // accepted, but 5 followed by 5 or by 4 aborts. A version other than 1 also
                // aborts.
                long lastEventSequence = 0;
                var firstEvent = true;
                while (true)
                {
                    var document = await ReadMessageAsync(server.Stream, token);

                    using (document)
                    {
                        var root = document.RootElement;
                        var sequence = root.GetProperty("sequence").GetInt64();
                        if (root.GetProperty("version").GetInt32() != 1 ||
                            sequence <= lastEventSequence)
                            throw new InvalidDataException(
                                "Incompatible Cycles host event protocol.");
                        lastEventSequence = sequence;
                        var name = root.GetProperty("event").GetString();
                        if (firstEvent)
                        {
                            firstEvent = false;
                            stageLog?.Invoke(
                                $"First one-shot Cycles event after {stageTimer.Elapsed.TotalSeconds:F3}s ({name})");
                        }
                        // Each "ready" check treats a missing property as unsupported. Topology
                        // and Volume Clipper versions are required only when their files exist in
                        // the directory. The layer format is required only when RequireLayers is
                        // set.
                        if (name == "ready" &&
                            (!root.TryGetProperty("captureVersion", out var capNegotiation) ||
                             capNegotiation.GetInt32() != 1))
                            throw new InvalidDataException(
                                "Cycles host does not support this capture format.");
                        if (name == "ready" &&
                            File.Exists(Path.Combine(directory, "topology-layers.bin")) &&
                            (!root.TryGetProperty("topologyLayersVersion", out var topologyNegotiation) ||
                             topologyNegotiation.GetInt32() != 1))
                            throw new InvalidDataException(
                                "Update the render worker's Cycles runtime for separate shaded edge/vertex layers.");
                        if (name == "ready" &&
                            File.Exists(Path.Combine(directory, "volume-clippers.bin")) &&
                            (!root.TryGetProperty("volumeClippersVersion", out var clipperNegotiation) ||
                             clipperNegotiation.GetInt32() != 1))
                            throw new InvalidDataException(
                                "Update the render worker's Cycles runtime for Volume Clippers.");
                        if (name == "ready" && options.RequireLayers &&
                            (!root.TryGetProperty("layersVersion", out var layersNegotiation) ||
                             layersNegotiation.GetInt32() != 2))
                            throw new InvalidDataException(
                                "Cycles host does not support this ground/AO layer format.");
                        // A null name keeps the previously reported device.
                        if (name == "device")
                            device = root.GetProperty("name").GetString() ?? device;
                        if (name == "ready")
                            ValidateHdriGroundSupport(
                                directory,
                                root.TryGetProperty("hdriGroundVersion", out var hdriNegotiation)
                                    ? hdriNegotiation.GetInt32()
                                    : 0);
                        if (name == "stage")
                        {
                            var status = root.GetProperty("status").GetString() ?? "Preparing";
                            progress?.Invoke(new(5, 0, status, device));
                            stageLog?.Invoke($"One-shot host stage: {status}");
                        }
                        if (name == "progress")
                        {
                            var samples = root.GetProperty("samples").GetInt32();
                            // Maps the fraction, clamped to 0..1, onto 10 plus a span of 45 when
                            // layers follow or 75 otherwise; the cast truncates. With fraction 0.5
                            // that is 10 + 22 = 32 with layers, and 10 + 37 = 47 without.
                            var unified = 10 + (int)(Math.Clamp(
                                                         root.GetProperty("fraction")
                                                             .GetDouble(),
                                                         0D, 1D) *
                                                     (options.RequireLayers ? 45 : 75));
                            progress?.Invoke(new(unified, samples,
                                root.GetProperty("status").GetString() ?? "Rendering",
                                device));
                        }
                        if (name == "layer_progress")
                        {
                            // Maps layer work onto 55 to 90. For stage 2 of 4 at fraction 0.5: 55
                            // + 35 × 1.5 / 4 = 68.125, which truncates to 68. Stages is forced to
                            // at least 1 so a zero count cannot divide by zero.
                            var layerFraction = Math.Clamp(
                                root.GetProperty("fraction").GetDouble(), 0D, 1D);
                            var layerStage = root.GetProperty("stage").GetInt32();
                            var layerStages = Math.Max(
                                1,
                                root.GetProperty("stages").GetInt32());
                            progress?.Invoke(new(
                                55 + (int)(35D * (layerStage - 1 + layerFraction) /
                                           layerStages),
                                final?.Samples ?? 0,
                                root.GetProperty("status").GetString() ??
                                "Rendering layers",
                                device));
                        }
                        if (name is "preview_ready" or "final_ready")
                        {
                            // The path must be a bare file name ending in .exr that exists once
                            // resolved against the directory. A name with directory parts is
                            // rejected even if SafePath accepts it.
                            var file = root.GetProperty("path").GetString() ?? "";
                            var full = RenderQueue.SafePath(directory, file);
                            if (Path.GetFileName(file) != file ||
                                !file.EndsWith(".exr", StringComparison.OrdinalIgnoreCase) ||
                                !File.Exists(full))
                                throw new InvalidDataException("Invalid Cycles image event.");
                            var image = new CyclesImage(full,
                                root.GetProperty("samples").GetInt32());
                            // The final image is kept for the return value and also sent to the
                            // preview.
                            if (name == "final_ready") final = image;
                            if (preview is not null) images.Writer.TryWrite(image);
                        }
                        // Each finished layer resends the final image, so the preview handler sees
                        // it again after layers are added.
                        if (name == "layer_ready" && final is not null && preview is not null)
                            images.Writer.TryWrite(final);
                        if (name == "failed")
                            throw new InvalidOperationException(
                                root.GetProperty("message").GetString());
                        // A host-side cancellation is reported as cancellation even when the
                        // caller's token was not cancelled.
                        if (name == "cancelled")
                            throw new OperationCanceledException(token);
                        // Only this event ends the loop normally. A stream that closes earlier
                        // makes ReadMessageAsync throw.
                        if (name == "completed")
                        {
                            complete = true;
                            stageLog?.Invoke(
                                $"One-shot native frame completed after {stageTimer.Elapsed.TotalSeconds:F3}s");
                            break;
                        }
                    }
                }

                // The slot is freed only after the process has exited, so the next render waiting
                // for it never overlaps this process.
                await process.WaitForExitAsync(token);
                stageLog?.Invoke(
                    $"Cycles exited after {stageTimer.Elapsed.TotalSeconds:F3}s " +
                    $"(PID {process.Id}, exit {process.ExitCode}); releasing render slot");
                ReleaseRenderSlot();
                progress?.Invoke(new(92, final?.Samples ?? 0,
                    "Finishing preview processing", device));
                // Completing the writer lets ReadAllAsync finish after the last queued image, so
                // previewTask ends.
                images.Writer.TryComplete();
                await previewTask;
                // Success needs all three conditions. A "completed" event without a final image,
                // or a nonzero exit code, still fails.
                if (!complete || final is null || process.ExitCode != 0)
                    throw new InvalidOperationException(
                        "Cycles did not finish successfully.");
                return final;
            }
            finally
            {
                // Runs on every path out of the event loop, including exceptions. Completing the
                // channel a second time is harmless because TryComplete only returns false.
                images.Writer.TryComplete();
                if (!process.HasExited)
                {
                    try
                    {
                        // The process may exit between the HasExited check and Kill. The resulting
                        // InvalidOperationException is ignored.
                        process.Kill(entireProcessTree: true);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                // Waits without the caller's token so the slot is released only after the killed
                // process is really gone, even after cancellation.
                await process.WaitForExitAsync(CancellationToken.None);
                ReleaseRenderSlot();
                try
                {
                    // Cancellation of the preview task is expected here. Any other exception from
                    // it still propagates.
                    await previewTask;
                }
                catch (OperationCanceledException)
                {
                }
                var logPath = Path.Combine(directory, "Host.log");
                // Both reads complete once the process has exited and its pipes close. Line
                // endings are first collapsed to LF so existing CRLF pairs are not doubled when
                // converted to CRLF.
                var log = await output + await err;
                await File.WriteAllTextAsync(logPath,
                    log.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            }
        }
        finally
        {
            // Covers failures before the inner try, such as cancellation after a slot was taken or
            // a failed Process.Start.
            ReleaseRenderSlot();
        }

        void ReleaseRenderSlot()
        {
            Interlocked.Exchange(ref adaptiveLease, null)?.Dispose();
            if (!acquiredSlot)
                return;
            acquiredSlot = false;
            renderSlots!.Release();
        }
    }

    /// <summary>
    /// A missing file means the scene needs no HDRI ground support. The 8-byte header holds a
    /// little-endian magic value and a format version, and only versions 1 and 2 are accepted. The
    /// runtime version must be at least the file version: a file at version 2 with a runtime at 1
    /// throws, and a short file fails in ReadExactly.
    /// </summary>
    internal static void ValidateHdriGroundSupport(
        string directory,
        int supportedVersion)
    {
        var path = Path.Combine(directory, "hdri-ground.bin");
        if (!File.Exists(path))
            return;
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[8];
        stream.ReadExactly(header);
        var magic = BinaryPrimitives.ReadUInt32LittleEndian(header);
        var fileVersion = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        if (magic != 0x4748_5056u ||
            fileVersion is < 1u or > 2u)
            throw new InvalidDataException(
                "Unsupported HDRI ground projection scene format: " + path);
        if (supportedVersion < fileVersion)
            throw new InvalidDataException(
                "Update the render worker's Cycles runtime for HDRI ground " +
                "projection (scene requires version " + fileVersion +
                "; runtime supports version " + supportedVersion + ").");
    }

    /// <summary>
    /// Each frame is a 4-byte little-endian length followed by a JSON payload. Lengths from 2,
    /// enough for "{}", up to 1 MiB are accepted, and negative values fall under the lower bound.
    /// The caller owns and disposes the returned document.
    /// </summary>
    internal static async Task<JsonDocument> ReadMessageAsync(
        Stream pipe, CancellationToken token)
    {
        var prefix = new byte[4];
        await pipe.ReadExactlyAsync(prefix, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (length is < 2 or > 1024 * 1024)
            throw new InvalidDataException("Invalid Cycles event length.");
        var payload = new byte[length];
        await pipe.ReadExactlyAsync(payload, token);
        return JsonDocument.Parse(payload);
    }

    /// <summary>
    /// Writes a cancel command in the same length-prefixed frame format that ReadMessageAsync
    /// reads, then flushes it synchronously. I/O, invalid-operation and not-supported failures are
    /// logged rather than thrown; any other exception propagates.
    /// </summary>
    internal static void TrySendCancel(Stream pipe, Action<string>? stageLog)
    {
        try
        {
            var payload = Encoding.UTF8.GetBytes("{\"command\":\"cancel\"}");
            var frame = new byte[4 + payload.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
            payload.CopyTo(frame.AsSpan(4));
            pipe.Write(frame);
            pipe.Flush();
            stageLog?.Invoke("Persistent Cycles cooperative cancellation sent");
        }
        catch (Exception reason) when (
            reason is IOException or InvalidOperationException or NotSupportedException)
        {
            stageLog?.Invoke(
                "Persistent Cycles cancellation channel unavailable: " + reason.Message);
        }
    }
}
