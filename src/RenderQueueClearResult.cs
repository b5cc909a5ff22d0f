/*
 * Reports the outcome of clearing the render queue.
 */
namespace Teltazo.Rendering;

public sealed record RenderQueueClearResult(
    string[] RemovedJobs,
    string[] PendingJobs,
    string[] Errors)
{
    public string[] CancelledJobs { get; init; } = Array.Empty<string>();
    public bool Stopped { get; init; }
    /// <summary>
    /// A result is complete only when it was not stopped, has no pending jobs and has no errors.
    /// </summary>
    public bool Complete => !Stopped && PendingJobs.Length == 0 && Errors.Length == 0;
}
