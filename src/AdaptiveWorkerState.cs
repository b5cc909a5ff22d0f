/*
 * Holds an immutable snapshot of adaptive worker scheduling: current limits against their ceiling,
 * active and waiting counts, a resource sample, a tuning window and a trial flag.
 * Measurement-reset and excluded-frame bookkeeping are optional init properties.
 */
namespace Teltazo.Rendering;

public sealed record AdaptiveWorkerState
(
    DateTimeOffset UpdatedUtc,
    string SchedulingMode,
    string SessionId,
    int Epoch,
    string Workload,
    WorkerLimits Limits,
    WorkerLimits Ceiling,
    int ActiveFrames,
    int ActiveCycles,
    int ActiveCompositors,
    int WaitingCompositors,
    string Reason,
    WorkerResourceSample Resources,
    WorkerTuningWindow Window,
    bool Trial)
{
    public int OutstandingJobs { get; init; }
    public int MeasurementResets { get; init; }
    public DateTimeOffset? LastMeasurementResetUtc { get; init; }
    public string? LastMeasurementResetReason { get; init; }
    public int ExcludedFrames { get; init; }
    public string? LastExcludedFrameReason { get; init; }
    /// <summary>
    /// Defaults to empty rather than null when unset.
    /// </summary>
    public string MeasurementStatus { get; init; } = "";
}
