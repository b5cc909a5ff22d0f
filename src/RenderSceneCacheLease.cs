/*
 * Reference-counted leases mark a scene cache directory as in use, and TryRetire runs a caller's
 * retire action only while no lease is held. One static lock guards the shared count table, so
 * acquiring, releasing and retiring cannot interleave.
 */
using System.IO;

namespace Teltazo.Rendering;

internal sealed class RenderSceneCacheLease : IDisposable
{
    private static readonly object gate = new();
    private static readonly Dictionary<string, int> owners = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    private readonly string directory;
    private bool disposed;

    private RenderSceneCacheLease(string directory) => this.directory = directory;

    internal static RenderSceneCacheLease Acquire(string directory)
    {
        // The full path without a trailing separator lets "scene" and "scene/" share one count.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        lock (gate)
        {
            if (!Directory.Exists(normalized))
                throw new DirectoryNotFoundException("The retained renderer scene is unavailable: " + normalized);
            owners.TryGetValue(normalized, out var count);
            owners[normalized] = count + 1;
            return new(normalized);
        }
    }

    internal static bool TryRetire(string directory, Action retire)
    {
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        lock (gate)
        {
            if (owners.ContainsKey(normalized)) return false;
            retire();
            return true;
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // For example, two Acquire calls give a count of 2; one Dispose leaves 1, the second
            // removes the key, and only then can TryRetire run retire. The flag keeps a repeated
            // Dispose from releasing twice.
            if (disposed) return;
            disposed = true;
            var count = owners[directory];
            if (count == 1) owners.Remove(directory);
            else owners[directory] = count - 1;
        }
    }
}
