/*
 * Keeps a render job queue as a directory tree under one shared root that submitters and workers
 * both read and write. New jobs, scenes and results are built in a staging directory and then
 * moved into place with one Directory.Move, so readers see either nothing or the complete tree.
 * JSON files are written under a temporary name and then moved over the target. The moves that can
 * race a removal, cancel, status write or retry run under an exclusive lock file, and most of them
 * recheck the removed marker while holding it. Copied files are hashed with SHA-256 into an
 * inventory that later downloads check file by file. Paths built from job data pass through
 * ValidateId and SafePath.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Teltazo.Rendering;

public sealed class RenderQueue
{
    /// <summary>
    /// Used by JsonBytes for every write and by the retry deep copy; ReadJson deserializes with
    /// default options instead.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public string Root { get; }

    public RenderQueue(string root)
    {
        // A relative root is rejected because each process would resolve it against its own
        // working directory and could end up in a different queue.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            throw new ArgumentException("Choose an absolute shared queue directory.");
        Root = Path.GetFullPath(root);
    }

    public void Initialize()
    {
        // The root itself must already exist and is never created here; only the fixed
        // subdirectories below it are created, and creating one that already exists is harmless.
        if (!Directory.Exists(Root)) throw new DirectoryNotFoundException("The queue directory is unavailable: " + Root);
        foreach (var child in new[] { "jobs", "staging", "workers", "scenes", "batches" })
            Directory.CreateDirectory(Path.Combine(Root, child));
    }

    public string JobDirectory(string id) => Path.Combine(Root, "jobs", ValidateId(id));
    /// <summary>
    /// Pausing is signalled only by the file's presence; its content is never read.
    /// </summary>
    public bool IsPaused => File.Exists(Path.Combine(Root, "paused.json"));
    public void SetPaused(bool paused)
    {
        // File.Delete does not throw when the file is already gone, so unpausing twice is
        // harmless.
        if (paused) WriteJson(Path.Combine(Root, "paused.json"), new { UpdatedUtc = DateTimeOffset.UtcNow });
        else File.Delete(Path.Combine(Root, "paused.json"));
    }

    public async Task SubmitAsync(CyclesJob job, string inputDirectory, CancellationToken token)
    {
        Initialize(); Validate(job);
        // The random suffix keeps two submissions with the same job id from sharing one staging
        // directory.
        string staging = Path.Combine(Root, "staging", job.Id + "." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(staging, "input"));
        // The inventory is taken from the staged copies, so request.json describes exactly the
        // bytes that were moved into the queue.
        job.Files = await CopyAndHashAsync(inputDirectory, Path.Combine(staging, "input"), token);
        ValidateInputs(job, Path.Combine(staging, "input"));
        WriteJson(Path.Combine(staging, "request.json"), job);
        WriteJson(Path.Combine(staging, "status.json"), new RenderStatus());
        token.ThrowIfCancellationRequested();
        // The scene and removal checks run under the lock, so a concurrent clear cannot land
        // between them and the move; Directory.Move throws if a job directory with this id already
        // exists.
        using var _ = AcquireMutationLock(token);
        if (!Directory.Exists(SafePath(Root, "scenes/" + job.SceneId))) throw new IOException("The reusable scene was removed from the queue. Submit the render again.");
        if (WasRemoved(job.Id)) throw new IOException("This render job was removed from the queue.");
        Directory.Move(staging, JobDirectory(job.Id));
    }

    /// <summary>
    /// Returns the hash inventory of the copied scene files; DownloadSceneAsync verifies scene
    /// copies against an inventory of the same shape taken from job.SceneFiles.
    /// </summary>
    public async Task<Dictionary<string, RenderFile>> PublishSceneAsync(string id, string source, CancellationToken token)
    {
        Initialize(); ValidateId(id);
        string staging = Path.Combine(Root, "staging", "scene." + id + "." + Guid.NewGuid().ToString("N"));
        var files = await CopyAndHashAsync(source, staging, token);
        token.ThrowIfCancellationRequested();
        using var _ = AcquireMutationLock(token);
        // Unlike the other publishing paths, this move does not check a removed marker; it throws
        // if a scene with this id is already published.
        Directory.Move(staging, Path.Combine(Root, "scenes", id));
        return files;
    }

    /// <summary>
    /// The batch file's existence is what IsReleased tests, so writing it releases every member job
    /// at once; it is refused under the lock if any member was removed meanwhile.
    /// </summary>
    public void PublishBatch(RenderBatch batch)
    {
        ValidateId(batch.Id); foreach (var id in batch.Jobs) ValidateId(id);
        using var _ = AcquireMutationLock(CancellationToken.None);
        if (batch.Jobs.Any(WasRemoved)) throw new IOException("The batch was cleared while it was being submitted.");
        WriteJson(Path.Combine(Root, "batches", batch.Id + ".json"), batch);
    }

    /// <summary>
    /// Jobs without a batch are released immediately, while batched jobs stay unclaimable until
    /// PublishBatch has written the batch file.
    /// </summary>
    public bool IsReleased(CyclesJob job) => job.BatchId is null || File.Exists(Path.Combine(Root, "batches", ValidateId(job.BatchId) + ".json"));
    /// <summary>
    /// Goes through SafePath, which also rejects a link anywhere below the root on the way to the
    /// marker.
    /// </summary>
    public bool WasRemoved(string id) => File.Exists(SafePath(Root, "removed/" + ValidateId(id) + ".json"));
    public RenderStatus ReadStatus(string id)
    {
        // Removal is reported as a cancellation before the status is read, because the job
        // directory may already be partly deleted.
        if (WasRemoved(id)) throw new OperationCanceledException("The render job was cleared from the shared Cycles queue.");
        return ReadJson<RenderStatus>(Path.Combine(JobDirectory(id), "status.json"));
    }

    /// <summary>
    /// Holds an exclusive handle on a lock file until the returned stream is disposed; callers rely
    /// on "using var". It retries every 25 ms while opening fails with IOException, and once 5
    /// seconds have passed the filter stops matching and that IOException propagates. The lock file
    /// is never deleted.
    /// </summary>
    private FileStream AcquireMutationLock(CancellationToken token)
    {
        string path = SafePath(Root, "queue-mutation.lock");
        var timer = Stopwatch.StartNew();
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (timer.Elapsed < TimeSpan.FromSeconds(5)) { Thread.Sleep(25); }
        }
    }

    /// <summary>
    /// A receipt flagged as UnrecoverableJob only needs its Id to match the expected id and yields
    /// null; any other file must deserialize to a job that passes Validate and carries the same id.
    /// </summary>
    private static CyclesJob? ReadCleanupOwnership(string path, string id, bool receipt)
    {
        JsonObject value = ReadJson<JsonObject>(path);
        if (receipt && value["UnrecoverableJob"] is JsonValue flag && flag.TryGetValue(out bool unrecoverable) && unrecoverable)
        {
            if (value["Id"]?.GetValue<string>() != id) throw new InvalidDataException("Removal receipt ID does not match its filename.");
            return null;
        }
        CyclesJob job = JsonSerializer.Deserialize<CyclesJob>(value) ?? throw new InvalidDataException("Missing render request.");
        Validate(job);
        if (job.Id != id) throw new InvalidDataException("Job ID does not match its directory.");
        return job;
    }

    /// <summary>
    /// The last path segment must be a job-style id, and the root must not be a link. The whole
    /// tree is inspected before anything is deleted, so a link or read-only file anywhere aborts
    /// the cleanup with nothing removed.
    /// </summary>
    public static void DeleteGeneratedDirectory(string root, string relative, CancellationToken token = default, IProgress<string>? progress = null)
    {
        token.ThrowIfCancellationRequested();
        string[] parts = relative.Split('/');
        ValidateId(parts[^1]);
        if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Refusing to delete files through a linked cache/queue root.");
        string path = SafePath(root, relative);
        if (!Directory.Exists(path)) return;
        progress?.Report("Deleting generated files: " + relative);
        var reportTimer = Stopwatch.StartNew();
        void Report(string file)
        {
            // Throttles progress: entries seen within 500 ms of the last report are skipped, and
            // the first entry after that is reported and restarts the timer.
            if (reportTimer.ElapsedMilliseconds < 500) return;
            progress?.Report("Deleting " + relative + ": " + file);
            reportTimer.Restart();
        }
        DeleteGeneratedTree(InspectGeneratedTree(new DirectoryInfo(path), token, Report), token, Report);
    }

    private static GeneratedTree InspectGeneratedTree(DirectoryInfo directory, CancellationToken token, Action<string> report)
    {
        token.ThrowIfCancellationRequested();
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Refusing to delete a linked render directory: " + directory);
        var files = new List<FileInfo>();
        var children = new List<GeneratedTree>();
        foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos())
        {
            token.ThrowIfCancellationRequested();
            report(entry.Name);
            FileAttributes attributes = entry.Attributes;
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Refusing to delete a linked render file: " + entry);
            // Recurses depth-first, and each subdirectory gets the same link and read-only checks
            // before any deletion starts.
            if ((attributes & FileAttributes.Directory) != 0) children.Add(InspectGeneratedTree((DirectoryInfo)entry, token, report));
            else
            {
                if ((attributes & FileAttributes.ReadOnly) != 0) throw new IOException("Read-only render file retained: " + entry);
                files.Add((FileInfo)entry);
            }
        }
        // OrderBy is stable and puts request.json and status.json last, so a cleanup interrupted
        // inside a directory leaves those two files in place.
        return new GeneratedTree(directory, files.OrderBy(file => file.Name is "request.json" or "status.json" ? 1 : 0).ToArray(), children.ToArray());
    }

    private static void DeleteGeneratedTree(GeneratedTree tree, CancellationToken token, Action<string> report)
    {
        token.ThrowIfCancellationRequested();
        // Rechecked at deletion time because the directory could have been swapped for a link
        // after inspection.
        if ((File.GetAttributes(tree.Directory.FullName) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Render directory changed to a link during cleanup.");
        // Children go first, so each directory is empty by the time it is removed.
        foreach (GeneratedTree child in tree.Children) DeleteGeneratedTree(child, token, report);
        foreach (FileInfo file in tree.Files)
        {
            token.ThrowIfCancellationRequested();
            report(file.Name);
            File.Delete(file.FullName);
        }
        // A non-recursive delete throws if anything appeared after inspection, instead of removing
        // files that were never checked.
        Directory.Delete(tree.Directory.FullName, false);
    }

    private sealed record GeneratedTree(DirectoryInfo Directory, FileInfo[] Files, GeneratedTree[] Children);

    public IReadOnlyList<RenderQueueEntry> ReadJobs() => ReadJobs(CancellationToken.None);
    /// <summary>
    /// Unreadable, invalid or misnamed job directories are skipped silently so one bad entry cannot
    /// hide the rest. The removed and claimed overrides change only the returned status and are
    /// never written back. Results are sorted by submit time and then by id, which keeps the order
    /// stable when times are equal.
    /// </summary>
    public IReadOnlyList<RenderQueueEntry> ReadJobs(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!Directory.Exists(Path.Combine(Root, "jobs"))) return [];
        var jobs = new List<RenderQueueEntry>();
        foreach (string directory in Directory.EnumerateDirectories(Path.Combine(Root, "jobs")))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                CyclesJob job = ReadJson<CyclesJob>(Path.Combine(directory, "request.json"));
                token.ThrowIfCancellationRequested();
                Validate(job);
                // Skips a directory whose name differs from the id in its own request.
                if (Path.GetFileName(directory) != job.Id) continue;
                RenderStatus status = ReadJson<RenderStatus>(Path.Combine(directory, "status.json"));
                if (File.Exists(Path.Combine(Root, "removed", job.Id + ".json")))
                { status.State = RenderJobState.Cancelled; status.Message = "Removed or force cancelled; remaining files can be cleared."; }
                else if (status.State == RenderJobState.Queued && File.Exists(Path.Combine(directory, "claim.json")))
                { status.State = RenderJobState.Rendering; status.Message = "Claimed by a worker; waiting for status"; }
                jobs.Add(new(job, status));
            }
            catch (Exception e) when (e is IOException or InvalidDataException or JsonException or ArgumentException or UnauthorizedAccessException) { }
        }
        return jobs.OrderBy(x => x.Job.SubmittedUtc).ThenBy(x => x.Job.Id, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// An unreadable status counts as not claimable. An invalid id still throws, because
    /// JobDirectory runs before the try.
    /// </summary>
    public bool IsUnclaimedQueued(string id)
    {
        string directory = JobDirectory(id);
        try { return ReadJson<RenderStatus>(Path.Combine(directory, "status.json")).State == RenderJobState.Queued && !File.Exists(Path.Combine(directory, "claim.json")); }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { return false; }
    }

    public bool TryClaim(CyclesJob job, RenderClaim claim)
    {
        // Paused queues, unreleased batches and removed jobs are refused before the filesystem
        // race is attempted.
        if (IsPaused || !IsReleased(job) || WasRemoved(job.Id)) return false;
        string directory = JobDirectory(job.Id);
        try
        {
            // FileMode.CreateNew is the real guard: only one process can create claim.json, and a
            // loser gets IOException and returns false. The earlier check only avoids claiming
            // jobs that are no longer queued.
            if (!IsUnclaimedQueued(job.Id)) return false;
            using FileStream stream = new(Path.Combine(directory, "claim.json"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            // Flushed to disk before returning true, so a worker never starts on a claim that was
            // not written.
            byte[] bytes = JsonBytes(claim); stream.Write(bytes); stream.Flush(true);
            return true;
        }
        catch (IOException) { return false; }
    }

    public bool IsCancellationRequested(string id) => File.Exists(Path.Combine(JobDirectory(id), "cancel.json")) || WasRemoved(id);
    public void Cancel(string id)
    {
        // The removal check is taken under the lock because WriteJson creates missing parent
        // directories and would otherwise recreate a removed job's directory.
        using var _ = AcquireMutationLock(CancellationToken.None);
        if (WasRemoved(id)) return;
        WriteJson(Path.Combine(JobDirectory(id), "cancel.json"), new { UpdatedUtc = DateTimeOffset.UtcNow });
    }

    public void Update(string id, RenderStatus status)
    {
        // Once a job is removed, late status writes from a worker are ignored so that the job
        // directory is not recreated.
        // The lock keeps a removal from landing between the check and the write.
        using var _ = AcquireMutationLock(CancellationToken.None);
        if (WasRemoved(id)) return;
        // Stamps the caller's own status object, so the caller sees the same time that was
        // written.
        status.UpdatedUtc = DateTimeOffset.UtcNow;
        WriteJson(Path.Combine(JobDirectory(id), "status.json"), status);
    }
    /// <summary>
    /// Each worker id maps to one file, and WriteJson replaces it whole on every heartbeat.
    /// </summary>
    public void Heartbeat(RenderWorkerInfo worker) => WriteJson(Path.Combine(Root, "workers", ValidateId(worker.Id) + ".json"), worker);
    public IReadOnlyList<RenderWorkerInfo> ReadWorkers()
    {
        var workers = new List<RenderWorkerInfo>();
        if (!Directory.Exists(Path.Combine(Root, "workers"))) return workers;
        foreach (string path in Directory.EnumerateFiles(Path.Combine(Root, "workers"), "*.json"))
            try { workers.Add(ReadJson<RenderWorkerInfo>(path)); } catch (Exception e) when (e is IOException or JsonException) { }
        return workers;
    }
    public async Task DownloadInputAsync(CyclesJob job, string destination, CancellationToken token)
    {
        Validate(job);
        // Copies only the files listed in job.Files and checks each hash, then confirms that the
        // required frame files landed in the destination.
        await CopyVerifiedAsync(Path.Combine(JobDirectory(job.Id), "input"), destination, job.Files, token);
        ValidateInputs(job, destination);
    }
    public Task DownloadSceneAsync(CyclesJob job, string destination, CancellationToken token) => CopyVerifiedAsync(Path.Combine(Root, "scenes", ValidateId(job.SceneId)), destination, job.SceneFiles, token);
    /// <summary>
    /// Publishing is idempotent. If results already exist, their hashes are verified and nothing is
    /// overwritten, and a mismatch throws. Otherwise the copy is staged inside the job directory
    /// and moved to results under the lock, unless the job was removed in the meantime.
    /// </summary>
    public async Task PublishResultAsync(string id, string directory, CancellationToken token)
    {
        if (WasRemoved(id)) return;
        CyclesJob job = ReadJson<CyclesJob>(Path.Combine(JobDirectory(id), "request.json"));
        string destination = Path.Combine(JobDirectory(id), "results");
        if (Directory.Exists(destination))
        {
            RenderResult existing = ReadJson<RenderResult>(Path.Combine(destination, "result.json"));
            await VerifyAsync(destination, existing.Files, token);
            return;
        }
        // The staging name is fixed per job, so a leftover from an interrupted attempt is found
        // and deleted first.
        string staging = SafePath(Root, "jobs/" + ValidateId(id) + "/results.tmp." + id);
        if (Directory.Exists(staging)) DeleteGeneratedTree(InspectGeneratedTree(new DirectoryInfo(staging), token, _ => { }), token, _ => { });
        // Without RetainResultLayers only Final.png is copied; with it, every file in the render
        // directory is copied.
        var files = await CopyAndHashAsync(directory, staging, token, relative => relative == "Final.png" || job.RetainResultLayers);
        // Parsed as "no Final.png, or (layers retained and no manifest)". For example,
        // RetainResultLayers false with Final.png present passes even without a manifest.
        if (!files.ContainsKey("Final.png") || job.RetainResultLayers && !files.ContainsKey("Final.postprocess.json"))
            throw new InvalidDataException(job.RetainResultLayers ? "The completed render is missing its image or layer manifest." : "The completed render is missing its final PNG image.");
        WriteJson(Path.Combine(staging, "result.json"), new RenderResult("Final.png", files));
        token.ThrowIfCancellationRequested();
        using var _ = AcquireMutationLock(token);
        // A removal that arrived while copying wins: the staged results are deleted and nothing is
        // published.
        if (WasRemoved(id)) { if (Directory.Exists(staging)) DeleteGeneratedTree(InspectGeneratedTree(new DirectoryInfo(staging), token, _ => { }), token, _ => { }); return; }
        Directory.Move(staging, destination);
    }
    public async Task<string> DownloadResultAsync(string id, string destination, CancellationToken token)
    {
        string source = Path.Combine(JobDirectory(id), "results");
        RenderResult result = ReadJson<RenderResult>(Path.Combine(source, "result.json"));
        await CopyVerifiedAsync(source, destination, result.Files, token);
        // Resolved through SafePath, so an Image value from result.json cannot point outside the
        // destination.
        return SafePath(destination, result.Image);
    }

    public static void Validate(CyclesJob job)
    {
        ValidateId(job.Id);
        ValidateId(job.SceneId);
        if (job.BatchId is not null) ValidateId(job.BatchId);
        if (job.Version is not (1 or 2))
            throw new InvalidDataException($"Unsupported remote render protocol version {job.Version}; this worker supports versions 1 and 2. Install the matching complete render worker package.");
        if (job.TrialWatermark && job.Version < 2)
            throw new InvalidDataException("Trial renders require remote render protocol version 2; the request uses version 1. Resubmit from an updated application.");
        if (job.Engine is not ("CYCLES_DIRECT" or "LUXCORE_HEADLESS"))
            throw new InvalidDataException($"Unsupported remote render engine '{job.Engine}'; this worker supports CYCLES_DIRECT and LUXCORE_HEADLESS.");
        // The product is computed as long so that large sides cannot overflow int. For example,
        // 70000 × 70000 is 4.9 billion, which wraps as int but is correctly rejected as long.
        if (job.Width < 1 || job.Height < 1 || job.Width * (long)job.Height > 33_554_432 || job.Samples < 1 || job.Samples > 65_536)
            throw new InvalidDataException("Invalid render image size or sample count.");
        // The allowed devices depend on the engine. The percentile must be finite, which rejects
        // NaN and infinities before the 0 to 100 range check.
        if ((job.Engine == "CYCLES_DIRECT" && job.Device is not ("CPU" or "CUDA")) || (job.Engine == "LUXCORE_HEADLESS" && job.Device is not ("CPU" or "AUTO")) ||
            job.CapturePreset is not ("PngImage" or "Basic" or "Product" or "Production") || !Enum.IsDefined(job.Delivery) ||
            !double.IsFinite(job.HdriDiffusePercentile) || job.HdriDiffusePercentile is < 0 or > 100)
            throw new InvalidDataException("Unsupported render device, delivery mode, or capture settings.");
        if (job.Recipe == null || job.Files == null || job.SceneFiles == null)
            throw new InvalidDataException("Missing render recipe or file inventory.");
    }

    /// <summary>
    /// Frame files must be both listed and present on disk, while scene files are checked only in
    /// the SceneFiles inventory because the scene is stored separately. The recipe is deep-cloned,
    /// so ResolvePaths works on a copy and job.Recipe is left as submitted.
    /// </summary>
    private static void ValidateInputs(CyclesJob job, string directory)
    {
        string[] frameFiles = job.Engine == "LUXCORE_HEADLESS" ? ["luxcore.frame.json"] : ["view.xml", "transforms.json"];
        foreach (string file in frameFiles)
            if (!job.Files.ContainsKey(file) || !File.Exists(SafePath(directory, file))) throw new InvalidDataException("Missing frame file: " + file);
        string[] files = job.Engine == "LUXCORE_HEADLESS" ? ["luxcore.scene.json"] : ["scene.xml", "geometry.bin", "layers.bin", "capture_names.bin"];
        foreach (string file in files) if (!job.SceneFiles.ContainsKey(file)) throw new InvalidDataException("Missing reusable scene file: " + file);
        CyclesOutput.ResolvePaths((JsonObject)job.Recipe.DeepClone(), directory);
    }
    /// <summary>
    /// The "N" format accepts exactly 32 hex digits with no hyphens or braces, so a valid id never
    /// contains a separator or dot. The id is returned so calls can be chained.
    /// </summary>
    public static string ValidateId(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid render job/worker ID.");
        return id;
    }
    public static string SafePath(string root, string relative)
    {
        // Separators must be "/" only, with no drive colon and no empty, "." or ".." segments. For
        // example, "a//b" and "a/../b" are both rejected before any path is built.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains(':') || relative.Contains('\\') || Path.IsPathRooted(relative) ||
            relative.Split('/').Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("Invalid package path: " + relative);
        // The trailing separator stops the prefix test from accepting a sibling such as "/q2/x"
        // for root "/q".
        string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(full, relative));
        if (!path.StartsWith(full, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Package path escaped its directory.");
        // Walks from the target up to, but not including, the root, and rejects any existing
        // component that is a link. For root "/q" and path "/q/a/b" it checks "/q/a/b" and "/q/a",
        // then stops at "/q" because that is shorter than "/q/".
        for (string? check = path; check is not null && check.Length >= full.Length; check = Path.GetDirectoryName(check))
            if ((File.Exists(check) || Directory.Exists(check)) && (File.GetAttributes(check) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Render packages cannot contain symbolic links.");
        return path;
    }

    public static T ReadJson<T>(string path)
    {
        // The share flags let a concurrent WriteJson replace or delete the file while it is open
        // here.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        SharedQueueMetadata.PrepareRead(file, path);
        using var reader = new StreamReader(file);
        // A file holding the JSON literal null throws here instead of returning null.
        return JsonSerializer.Deserialize<T>(reader.ReadToEnd())
            ?? throw new InvalidDataException("Invalid JSON: " + path);
    }

    /// <summary>
    /// Existing CRLF pairs become LF first, so the second replace yields CRLF rather than CRCRLF; a
    /// trailing CRLF is appended as well.
    /// </summary>
    public static byte[] JsonBytes<T>(T value) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Json).Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n");
    /// <summary>
    /// The unique temporary file is flushed to disk and then moved over the target in one step, so
    /// a reader sees either the old content or the complete new content, never a partial write.
    /// </summary>
    public static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp." + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(JsonBytes(value)); stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Keys are "/"-separated paths relative to the source, compared ordinally. The optional filter
    /// receives that same relative path. Hashes are taken from the written copy, so the inventory
    /// describes what was written.
    /// </summary>
    public static async Task<Dictionary<string, RenderFile>> CopyAndHashAsync(string source, string destination, CancellationToken token, Func<string, bool>? include = null)
    {
        var files = new Dictionary<string, RenderFile>(StringComparer.Ordinal);
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            token.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(source, file).Replace('\\', '/');
            if (include?.Invoke(relative) == false) continue;
            string target = SafePath(destination, relative);
            // Also checked against the source root, which rejects a link inside the source tree.
            SafePath(source, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var input = File.OpenRead(file))
            await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await input.CopyToAsync(output, token);
            files.Add(relative, await FingerprintAsync(target, token));
        }
        return files;
    }
    /// <summary>
    /// Only inventory entries are copied, so extra source files are ignored. Existing destination
    /// files are overwritten, and a hash mismatch throws after the bad copy has been written.
    /// </summary>
    public static async Task CopyVerifiedAsync(string source, string destination, Dictionary<string, RenderFile> files, CancellationToken token)
    {
        Directory.CreateDirectory(destination);
        foreach ((string relative, RenderFile expected) in files)
        {
            token.ThrowIfCancellationRequested();
            string target = SafePath(destination, relative), path = SafePath(source, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var reader = File.OpenRead(path)) await using (var writer = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) await reader.CopyToAsync(writer, token);
            if (await FingerprintAsync(target, token) != expected) throw new InvalidDataException("Render file checksum failed: " + relative);
        }
    }
    /// <summary>
    /// Checks only the listed files; extra files under the root are not detected.
    /// </summary>
    public static async Task VerifyAsync(string root, Dictionary<string, RenderFile> files, CancellationToken token)
    {
        foreach ((string relative, RenderFile expected) in files)
            if (await FingerprintAsync(SafePath(root, relative), token) != expected) throw new InvalidDataException("Render file checksum failed: " + relative);
    }
    /// <summary>
    /// Returns the byte length and the uppercase hex SHA-256 digest, the same form that the
    /// inventories store.
    /// </summary>
    public static async Task<RenderFile> FingerprintAsync(string file, CancellationToken token)
    {
        await using var stream = File.OpenRead(file);
        long size = stream.Length;
        byte[] hash = await SHA256.HashDataAsync(stream, token);
        return new(size, Convert.ToHexString(hash));
    }
    /// <summary>
    /// Follows retry.json links from a job to its newest retry and returns the first job without
    /// one. For example, if A links to B and B has no link, B is returned after being checked
    /// against A. A repeated id, or more than 128 jobs in the chain, ends the loop and throws.
    /// </summary>
    public CyclesJob ReadLatestJob(string id)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal); CyclesJob? original = null;
        while (visited.Add(id) && visited.Count <= 128)
        {
            // Removal anywhere in the chain aborts the whole lookup.
            if (WasRemoved(id)) throw new OperationCanceledException("The render job was cleared from the shared queue.");
            string directory = JobDirectory(id);
            CyclesJob job = ReadJson<CyclesJob>(Path.Combine(directory, "request.json"));
            if (job.Id != id) throw new InvalidDataException("Job ID does not match its directory.");
            if (original is not null) ValidateRetry(original, job);
            string retry = Path.Combine(directory, "retry.json");
            if (!File.Exists(retry)) return job;
            original = job; id = ValidateId(ReadJson<string>(retry));
        }
        throw new InvalidDataException("Invalid render retry chain.");
    }
    /// <summary>
    /// A retry must point back to the previous job through RetryOf and match its batch, frame,
    /// scene, engine, size, samples, device and recipe.
    /// </summary>
    private static void ValidateRetry(CyclesJob original, CyclesJob retry)
    {
        if (retry.RetryOf != original.Id || retry.BatchId != original.BatchId || retry.Frame != original.Frame || retry.SceneId != original.SceneId ||
            retry.Engine != original.Engine || retry.Width != original.Width || retry.Height != original.Height || retry.Samples != original.Samples ||
            retry.Device != original.Device || !JsonNode.DeepEquals(retry.Recipe, original.Recipe))
            throw new InvalidDataException("Retry does not belong to the original render sample.");
    }
    /// <summary>
    /// A retry is allowed only from the newest job in the chain, and only when it has failed, been
    /// cancelled or been interrupted. Everything is rechecked under the lock before the staged
    /// retry is moved in and linked from retry.json. Staging is always removed at the end.
    /// </summary>
    public async Task<CyclesJob> RetryJobAsync(string id, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        CyclesJob original = ReadLatestJob(id);
        if (ReadStatus(original.Id).State is not (RenderJobState.Failed or RenderJobState.Cancelled or RenderJobState.Interrupted))
        {
            // Asking to retry an older job whose chain already holds a live retry returns that
            // retry instead of failing.
            if (original.Id != id) return original;
            throw new InvalidOperationException("Only failed, cancelled or interrupted jobs can be retried.");
        }
        Validate(original);
        // Serializing and deserializing makes a deep copy, so changing Id and RetryOf cannot
        // affect the original object.
        CyclesJob retry = JsonSerializer.Deserialize<CyclesJob>(JsonSerializer.Serialize(original, Json), Json)!;
        // The retry id is derived only from the original's id, so every process computes the same
        // id and concurrent retries converge on one job directory.
        retry.Id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(original.Id + ":render-retry-v1"))[..16]).ToString("N");
        retry.RetryOf = original.Id;
        string staging = SafePath(Root, "staging/" + Guid.NewGuid().ToString("N"));
        try
        {
            // Inputs are staged only when the retry does not exist yet; they are copied from the
            // original job's verified input.
            if (!Directory.Exists(JobDirectory(retry.Id)))
            {
                await CopyVerifiedAsync(Path.Combine(JobDirectory(original.Id), "input"), Path.Combine(staging, "input"), original.Files, token);
                ValidateInputs(retry, Path.Combine(staging, "input"));
                WriteJson(Path.Combine(staging, "request.json"), retry);
                WriteJson(Path.Combine(staging, "status.json"), new RenderStatus { Message = "Retry queued" });
            }
            using var _ = AcquireMutationLock(token);
            token.ThrowIfCancellationRequested();
            CyclesJob latest = ReadLatestJob(id);
            // Another process linked a newer retry while this one was staging, so that retry is
            // returned instead.
            if (latest.Id != original.Id) return latest;
            if (ReadStatus(original.Id).State is not (RenderJobState.Failed or RenderJobState.Cancelled or RenderJobState.Interrupted))
                throw new InvalidOperationException("The render is no longer eligible for retry.");
            if (WasRemoved(retry.Id) || !Directory.Exists(SafePath(Root, "scenes/" + original.SceneId)))
                throw new IOException("The retry or its scene was cleared from the queue.");
            // The retry directory can exist already, for example after an earlier attempt moved it
            // in but failed before writing retry.json. It is checked against the original and
            // reused.
            if (Directory.Exists(JobDirectory(retry.Id)))
            {
                retry = ReadJson<CyclesJob>(Path.Combine(JobDirectory(retry.Id), "request.json"));
                ValidateRetry(original, retry);
            }
            else Directory.Move(staging, JobDirectory(retry.Id));
            // Written even when the retry was reused, so the chain link exists after every
            // successful return.
            WriteJson(Path.Combine(JobDirectory(original.Id), "retry.json"), retry.Id);
            return retry;
        }
        finally { if (Directory.Exists(staging)) DeleteGeneratedDirectory(Root, "staging/" + Path.GetFileName(staging)); }
    }
}
