using MathNet.Spatial.Euclidean;

namespace Chonk.GroupingByMulti;

/// <summary>
/// One other copy of the input set: Indexes[p] is the geometry that copies input position p, and
/// Transform is the isometry that maps the input set onto this copy.
/// </summary>
public class Cluster
{
    public Cluster(int[] indexes, CoordinateSystem transform)
    {
        Indexes = indexes;
        Transform = transform;
    }

    public int[] Indexes { get; }
    public CoordinateSystem Transform { get; }
}
