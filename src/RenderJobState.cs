namespace Teltazo.Rendering;

/// <summary>
/// Queued is the default, so a new RenderStatus reads as waiting for a worker.
/// </summary>
public enum RenderJobState
{
    Queued,
    Rendering,
    Publishing,
    Completed,
    Failed,
    Cancelled,
    Interrupted
}

/// <summary>
/// The default delivers previews while rendering; CompletionOnly delivers only the finished image.
/// </summary>
public enum RenderDeliveryMode
{
    Progressive,
    CompletionOnly
}
