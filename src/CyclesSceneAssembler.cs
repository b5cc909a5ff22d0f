/*
 * Builds a per-frame Cycles render directory by merging a shared scene directory with a frame
 * directory. Assemble copies the auxiliary files, replaces the scene's camera with the frame's,
 * then streams geometry.bin and bakes each object's affine matrix into its positions and normals.
 * Under transform version 2 it also drops zero-opacity meshes and renumbers the remaining "m"
 * shaders without gaps. The ordered list of retained original mesh indices then drives the helpers
 * that rewrite capture names, topology layers and volume clippers, so their per-mesh records match
 * the new numbering. Inconsistent input throws, mostly as InvalidDataException.
 */
using System.Globalization;
using System.Numerics;
using System.Xml;
using System.Xml.Linq;

namespace Teltazo.Rendering;

public static class CyclesSceneAssembler
{
    /// <summary>
    /// The scene directory must hold scene.xml and geometry.bin, and the frame directory must hold
    /// view.xml and transforms.json. The frame also needs volume-clipper-frame.bin whenever the
    /// scene has volume-clippers.bin. Existing files in the working directory are overwritten.
    /// </summary>
    public static void Assemble(string sceneDirectory, string frameDirectory, string workingDirectory, CancellationToken token)
    {
        Directory.CreateDirectory(workingDirectory);
        foreach (string file in Directory.EnumerateFiles(sceneDirectory))
        {
            string name = Path.GetFileName(file);
            // geometry.bin and scene.xml are regenerated below; other files are copied as they
            // are, and the rewrite helpers later replace their own copies by creating the file
            // anew.
            if (name is not "geometry.bin" and not "scene.xml") File.Copy(file, Path.Combine(workingDirectory, name), true);
        }

        XDocument scene = ReadXml(Path.Combine(sceneDirectory, "scene.xml"));
        XDocument frame = ReadXml(Path.Combine(frameDirectory, "view.xml"));
        // The view root may have only one child element, because SingleOrDefault throws when there
        // are several.
        XElement? camera = frame.Root?.Elements().SingleOrDefault();
        // That child is either the camera itself or a transform wrapping it, and the whole view
        // must contain exactly one camera.
        if (scene.Root?.Name != "cycles" || frame.Root?.Name != "cycles" || camera is null || frame.Descendants("camera").Count() != 1 || camera.Name != "camera" && camera.Name != "transform")
            throw new InvalidDataException("Invalid separated Cycles scene or view.");
        // Every filename reference except Diffuse.exr must exist after being resolved against the
        // scene directory by RenderQueue.SafePath.
        foreach (XAttribute filename in scene.Descendants().Attributes("filename"))
            if (filename.Value != "Diffuse.exr" && !File.Exists(RenderQueue.SafePath(sceneDirectory, filename.Value))) throw new InvalidDataException("Missing scene asset: " + filename.Value);
        // Every top-level element containing a camera at any depth is removed, so the copy of the
        // frame's camera, inserted first, is the only one.
        scene.Root!.Elements().Where(e => e.DescendantsAndSelf("camera").Any()).Remove();
        scene.Root.AddFirst(new XElement(camera));

        CyclesFrameTransforms transforms = RenderQueue.ReadJson<CyclesFrameTransforms>(Path.Combine(frameDirectory, "transforms.json"));
        if (transforms.Version is not (1 or 2)) throw new InvalidDataException("Unsupported object transform format; update the render worker.");
        using var input = new BinaryReader(File.OpenRead(Path.Combine(sceneDirectory, "geometry.bin")));
        using var output = new BinaryWriter(File.Create(Path.Combine(workingDirectory, "geometry.bin")));
        // BinaryReader reads little-endian, so the header is three little-endian uint32 values,
        // and the mesh count must equal the number of transform objects.
        uint magic = input.ReadUInt32(), version = input.ReadUInt32(), count = input.ReadUInt32();
        if (magic != 0x4D435056 || version != 1 || count > 100000 || transforms.Objects.Length != count) throw new InvalidDataException("Invalid mesh/transform inventory.");
        // The original count is written as a placeholder and replaced at offset 8 once the number
        // of retained meshes is known.
        output.Write(magic); output.Write(version); output.Write(count);
        // ToDictionary throws on a duplicate Mesh key; together with the count check and the
        // lookup for every i, each index from 0 to count-1 must appear exactly once.
        Dictionary<int, CyclesObjectTransform> objects = transforms.Objects.ToDictionary(x => x.Mesh);
        List<int> retained = [];
        // Shaders are looked up by their original names, and nameless shaders share the key "", so
        // a duplicate name throws. Renaming the elements later does not change these keys.
        Dictionary<string, XElement> shaders = scene.Root.Elements("shader").ToDictionary(s => (string?)s.Attribute("name") ?? "");
        for (int i = 0; i < count; i++)
        {
            token.ThrowIfCancellationRequested();
            if (!objects.TryGetValue(i, out CyclesObjectTransform? transform) || transform.Matrix.Length != 16 || transform.Matrix.Any(x => !double.IsFinite(x)))
                throw new InvalidDataException("Missing or invalid object transform.");
            if (!double.IsFinite(transform.Opacity) || transform.Opacity is < 0 or > 1) throw new InvalidDataException("Object opacity must be between zero and one.");
            double[] m = transform.Matrix;
            // The matrix follows the System.Numerics row-vector layout (p' = p·M), with
            // translation in elements 12 to 14 and the last column fixed at 0, 0, 0, 1.
            if (m[3] != 0 || m[7] != 0 || m[11] != 0 || m[15] != 1) throw new InvalidDataException("Object transforms must be affine.");
            uint vertices = input.ReadUInt32(), triangles = input.ReadUInt32(), flags = input.ReadUInt32();
            // Per vertex this is 12 bytes of position, plus 12 bytes if flag bit 0 is set and 8 if
            // bit 1 is set, plus 12 bytes per triangle. For example, 100 vertices with flags 3 and
            // 50 triangles gives 100·32 + 600 = 3800 bytes.
            long payload = checked((long)vertices * (12 + ((flags & 1) == 0 ? 0 : 12) + ((flags & 2) == 0 ? 0 : 8)) + triangles * 12L);
            // The length is checked against the bytes remaining, so a truncated file fails before
            // any of the mesh is written.
            if (vertices == 0 || triangles == 0 || vertices > 20000000 || triangles > 20000000 || flags > 3 || payload > input.BaseStream.Length - input.BaseStream.Position)
                throw new InvalidDataException("Invalid mesh data length.");
            if (!shaders.TryGetValue("m" + i, out XElement? shader)) throw new InvalidDataException("Missing mesh material.");
            // A dropped mesh skips its payload, loses its shader and is left out of retained, so
            // none of its data reaches the output.
            if (transforms.Version == 2 && transform.Opacity == 0)
            {
                input.BaseStream.Seek(payload, SeekOrigin.Current);
                shader.Remove();
                continue;
            }
            // The new index is the number retained so far. If meshes 0, 1 and 2 come in and 1 is
            // dropped, m2 is renamed m1.
            shader.SetAttributeValue("name", "m" + retained.Count);
            if (transforms.Version == 2) ApplyOpacity(shader, transform.Opacity);
            retained.Add(i);

            // Only the 3×3 linear part is kept; it is used for the normal matrix and the
            // determinant.
            Matrix4x4 forward = new((float)m[0], (float)m[1], (float)m[2], 0f, (float)m[4], (float)m[5], (float)m[6], 0f, (float)m[8], (float)m[9], (float)m[10], 0f, 0f, 0f, 0f, 1f);
            if (!Matrix4x4.Invert(forward, out Matrix4x4 inverse)) throw new InvalidDataException("Singular object transform.");
            // The inverse transpose keeps normals perpendicular to surfaces under non-uniform
            // scale, and TransformNormal ignores translation.
            Matrix4x4 normalTransform = Matrix4x4.Transpose(inverse);
            output.Write(vertices); output.Write(triangles); output.Write(flags);
            for (uint v = 0; v < vertices; v++)
            {
                // Positions are transformed in double from float input, and WriteFloat narrows
                // them back to float.
                double x = input.ReadSingle(), y = input.ReadSingle(), z = input.ReadSingle();
                WriteFloat(output, x * m[0] + y * m[4] + z * m[8] + m[12]);
                WriteFloat(output, x * m[1] + y * m[5] + z * m[9] + m[13]);
                WriteFloat(output, x * m[2] + y * m[6] + z * m[10] + m[14]);
            }
            if ((flags & 1) != 0) for (uint v = 0; v < vertices; v++)
            {
                // A zero-length normal normalizes to NaN, which WriteFloat rejects.
                Vector3 normal = Vector3.Normalize(Vector3.TransformNormal(new Vector3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle()), normalTransform));
                WriteFloat(output, normal.X); WriteFloat(output, normal.Y); WriteFloat(output, normal.Z);
            }
            // This second per-vertex stream holds two floats per vertex and is copied unchanged
            // except for the finiteness check.
            if ((flags & 2) != 0) for (uint v = 0; v < vertices * 2; v++) WriteFloat(output, input.ReadSingle());
            // A negative determinant mirrors the mesh, so swapping corners 1 and 2 keeps the
            // winding consistent. With scale (-1, 1, 1), triangle (0, 1, 2) is written as (0, 2,
            // 1).
            bool reverseWinding = forward.GetDeterminant() < 0;
            for (uint t = 0; t < triangles; t++)
            {
                int corner0 = input.ReadInt32(), corner1 = input.ReadInt32(), corner2 = input.ReadInt32();
                // Each corner must lie within [0, vertices) of its own mesh.
                if (corner0 < 0 || corner1 < 0 || corner2 < 0 || corner0 >= vertices || corner1 >= vertices || corner2 >= vertices) throw new InvalidDataException("Invalid triangle index.");
                output.Write(corner0);
                output.Write(reverseWinding ? corner2 : corner1);
                output.Write(reverseWinding ? corner1 : corner2);
            }
        }
        // The input must be consumed exactly, so any trailing bytes are rejected.
        if (input.BaseStream.Position != input.BaseStream.Length) throw new InvalidDataException("Unexpected data after geometry.");
        // Offset 8 follows the magic and version fields, and that is where the retained mesh count
        // goes.
        output.BaseStream.Position = 8; output.Write(retained.Count);
        var settings = new XmlWriterSettings { Indent = true, NewLineChars = "\r\n" };
        using (var writer = XmlWriter.Create(Path.Combine(workingDirectory, "scene.xml"), settings)) scene.Save(writer);
        // The helpers run after the geometry loop so that retained is final. Each reads the
        // original file from the scene directory.
        RewriteCaptureNames(sceneDirectory, workingDirectory, (int)count, retained);
        RewriteTopologyLayers(sceneDirectory, workingDirectory, (int)count, retained);
        RewriteClippers(sceneDirectory, frameDirectory, workingDirectory, retained);
        // With nothing retained, the copied layers.bin has its 32-bit field at byte offset 8
        // overwritten with zero and is otherwise left unchanged.
        if (retained.Count == 0 && File.Exists(Path.Combine(workingDirectory, "layers.bin")))
        {
            using var layers = new BinaryWriter(File.Open(Path.Combine(workingDirectory, "layers.bin"), FileMode.Open, FileAccess.Write));
            layers.BaseStream.Position = 8; layers.Write(0u);
        }
    }


    /// <summary>
    /// The input is a header with a count equal to the mesh count, then one uint32 kind per mesh in
    /// the range 0 to 2. The output keeps only the retained kinds, in their new order; kinds [2, 0,
    /// 1] with retained [0, 2] become [2, 1].
    /// </summary>
    private static void RewriteTopologyLayers(string sceneDirectory, string workingDirectory, int count, List<int> retained)
    {
        string source = Path.Combine(sceneDirectory, "topology-layers.bin");
        if (!File.Exists(source)) return;
        using var input = new BinaryReader(File.OpenRead(source));
        if (input.ReadUInt32() != 0x4C545056 || input.ReadUInt32() != 1 || input.ReadUInt32() != count) throw new InvalidDataException("Invalid shaded topology layer inventory.");
        uint[] kinds = new uint[count];
        for (int i = 0; i < count; i++) { kinds[i] = input.ReadUInt32(); if (kinds[i] > 2) throw new InvalidDataException("Invalid shaded topology layer kind."); }
        if (input.BaseStream.Position != input.BaseStream.Length) throw new InvalidDataException("Trailing topology layer data.");
        using var output = new BinaryWriter(File.Create(Path.Combine(workingDirectory, "topology-layers.bin")));
        output.Write(0x4C545056u); output.Write(1u); output.Write(retained.Count);
        foreach (int old in retained) output.Write(kinds[old]);
    }
    /// <summary>
    /// The first call splices a transparent BSDF and a mix named object_opacity in front of the
    /// surface output. Later calls find that mix and only update fac, so an opacity of 1 keeps the
    /// original closure and 0 gives full transparency.
    /// </summary>
    private static void ApplyOpacity(XElement shader, double opacity)
    {
        XElement? mix = shader.Elements("mix_closure").FirstOrDefault(n => (string?)n.Attribute("name") == "object_opacity");
        if (mix is null)
        {
            // The shader must have exactly one connection to "output surface".
            XElement output = shader.Elements("connect").SingleOrDefault(n => (string?)n.Attribute("to") == "output surface") ?? throw new InvalidDataException("Missing material surface output.");
            string source = (string?)output.Attribute("from") ?? throw new InvalidDataException("Missing material source.");
            // The same connect element is detached, retargeted to the mix, and appended after the
            // new nodes.
            output.Remove();
            output.SetAttributeValue("from", "object_opacity closure");
            mix = new XElement("mix_closure", new XAttribute("name", "object_opacity"));
            shader.Add(new XElement("transparent_bsdf", new XAttribute("name", "object_transparent"), new XAttribute("color", "1 1 1")), mix,
                new XElement("connect", new XAttribute("from", "object_transparent BSDF"), new XAttribute("to", "object_opacity closure1")),
                new XElement("connect", new XAttribute("from", source), new XAttribute("to", "object_opacity closure2")), output);
        }
        // The "R" format with the invariant culture round-trips the double and always writes a
        // period as the decimal separator.
        mix.SetAttributeValue("fac", opacity.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The file holds an int32 mesh count, then two length-prefixed byte strings per mesh. Because
    /// retained is in ascending order, copying the kept meshes in original order matches their new
    /// indices.
    /// </summary>
    private static void RewriteCaptureNames(string sceneDirectory, string workingDirectory, int count, List<int> retained)
    {
        string source = Path.Combine(sceneDirectory, "capture_names.bin");
        if (!File.Exists(source)) return;
        using var input = new BinaryReader(File.OpenRead(source));
        using var output = new BinaryWriter(File.Create(Path.Combine(workingDirectory, "capture_names.bin")));
        if (input.ReadInt32() != count) throw new InvalidDataException("Invalid capture-name inventory.");
        output.Write(retained.Count);
        HashSet<int> keep = retained.ToHashSet();
        for (int index = 0; index < count; index++) for (int family = 0; family < 2; family++)
        {
            int length = input.ReadInt32();
            // A length must be between 0 and 1 MiB and must fit in the bytes remaining.
            if (length is < 0 or > 1048576 || length > input.BaseStream.Length - input.BaseStream.Position) throw new InvalidDataException("Invalid capture name.");
            byte[] data = input.ReadBytes(length);
            if (keep.Contains(index)) { output.Write(length); output.Write(data); }
        }
    }

    /// <summary>
    /// Grids come only from the shared file, and clipper programs come only from the frame file;
    /// both files use the same magic and version 1.
    /// </summary>
    private static void RewriteClippers(string sceneDirectory, string frameDirectory, string workingDirectory, List<int> retained)
    {
        string sharedPath = Path.Combine(sceneDirectory, "volume-clippers.bin");
        if (!File.Exists(sharedPath)) return;
        using var shared = new BinaryReader(File.OpenRead(sharedPath));
        using var frame = new BinaryReader(File.OpenRead(Path.Combine(frameDirectory, "volume-clipper-frame.bin")));
        using var output = new BinaryWriter(File.Create(Path.Combine(workingDirectory, "volume-clippers.bin")));
        if (shared.ReadUInt32() != 0x43565056 || shared.ReadUInt32() != 1 || frame.ReadUInt32() != 0x43565056 || frame.ReadUInt32() != 1)
            throw new InvalidDataException("Unsupported volume clipper packet.");
        output.Write(0x43565056u); output.Write(1u);
        uint gridCount = shared.ReadUInt32();
        // The frame's own grid-count field must be zero.
        if (gridCount > 256 || frame.ReadUInt32() != 0) throw new InvalidDataException("Invalid shared clipper grids.");
        output.Write(gridCount);
        for (uint grid = 0; grid < gridCount; grid++)
        {
            uint resolution = shared.ReadUInt32();
            if (resolution != 65) throw new InvalidDataException("Invalid clipper grid resolution.");
            output.Write(resolution);
            // Each grid is 65³ four-byte values, which is 1,098,500 bytes.
            output.Write(ReadClipperBytes(shared, checked((int)(resolution * resolution * resolution) * 4)));
        }
        uint programCount = frame.ReadUInt32();
        if (programCount > 100000) throw new InvalidDataException("Invalid clipper program count.");
        // The program count is written as a placeholder and filled in at the end with the number
        // of programs kept.
        long countPosition = output.BaseStream.Position; output.Write(0);
        int written = 0;
        // This maps each original mesh index to its new index.
        Dictionary<int, int> selected = retained.Select((old, index) => (old, index)).ToDictionary(x => x.old, x => x.index);
        HashSet<int> seen = [];
        for (uint program = 0; program < programCount; program++)
        {
            uint nameLength = frame.ReadUInt32();
            if (nameLength > 512) throw new InvalidDataException("Invalid clipper target.");
            string name = System.Text.Encoding.UTF8.GetString(ReadClipperBytes(frame, (int)nameLength));
            // The target must be "m" followed by an integer, and each target may appear only once.
            if (!name.StartsWith('m') || !int.TryParse(name.AsSpan(1), out int target) || !seen.Add(target)) throw new InvalidDataException("Invalid clipper shader target.");
            uint radius = frame.ReadUInt32(), spheres = frame.ReadUInt32();
            // A program of radius r carries r·20 payload bytes, with spheres below r; r = 10 gives
            // 200 bytes.
            if (radius == 0 || radius > 100000 || spheres >= radius) throw new InvalidDataException("Invalid clipper program.");
            // The payload is read even for programs that are dropped, so the stream stays aligned
            // on the next program.
            byte[] payload = ReadClipperBytes(frame, checked((int)radius * 20));
            // Programs whose target mesh was not retained are dropped.
            if (!selected.TryGetValue(target, out int newIndex)) continue;
            byte[] newName = System.Text.Encoding.UTF8.GetBytes("m" + newIndex);
            output.Write(newName.Length); output.Write(newName); output.Write(radius); output.Write(spheres); output.Write(payload); written++;
        }
        if (frame.BaseStream.Position != frame.BaseStream.Length) throw new InvalidDataException("Trailing clipper frame data.");
        output.BaseStream.Position = countPosition; output.Write(written);
    }

    /// <summary>
    /// ReadBytes returns fewer bytes at the end of the stream, and a short read is turned into an
    /// exception here.
    /// </summary>
    private static byte[] ReadClipperBytes(BinaryReader reader, int count)
    {
        byte[] data = reader.ReadBytes(count);
        if (data.Length != count) throw new EndOfStreamException("Truncated volume clipper packet.");
        return data;
    }
    private static XDocument ReadXml(string file)
    {
        // With DTDs prohibited and no resolver, a document containing a DTD fails to load and no
        // external resource is fetched.
        using var reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(reader);
    }

    private static void WriteFloat(BinaryWriter writer, double value)
    {
        // The check is made after narrowing, so a finite double beyond float range becomes
        // infinity and is rejected.
        if (!float.IsFinite((float)value)) throw new InvalidDataException("Nonfinite geometry or transform.");
        writer.Write((float)value);
    }
}
