/*
 * Plain data types carry a Cycles render job, its reported status, a worker's claim and
 * self-description, the finished result and a batch of job ids. Apart from default values they
 * hold no logic, and RenderQueueEntry pairs a job with its current status.
 */
using System.Text.Json.Nodes;

namespace Teltazo.Rendering;

public sealed record RenderFile(long Length, string Sha256);

public sealed class CyclesJob
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// Each new job gets a fresh GUID written as 32 hex digits without hyphens, unless a caller or
    /// deserializer sets another id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Cycles render";
    public string Engine { get; set; } = "CYCLES_DIRECT";
    /// <summary>
    /// Both defaults are taken when the object is constructed, so they record the creating machine
    /// and moment rather than the time of any later step.
    /// </summary>
    public DateTimeOffset SubmittedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string SubmittedBy { get; set; } = Environment.MachineName;
    public string Device { get; set; } = "CUDA";
    public string CapturePreset { get; set; } = "Product";
    public double HdriDiffusePercentile { get; set; } = 99;
    public bool TrialWatermark { get; set; }
    public RenderDeliveryMode Delivery { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Samples { get; set; }
    public bool RetainResultLayers { get; set; } = true;
    public bool RequireLayers { get; set; }
    public string? BatchId { get; set; }
    public string? RetryOf { get; set; }
    public JsonObject Recipe { get; set; } = [];
    /// <summary>
    /// Files are keyed by name, each with its byte length and SHA-256 string, and SceneFiles uses
    /// the same shape.
    /// </summary>
    public Dictionary<string, RenderFile> Files { get; set; } = [];

    public string SceneId { get; set; } = "";
    public Dictionary<string, RenderFile> SceneFiles { get; set; } = [];
    public int Frame { get; set; } = 1;
}

public sealed class RenderStatus
{
    public RenderJobState State { get; set; }
    public int Percent { get; set; }
    public int Samples { get; set; }
    public string Worker { get; set; } = "";
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Message { get; set; } = "Waiting for a worker";
    public string? Preview { get; set; }
}

public sealed record RenderQueueEntry(CyclesJob Job, RenderStatus Status);
public sealed record RenderClaim(string Worker, string Attempt, DateTimeOffset StartedUtc);

public sealed record RenderWorkerInfo(
    string Id,
    string Machine,
    string Device,
    DateTimeOffset UpdatedUtc,
    string JobId)
{
    public string[] Engines { get; init; } = ["CYCLES_DIRECT"];
    public string? WorkerGroupId { get; init; }
    public string? SchedulingMode { get; init; }
    /// <summary>
    /// These counters are nullable, so a worker record can leave them unset.
    /// </summary>
    public int? ActiveCycles { get; init; }
    public int? CyclesLimit { get; init; }
    public int? CyclesCeiling { get; init; }
}

public sealed record RenderResult(string Image, Dictionary<string, RenderFile> Files);

public sealed record RenderBatch(
    string Id,
    string Name,
    string[] Jobs,
    int FramesPerSecond);
