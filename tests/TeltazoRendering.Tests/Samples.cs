/*
 * Test fixture that creates a temporary queue and publishes the SubmitRender example's scene
 * folder into it under a fresh scene id. It builds or submits 64×48, 8-sample CPU jobs against
 * that scene and the example's frame folder. The repository root is found once per process, by
 * walking up from the test binary to the first folder holding stubs. Dispose deletes the whole
 * temporary folder, queue included.
 */
using Teltazo.Rendering;

namespace Teltazo.Rendering.Tests;

/// <summary>A temporary queue holding the example's sample scene, and jobs for its sample frame.</summary>
public sealed class Samples : IDisposable
{
    public static readonly string Root = FindRoot();
    public static string Example(string folder) => Path.Combine(Root, "examples", "SubmitRender", folder);
    public string Folder { get; } = Directory.CreateTempSubdirectory("teltazo-").FullName;
    public RenderQueue Queue { get; }
    public string SceneId { get; } = Guid.NewGuid().ToString("N");
    public Dictionary<string, RenderFile> SceneFiles { get; }

    public Samples()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "queue"));
        Queue = new RenderQueue(Path.Combine(Folder, "queue"));
        Queue.Initialize();
        // Blocks on publication, since a constructor cannot await.
        SceneFiles = Queue.PublishSceneAsync(SceneId, Example("scene"), CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each call returns a new job that tests can change before submitting; all of them share the
    /// same SceneFiles dictionary.
    /// </summary>
    public CyclesJob Job() => new() { SceneId = SceneId, SceneFiles = SceneFiles, Width = 64, Height = 48, Samples = 8, Device = "CPU" };

    public async Task<CyclesJob> SubmitAsync(CyclesJob? job = null, string? frame = null)
    {
        job ??= Job();
        await Queue.SubmitAsync(job, frame ?? Example("frame"), CancellationToken.None);
        return job;
    }

    private static string FindRoot()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
            if (Directory.Exists(Path.Combine(directory.FullName, "stubs"))) return directory.FullName;
        throw new DirectoryNotFoundException("The checkout holding stubs/ was not found.");
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
