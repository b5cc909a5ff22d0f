/*
 * Keeps the discovery's in-memory view of claimable jobs current by scanning the queue's jobs
 * folder. Each GUID-named directory is checked for removal, for a claim file and for its status,
 * and anything not Queued is settled for good. A queued job's request is read and validated only
 * the first time. The job is then filed under ready or pending, depending on whether the queue has
 * released it. The pending, ready, settled and rejected collections are touched here only under
 * the sync lock, while file reads happen outside it. At the end, entries whose directory
 * disappeared are dropped and the scan's duration and read count are recorded.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Teltazo.Rendering;

public sealed partial class RenderJobDiscovery
{
    /// <summary>
    /// One scan of the queue's jobs folder. Requests are read once per id; jobs that are removed,
    /// claimed or no longer queued are settled and never read again.
    /// </summary>
    private void Refresh(CancellationToken token)
    {
        var timer = Stopwatch.StartNew();
        int reads = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string jobs = Path.Combine(queue.Root, "jobs");
        foreach (string directory in Directory.Exists(jobs) ? Directory.EnumerateDirectories(jobs) : [])
        {
            token.ThrowIfCancellationRequested();
            string id = Path.GetFileName(directory);
            // Directories whose name is not a 32-digit hex GUID are ignored and never added to
            // seen.
            if (!Guid.TryParseExact(id, "N", out _)) continue;
            seen.Add(id);
            CyclesJob? job;
            lock (sync)
            {
                // Settled and rejected ids are final, so no file is read for them again.
                if (settled.Contains(id) || rejected.ContainsKey(id)) continue;
                // A job read in an earlier scan is reused from pending or ready, so its
                // request.json is not parsed again.
                if (!pending.TryGetValue(id, out job)) ready.TryGetValue(id, out job);
            }
            RenderStatus? status;
            try
            {
                // Removed or claimed jobs get a null status, which the check below treats as not
                // queued; only an actual status read counts toward reads.
                if (queue.WasRemoved(id) || File.Exists(Path.Combine(directory, "claim.json"))) status = null;
                else { reads++; status = readStatus(Path.Combine(directory, "status.json")); }
            }
            // A status that cannot be read yet is tried again on the next scan.
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { continue; }
            // Any state other than Queued, including null, settles the job.
            if (status?.State != RenderJobState.Queued)
            {
                Settle(id);
                continue;
            }
            if (job is null)
            {
                try
                {
                    reads++;
                    job = RenderQueue.ReadJson<CyclesJob>(Path.Combine(directory, "request.json"));
                    RenderQueue.Validate(job);
                    // A request copied into another job's directory is rejected rather than served
                    // under the wrong id.
                    if (job.Id != id) throw new InvalidDataException("Job ID does not match its directory.");
                }
                catch (Exception e) when (e is InvalidDataException or JsonException or ArgumentException)
                {
                    Reject(id, "Invalid render request: " + e.Message);
                    continue;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                // SupportsJob, when set, decides alone; otherwise only CYCLES_DIRECT jobs on one
                // of the worker's devices are accepted. A rejection is logged once, since rejected
                // ids are skipped on later scans.
                if (!(SupportsJob?.Invoke(job) ?? job.Engine == "CYCLES_DIRECT" && devices.Contains(job.Device)))
                {
                    Reject(id, $"Unsupported engine or device ({job.Engine} on {job.Device}).");
                    continue;
                }
            }
            // Released jobs go to ready, the rest to pending; the remove-then-assign pair keeps
            // each id in at most one of the two, even when its release state changes between
            // scans.
            bool released = queue.IsReleased(job);
            lock (sync)
            {
                // A reservation may have settled the job while this scan read it.
                if (settled.Contains(id)) continue;
                (released ? pending : ready).Remove(id);
                (released ? ready : pending)[id] = job;
            }
        }
        lock (sync)
        {
            // A job whose directory vanished since the last scan is dropped from both maps;
            // ToArray copies the keys before the maps change.
            foreach (string gone in pending.Keys.Concat(ready.Keys).Where(id => !seen.Contains(id)).ToArray())
            {
                pending.Remove(gone);
                ready.Remove(gone);
            }
            updated = DateTimeOffset.UtcNow;
            scanSeconds = timer.Elapsed.TotalSeconds;
            // Counts the status and request files read during this scan.
            metadataReads = reads;
        }
    }

    private void Settle(string id)
    {
        lock (sync)
        {
            pending.Remove(id);
            ready.Remove(id);
            // The id stays in settled, so later scans skip it even if its status reads Queued
            // again.
            settled.Add(id);
        }
    }

    private void Reject(string id, string reason)
    {
        lock (sync) rejected[id] = reason;
        Log?.Invoke("Job " + id + " is not claimable here: " + reason);
    }
}
