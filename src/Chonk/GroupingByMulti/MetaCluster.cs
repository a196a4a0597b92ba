using Chonk.GroupingByDescriptor;
using MathNet.Spatial.Euclidean;

namespace Chonk.GroupingByMulti;

/// <summary>
/// Finds every other copy of an input set: for each input member a geometry of its shape, all
/// placed by one common isometry of the whole set within Globals.absoluteTolerance.
/// </summary>
public class MetaCluster
{
    private readonly ClusterByDescriptorCreator creator;
    private readonly Point3D[][] points;
    private int[] input;
    private int[] order;
    private List<int>[] candidates;

    public MetaCluster(ClusterByDescriptorCreator creator)
    {
        this.creator = creator;
        points = creator.Input.GeometriesDocument.Select(g => g.DescriptorPoints).ToArray();
    }

    /// <summary>
    /// The copies, each with one geometry index per input position (Indexes[p] copies input p) and
    /// the isometry mapping the input set onto it. Copies hold no input member and share no geometry.
    /// </summary>
    public List<Cluster> Create()
    {
        var clusters = new List<Cluster>();
        input = creator.Input.InputGeometryIndexes;
        if (input.Length == 0) return clusters;

        var inputSet = input.ToHashSet();
        candidates = input.Select(i => creator.SameKindIndexes(i)
            .Where(g => !inputSet.Contains(g) && creator.SameShape(i, g)).ToList()).ToArray();
        if (candidates.Any(c => c.Count == 0)) return clusters;

        // The anchor is the member that fixes the most (most points), then the one with the fewest
        // candidates; the rest follow by fewest candidates, so the search branches late.
        int anchor = Enumerable.Range(0, input.Length)
            .OrderByDescending(p => points[input[p]].Length).ThenBy(p => candidates[p].Count).First();
        order = new[] { anchor }.Concat(Enumerable.Range(0, input.Length).Where(p => p != anchor)
            .OrderBy(p => candidates[p].Count)).ToArray();

        var used = new HashSet<int>();
        foreach (int anchorCandidate in candidates[anchor])
        {
            if (used.Contains(anchorCandidate)) continue;
            var assigned = new int[input.Length];
            assigned[anchor] = anchorCandidate;
            var inCopy = new HashSet<int> { anchorCandidate };
            if (!Assign(1, assigned, inCopy, used, out CoordinateSystem transform)) continue;

            used.UnionWith(assigned);
            clusters.Add(new Cluster(assigned, transform));
        }

        return clusters;
    }

    /// <summary>
    /// Backtracking over the members in search order from step on; after each member the
    /// concatenated points of all assigned members are fitted again.
    /// </summary>
    private bool Assign(int step, int[] assigned, HashSet<int> inCopy, HashSet<int> used, out CoordinateSystem transform)
    {
        if (!TryFitAssigned(step, assigned, out transform)) return false;
        if (step == order.Length) return true;

        int position = order[step];
        foreach (int candidate in candidates[position])
        {
            if (used.Contains(candidate) || inCopy.Contains(candidate) || !DistancesKept(step, position, candidate, assigned))
                continue;

            assigned[position] = candidate;
            inCopy.Add(candidate);
            if (Assign(step + 1, assigned, inCopy, used, out transform)) return true;
            inCopy.Remove(candidate);
        }

        return false;
    }

    /// <summary>
    /// A necessary test before fitting: the distances from the candidate's first point to the first
    /// points of the members already assigned match those of the input within twice the tolerance.
    /// </summary>
    private bool DistancesKept(int step, int position, int candidate, int[] assigned)
    {
        double limit = 2 * Globals.absoluteTolerance + 1e-12;
        for (int s = 0; s < step; s++)
        {
            int other = order[s];
            double inputDistance = points[input[position]][0].DistanceTo(points[input[other]][0]);
            double copyDistance = points[candidate][0].DistanceTo(points[assigned[other]][0]);
            if (Math.Abs(inputDistance - copyDistance) > limit) return false;
        }

        return true;
    }

    private bool TryFitAssigned(int count, int[] assigned, out CoordinateSystem transform)
    {
        var from = new List<Point3D>();
        var to = new List<Point3D>();
        for (int s = 0; s < count; s++)
        {
            from.AddRange(points[input[order[s]]]);
            to.AddRange(points[assigned[order[s]]]);
        }

        return TransformCreation.TryFit(from, to, Globals.absoluteTolerance, false, out transform);
    }
}
