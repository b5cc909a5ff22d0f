/*
 * Finishes a staged frame from its spool folder. Unless outcome.json already exists, it reads the
 * rendered.json checkpoint and composes the final image through the staged executor. It then
 * copies the Final.* files to result and saves a Completed, Failed, Cancelled or Interrupted
 * outcome. Publication follows whether or not composition ran here, so a spool whose outcome was
 * saved earlier is only published.
 */
namespace Teltazo.Rendering;

public sealed partial class RenderWorkerEngine
{
    /// <summary>
    /// Composes a staged frame from its rendered.json checkpoint, unless the spool already holds an
    /// outcome, then publishes the outcome under the finishing queue's publication lease.
    /// </summary>
    private async Task FinishStagedAsync(string spool, CancellationToken token)
    {
        var job = RenderQueue.ReadJson<CyclesJob>(Path.Combine(spool, "job.json"));
        // An existing outcome means composition already ended, so a repeated call does not compose
        // twice.
        if (!File.Exists(Path.Combine(spool, "outcome.json")))
        {
            await using var monitor = new JobMonitor(this, job, token, "Composing final image", 93);
            try
            {
                monitor.ThrowIfCancelled();
                var checkpoint = RenderQueue.ReadJson<RenderedCheckpoint>(Path.Combine(spool, "rendered.json"));
                string working = Path.Combine(spool, "working");
                // The checkpoint's file name is resolved inside working through SafePath, so it
                // cannot point the postprocessor outside that folder.
                await ((IStagedRenderJobExecutor)executor).ComposeAsync(job, working,
                    new CyclesImage(RenderQueue.SafePath(working, checkpoint.File), checkpoint.Samples), monitor.Token);
                monitor.ThrowIfCancelled();
                CyclesOutput.CollectResult(working, Path.Combine(spool, "result"));
                await SaveOutcomeAsync(spool, job, new RenderStatus {
                    State = RenderJobState.Completed, Worker = worker, Percent = 100,
                    Samples = checkpoint.Samples, Message = "Complete"
                });
            }
            catch (OperationCanceledException)
            {
                // A cancelled outer token means the worker is stopping, which is recorded as
                // Interrupted with a retry hint; any other cancellation is recorded as Cancelled.
                await SaveOutcomeAsync(spool, job, new RenderStatus {
                    State = token.IsCancellationRequested ? RenderJobState.Interrupted : RenderJobState.Cancelled,
                    Worker = worker,
                    Message = token.IsCancellationRequested
                        ? "Worker stopped during finishing; retry explicitly"
                        : "Cancelled"
                });
            }
            catch (Exception exception)
            {
                // Any other failure, such as an unreadable checkpoint or a missing Final.png, ends
                // as Failed with the exception's message.
                await SaveOutcomeAsync(spool, job, new RenderStatus {
                    State = RenderJobState.Failed, Worker = worker, Message = exception.Message
                });
            }
        }
        // Publishing waits for the finishing queue's publication lease, which is held until the
        // method returns; the null-forgiving operator assumes PostprocessQueue is set.
        using var publication = await PostprocessQueue!.EnterPublicationAsync(token);
        await PublishOutcomeAsync(spool, token, ownActiveJob: false);
    }
}
