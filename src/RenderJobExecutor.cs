namespace Teltazo.Rendering;

public sealed record CyclesProgress(int Percent, int Samples, string Message, string Device);

/// <summary>
/// Width, Height, Device and Previews are optional; only a persistent host reports them.
/// </summary>
public sealed record CyclesImage(string Path, int Samples, int Width = 0, int Height = 0, string? Device = null, Task? Previews = null);

public sealed class CyclesJobException(string message) : Exception(message);

/// <summary>Renders and composes one claimed job into its working directory.</summary>
public interface IRenderJobExecutor
{
    Task ExecuteAsync(CyclesJob job, string scene, string frame, string working, Action<CyclesProgress> progress, Func<string, int, CancellationToken, Task>? preview, CancellationToken token);
}

/// <summary>
/// Splits execution at the native render, so composition can run later from a durable checkpoint.
/// </summary>
public interface IStagedRenderJobExecutor : IRenderJobExecutor
{
    Task<CyclesImage> RenderAsync(CyclesJob job, string scene, string frame, string working, Action<CyclesProgress> progress, Func<string, int, CancellationToken, Task>? preview, CancellationToken token);
    Task ComposeAsync(CyclesJob job, string working, CyclesImage image, CancellationToken token);
}
