using System.Runtime.CompilerServices;
using Chonk.DocumentGeometries;
using Chonk.GroupingByMulti;
using MathNet.Spatial.Euclidean;

namespace Chonk.GroupingByDescriptor;

/// <summary>
/// The geometries of a model and the positions of an input set among them.
/// </summary>
public class Input
{
    public Input(IDocumentGeometry[] geometriesDocument, int[] inputGeometryIndexes)
    {
        GeometriesDocument = geometriesDocument;
        InputGeometryIndexes = inputGeometryIndexes;
    }

    public IDocumentGeometry[] GeometriesDocument { get; }

    /// <summary>
    /// The indexes in GeometriesDocument of the input ids, in the order of the ids.
    /// </summary>
    public int[] InputGeometryIndexes { get; }
}

public class MatchByDescriptor
{
    public MatchByDescriptor(int geometryIndex) => GeometryIndex = geometryIndex;

    public int GeometryIndex { get; }
}

/// <summary>
/// Geometries of the same shape; the first one is the group's representative.
/// </summary>
public class ClusterByDescriptor
{
    public List<MatchByDescriptor> MatchByDescriptors { get; } = new();
}

/// <summary>
/// Groups geometries by shape: the same kind, and one isometry (reflection allowed) maps the
/// descriptor points of one onto the other's, point by point, within Globals.absoluteTolerance.
/// </summary>
public class ClusterByDescriptorCreator
{
    private static readonly ConditionalWeakTable<IDocumentGeometry, double[]> radiiCache = new();
    private List<ClusterByDescriptor> clustersByDescriptor;
    private Dictionary<string, List<int>> indexesByKind;

    public ClusterByDescriptorCreator(IDocumentGeometry[] geometries) : this(geometries, Enumerable.Empty<Guid>())
    {
    }

    public ClusterByDescriptorCreator(IDocumentGeometry[] geometries, IEnumerable<Guid> ids)
    {
        var indexById = new Dictionary<Guid, int>();
        for (int i = geometries.Length - 1; i >= 0; i--) indexById[geometries[i].Id] = i;
        int[] inputIndexes = ids.Where(indexById.ContainsKey).Select(id => indexById[id]).ToArray();
        Input = new Input(geometries, inputIndexes);
    }

    public Input Input { get; }

    /// <summary>
    /// All geometries split into same-shape groups, singletons included, in first-seen order; made
    /// on first use.
    /// </summary>
    public List<ClusterByDescriptor> ClustersByDescriptor => clustersByDescriptor ??= CreateClusters();

    /// <summary>
    /// The indexes of the geometries of the same kind and point count as the geometry at index.
    /// </summary>
    internal List<int> SameKindIndexes(int index)
    {
        indexesByKind ??= Enumerable.Range(0, Input.GeometriesDocument.Length)
            .GroupBy(KindKey).ToDictionary(g => g.Key, g => g.ToList());
        return indexesByKind[KindKey(index)];
    }

    internal bool SameShape(int a, int b) => SameShape(Input.GeometriesDocument[a], Input.GeometriesDocument[b]);

    /// <summary>
    /// True when both have the same kind and point count and an isometry maps the points of a onto
    /// those of b, point by point, within Globals.absoluteTolerance.
    /// </summary>
    public static bool SameShape(IDocumentGeometry a, IDocumentGeometry b)
    {
        if (a.Kind != b.Kind || a.DescriptorPoints.Length != b.DescriptorPoints.Length) return false;
        // A necessary test first: each point moves by at most the tolerance and so does the
        // centroid, so every sorted distance to the centroid differs by at most twice it.
        double[] radiiA = radiiCache.GetValue(a, SortedRadii);
        double[] radiiB = radiiCache.GetValue(b, SortedRadii);
        double limit = 2 * Globals.absoluteTolerance + 1e-12;
        for (int i = 0; i < radiiA.Length; i++)
        {
            if (Math.Abs(radiiA[i] - radiiB[i]) > limit) return false;
        }

        return TransformCreation.TryFit(a.DescriptorPoints, b.DescriptorPoints, Globals.absoluteTolerance, false, out _);
    }

    private string KindKey(int index)
    {
        IDocumentGeometry geometry = Input.GeometriesDocument[index];
        return geometry.Kind + "#" + geometry.DescriptorPoints.Length;
    }

    private static double[] SortedRadii(IDocumentGeometry geometry)
    {
        Point3D[] points = geometry.DescriptorPoints;
        if (points.Length == 0) return Array.Empty<double>();
        Vector3D centroid = TransformCreation.Centroid(points);
        return points.Select(p => (p.ToVector3D() - centroid).Length).OrderBy(d => d).ToArray();
    }

    private List<ClusterByDescriptor> CreateClusters()
    {
        var clusters = new List<ClusterByDescriptor>();
        var clustersByKind = new Dictionary<string, List<ClusterByDescriptor>>();
        for (int i = 0; i < Input.GeometriesDocument.Length; i++)
        {
            string key = KindKey(i);
            if (!clustersByKind.TryGetValue(key, out List<ClusterByDescriptor> sameKind))
            {
                sameKind = new List<ClusterByDescriptor>();
                clustersByKind[key] = sameKind;
            }

            // A geometry joins the first group whose representative has its shape.
            ClusterByDescriptor cluster = sameKind.FirstOrDefault(c => SameShape(c.MatchByDescriptors[0].GeometryIndex, i));
            if (cluster == null)
            {
                cluster = new ClusterByDescriptor();
                sameKind.Add(cluster);
                clusters.Add(cluster);
            }

            cluster.MatchByDescriptors.Add(new MatchByDescriptor(i));
        }

        return clusters;
    }
}
