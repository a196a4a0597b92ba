using MathNet.Spatial.Euclidean;

namespace Chonk.Diff;

/// <summary>
/// A pair of objects, A in the other file and B in the open model, and the transform that maps A's
/// geometry onto B's.
/// </summary>
public class DiffTransform
{
    public DiffTransform(Guid a, Guid b, CoordinateSystem transform)
    {
        A = a;
        B = b;
        Transform = transform;
    }

    public Guid A { get; }
    public Guid B { get; }
    public CoordinateSystem Transform { get; }
}
