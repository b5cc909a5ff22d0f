/*
 * Immutable records hold one worker's sampled CPU, memory and GPU readings, and its four integer
 * limits.
 */
using System;

namespace Teltazo.Rendering;

/// <summary>
/// Each reading can be null independently; Error is null unless a value is passed.
/// </summary>
public sealed record WorkerResourceSample(DateTimeOffset UpdatedUtc, int LogicalProcessors, double? CpuPercent, double? RamAvailableMiB, double? RamTotalMiB, WorkerGpuSample[] Gpus, string? Error = null);

public sealed record WorkerLimits(int Frames, int Cycles, int Compositors, int Threads);
