/*
 * Immutable records hold per-GPU readings, measurements gathered over a window, and a decision
 * that pairs worker limits with a reason string.
 */
namespace Teltazo.Rendering;

/// <summary>
/// The usage and memory fields are nullable, so a sample can lack any of these readings.
/// </summary>
public sealed record WorkerGpuSample(
    string Id,
    string Name,
    double? Utilization,
    double? UsedMiB,
    double? TotalMiB);

public sealed record WorkerTuningWindow(
    double ActiveSeconds,
    int CompletedFrames,
    double FramesPerMinute,
    double? CpuPercent,
    double? GpuPercent,
    double CyclesAtLimitFraction,
    double CompositionBacklogFraction,
    double FramesAtLimitFraction,
    double PeakGpuMiB,
    double PeakRamMiB,
    bool GpuReadingsComplete,
    bool CpuReadingsComplete);

public sealed record WorkerTuningDecision(WorkerLimits Limits, string Reason);
