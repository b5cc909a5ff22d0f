/*
 * Starts the built worker as a separate dotnet process, passing the queue root, a cache folder and
 * the stub Cycles and runtime paths. It waits up to a minute for a submitted job to complete and
 * checks that the worker registered itself in Automatic scheduling mode. It then sends SIGTERM and
 * expects a clean exit.
 */
using System.Diagnostics;
using Teltazo.Rendering;
using Xunit;

namespace Teltazo.Rendering.Tests;

public sealed class WorkerProgramTests
{
    [Fact]
    public async Task StartedWorkerRendersASubmittedJobAndStopsOnSigterm()
    {
        using var samples = new Samples();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "TeltazoRendering.dll"), samples.Queue.Root, Path.Combine(samples.Folder, "cache"),
                     Path.Combine(Samples.Root, "stubs", "cycles", "cycles"), Path.Combine(Samples.Root, "stubs", "runtime") })
            start.ArgumentList.Add(argument);
        using var worker = Process.Start(start)!;
        // Reading starts at once so the redirected pipe keeps draining while the test polls; the
        // task ends only when the process closes its output.
        var output = worker.StandardOutput.ReadToEndAsync();
        try
        {
            var job = await samples.SubmitAsync();
            var clock = Stopwatch.StartNew();
            while (samples.Queue.ReadStatus(job.Id).State != RenderJobState.Completed && clock.Elapsed < TimeSpan.FromMinutes(1))
                await Task.Delay(250);
            Assert.Equal(RenderJobState.Completed, samples.Queue.ReadStatus(job.Id).State);
            string id = File.ReadAllText(Path.Combine(samples.Folder, "cache", "worker-id"));
            Assert.Contains(samples.Queue.ReadWorkers(), info => info.Id == id && info.SchedulingMode == "Automatic");

            // A TERM signal, not Kill, lets the worker's own shutdown run, which the zero exit
            // code and the "Worker stopped." line confirm.
            Process.Start("kill", ["-TERM", worker.Id.ToString()])!.WaitForExit();
            await worker.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            Assert.Equal(0, worker.ExitCode);
            Assert.Contains("Worker stopped.", await output);
        }
        finally
        {
            // Kills the whole process tree if an assertion threw before the worker exited.
            if (!worker.HasExited) worker.Kill(true);
        }
    }
}
