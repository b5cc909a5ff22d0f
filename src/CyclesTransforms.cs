/*
 * Immutable records that hold each object's matrix and opacity, grouped into a versioned frame.
 */
namespace Teltazo.Rendering;

public sealed record CyclesObjectTransform(int Mesh, string ObjectId, double[] Matrix, double Opacity = 1.0);

public sealed record CyclesFrameTransforms(int Version, CyclesObjectTransform[] Objects);
