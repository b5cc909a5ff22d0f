/*
 * Executes Cycles jobs in two stages that can be called together or apart. RenderAsync assembles
 * the scene into the working folder, runs the Cycles process and returns the native image.
 * ComposeAsync hands that image to the postprocessor, which writes Final.png. ExecuteAsync chains
 * the two, while a staged caller can keep the image and compose later. The semaphore, compositor
 * pool and adaptive gate given to the constructor are shared by every call and may be null.
 */
using System.Text;

namespace Teltazo.Rendering;

/// <summary>
/// Renders CYCLES_DIRECT jobs: assembles the frame's scene, runs the one-shot Cycles process and
/// composes its image through the postprocessor.
/// </summary>
public sealed class CyclesJobExecutor : IStagedRenderJobExecutor
{
    readonly string executable, runtime;
    /// <summary>
    /// Both limits are passed unchanged to CyclesProcessRunner.RunAsync on each render.
    /// </summary>
    readonly SemaphoreSlim? slots;
    /// <summary>
    /// When null, each composition creates and disposes a one-worker pool of its own inside
    /// CyclesOutput.ComposeAsync.
    /// </summary>
    readonly CyclesCompositorPool? compositors;
    readonly AdaptiveConcurrencyGate? adaptiveSlots;

    public CyclesJobExecutor(string executable, string runtime, SemaphoreSlim? slots, CyclesCompositorPool? compositors, AdaptiveConcurrencyGate? adaptiveSlots)
    {
        this.executable = executable;
        this.runtime = runtime;
        this.slots = slots;
        this.compositors = compositors;
        this.adaptiveSlots = adaptiveSlots;
    }

    public async Task ExecuteAsync(CyclesJob job, string scene, string frame, string working, Action<CyclesProgress> progress, Func<string, int, CancellationToken, Task>? preview, CancellationToken token)
    {
        var image = await RenderAsync(job, scene, frame, working, progress, preview, token);
        await ComposeAsync(job, working, image, token);
    }

    public async Task<CyclesImage> RenderAsync(CyclesJob job, string scene, string frame, string working, Action<CyclesProgress> progress, Func<string, int, CancellationToken, Task>? preview, CancellationToken token)
    {
        // Assembly finishes before the process starts, and the runner is pointed at the same
        // working folder.
        CyclesSceneAssembler.Assemble(scene, frame, working, token);
        // Each stage message is appended to Stages.log in the working folder with a UTC ISO 8601
        // timestamp, in UTF-8 without BOM and with CRLF endings.
        void Log(string message) => File.AppendAllText(Path.Combine(working, "Stages.log"), $"{DateTimeOffset.UtcNow:O} Cycles: {message}\r\n", new UTF8Encoding(false));
        // Each preview EXR becomes a PNG before the worker publishes it.
        Func<CyclesImage, CancellationToken, Task>? previews = preview is null ? null : async (image, cancel) =>
            await preview(await CyclesOutput.ComposeAsync(runtime, working, job, image, preview: true, cancel, compositors), image.Samples, cancel);
        // previews stays null when no preview callback was given, so no preview composition is
        // wired into the run.
        return await CyclesProcessRunner.RunAsync(executable, working, job, progress, previews, token, slots, Log, adaptiveSlots);
    }

    public Task ComposeAsync(CyclesJob job, string working, CyclesImage image, CancellationToken token) =>
        CyclesOutput.ComposeAsync(runtime, working, job, image, token: token, compositors: compositors);
}
