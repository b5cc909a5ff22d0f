/*
 * Submits a sample render and follows it to the end. The scene folder beside the executable is
 * published under a fresh id, and a 64×48 CPU job that references it is submitted with the frame
 * folder. The job's status is then polled every half second, and a completed render is downloaded.
 * Exit code 2 means bad arguments, 1 a render that ended in any state other than Completed, and 0
 * success.
 */
using Teltazo.Rendering;

namespace SubmitRender;

/// <summary>
/// What a producer does: publishes the sample scene, submits a render of the sample frame, follows
/// its status and downloads the finished image.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Usage: SubmitRender <queue folder> <download folder>");
            return 2;
        }
        var queue = new RenderQueue(Path.GetFullPath(args[0]));
        queue.Initialize();
        // A 32-digit hex id without dashes (format N); the job refers to the scene through it as
        // SceneId.
        string sceneId = Guid.NewGuid().ToString("N");
        var sceneFiles = await queue.PublishSceneAsync(sceneId, Path.Combine(AppContext.BaseDirectory, "scene"), CancellationToken.None);
        var job = new CyclesJob { Name = "Sample triangle", SceneId = sceneId, SceneFiles = sceneFiles, Width = 64, Height = 48, Samples = 16, Device = "CPU" };
        await queue.SubmitAsync(job, Path.Combine(AppContext.BaseDirectory, "frame"), CancellationToken.None);
        Console.WriteLine("Submitted " + job.Id);

        string? shown = null;
        RenderStatus status;
        while (true)
        {
            status = queue.ReadStatus(job.Id);
            string line = $"{status.State} {status.Percent}% {status.Message}";
            // A line is printed only when state, percent or message changed since the last print,
            // so polling every 500 ms does not repeat identical lines.
            if (line != shown) Console.WriteLine(shown = line);
            // These four states end the wait; Queued, Rendering and Publishing keep polling.
            if (status.State is RenderJobState.Completed or RenderJobState.Failed or RenderJobState.Cancelled or RenderJobState.Interrupted) break;
            await Task.Delay(500);
        }
        if (status.State != RenderJobState.Completed)
        {
            Console.Error.WriteLine("The render did not complete: " + status.Message);
            return 1;
        }
        Console.WriteLine(await queue.DownloadResultAsync(job.Id, Path.GetFullPath(args[1]), CancellationToken.None));
        return 0;
    }
}
