namespace Teltazo.Rendering;

/// <summary>
/// Checks a queue metadata file before it is parsed. The queue lives on a shared folder, where a
/// file can be visible before its content is; such a read is reported as an IOException, which the
/// readers already treat as "try again later".
/// </summary>
internal static class SharedQueueMetadata
{
    public static void PrepareRead(FileStream file, string path)
    {
        if (file.Length == 0) throw new IOException("Queue metadata is not readable yet: " + path);
    }
}
