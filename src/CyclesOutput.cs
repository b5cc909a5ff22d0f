using System.Text.Json;
using System.Text.Json.Nodes;

namespace Teltazo.Rendering;

/// <summary>
/// Turns a native render into the job's published files: recipe paths are resolved inside the
/// job's input folder, the postprocessor composes the PNG, and the Final.* files are collected.
/// </summary>
public static class CyclesOutput
{
    /// <summary>
    /// Every string property whose name ends in "Path", at any depth, is resolved through
    /// RenderQueue.SafePath, so a path that escapes the directory or crosses a link is refused.
    /// </summary>
    public static JsonObject ResolvePaths(JsonObject recipe, string directory)
    {
        foreach ((string name, JsonNode? value) in recipe.ToArray())
        {
            if (name.EndsWith("Path", StringComparison.Ordinal) && value is JsonValue text && text.TryGetValue(out string? relative))
                recipe[name] = RenderQueue.SafePath(directory, relative);
            else Resolve(value, directory);
        }
        return recipe;
    }

    private static void Resolve(JsonNode? node, string directory)
    {
        if (node is JsonObject child) ResolvePaths(child, directory);
        else if (node is JsonArray items) foreach (JsonNode? item in items) Resolve(item, directory);
    }

    /// <summary>
    /// Copies every Final.* file of the working folder into the result folder; a render without
    /// Final.png fails here rather than at publication.
    /// </summary>
    public static void CollectResult(string working, string result)
    {
        if (!File.Exists(Path.Combine(working, "Final.png")))
            throw new InvalidDataException("The render produced no final image (Final.png).");
        Directory.CreateDirectory(result);
        foreach (string file in Directory.EnumerateFiles(working, "Final.*"))
            File.Copy(file, Path.Combine(result, Path.GetFileName(file)), true);
    }

    /// <summary>
    /// Sends one request line to the postprocessor and returns the written PNG. Without a pool a
    /// one-worker pool on the runtime serves this request alone.
    /// </summary>
    public static async Task<string> ComposeAsync(string runtime, string working, CyclesJob job, CyclesImage image, bool preview = false, CancellationToken token = default, CyclesCompositorPool? compositors = null)
    {
        string output = Path.Combine(working, preview ? "Preview.png" : "Final.png");
        string request = JsonSerializer.Serialize(new
        {
            Input = image.Path,
            Output = output,
            Preview = preview,
            job.TrialWatermark,
            job.CapturePreset,
            job.HdriDiffusePercentile,
            job.Recipe
        });
        if (compositors is not null) await compositors.RunAsync(request, token);
        else
        {
            await using var pool = new CyclesCompositorPool(runtime, 1);
            await pool.RunAsync(request, token);
        }
        return output;
    }
}
