/*
 * Compares two sets of geometries in two passes. First, objects with the same id on both sides are
 * graded as unchanged, isometric fit, scaled fit or changed. Then the leftovers are paired by
 * shape regardless of id: external-only objects are the removed ones and current-only objects are
 * the added ones. Everything goes into one Diff, and whatever stays unpaired ends up in Removed or
 * Added.
 */
using Chonk.DocumentGeometries;
using Chonk.GroupingByMulti;
using MathNet.Spatial.Euclidean;

namespace Chonk.Diff;

/// <summary>
/// Sorts the objects of the other file (external) and of the open model (current) into unchanged,
/// transformed, changed, removed and added ones.
/// </summary>
public class Classifier
{
    public Diff Run(IDocumentGeometry[] external, IDocumentGeometry[] current, HashSet<Guid> idsExternal,
        HashSet<Guid> idsCurrent)
    {
        var diff = new Diff();
        Dictionary<Guid, IDocumentGeometry> byIdExternal = ById(external);
        Dictionary<Guid, IDocumentGeometry> byIdCurrent = ById(current);
        // An id counts as unchecked when no geometry carries it, so it is only counted and appears
        // in no list.
        diff.UnCheckedInExternal = idsExternal.Count(id => !byIdExternal.ContainsKey(id));
        diff.UnCheckedInCurrent = idsCurrent.Count(id => !byIdCurrent.ContainsKey(id));

        var removed = new List<IDocumentGeometry>();
        foreach (IDocumentGeometry geometry in byIdExternal.Values)
        {
            if (!byIdCurrent.TryGetValue(geometry.Id, out IDocumentGeometry other))
            {
                removed.Add(geometry);
                continue;
            }

            // The order matters. A pair that matches as-is is never reported as transformed. An
            // isometric fit is preferred over a scaled one, because the scaled fit would also
            // accept an isometry with a scale near 1.
            if (IsUnchanged(geometry, other))
                diff.UnChanged.Add(geometry.Id);
            else if (TryFit(geometry, other, false, out CoordinateSystem transform))
                diff.IsometricallyTransformed.Add(new DiffTransform(geometry.Id, other.Id, transform));
            else if (TryFit(geometry, other, true, out transform))
                diff.UniformlyScaledTransformed.Add(new DiffTransform(geometry.Id, other.Id, transform));
            else
                diff.Changed.Add(new DiffTransform(geometry.Id, other.Id, new CoordinateSystem()));
        }

        List<IDocumentGeometry> added = byIdCurrent.Values.Where(g => !byIdExternal.ContainsKey(g.Id)).ToList();

        // Same shapes are paired before shapes that are only the same up to a scale.
        Pair(removed, added, false, diff.InferredIsometricallyTransformed);
        // Runs only on what the isometric pass left, so a scaled pairing never takes an object
        // that had an exact-shape partner.
        Pair(removed, added, true, diff.InferredUniformlyScaledTransformed);
        diff.Removed.AddRange(removed.Select(g => g.Id));
        diff.Added.AddRange(added.Select(g => g.Id));
        return diff;
    }

    private static Dictionary<Guid, IDocumentGeometry> ById(IDocumentGeometry[] geometries)
    {
        var byId = new Dictionary<Guid, IDocumentGeometry>();
        // TryAdd keeps the first geometry for a repeated id, so later duplicates are dropped and
        // never compared.
        foreach (IDocumentGeometry geometry in geometries) byId.TryAdd(geometry.Id, geometry);
        return byId;
    }

    /// <summary>
    /// Compares point by point in stored order, so the same points listed in another order count as
    /// changed here. Two empty point lists of one kind count as unchanged, because All on an empty
    /// sequence is true.
    /// </summary>
    private static bool IsUnchanged(IDocumentGeometry a, IDocumentGeometry b) =>
        a.Kind == b.Kind && a.DescriptorPoints.Length == b.DescriptorPoints.Length
                         && a.DescriptorPoints.Zip(b.DescriptorPoints)
                             .All(p => p.First.DistanceTo(p.Second) <= Globals.absoluteTolerance);

    private static bool TryFit(IDocumentGeometry a, IDocumentGeometry b, bool allowScale, out CoordinateSystem transform)
    {
        // Checking Kind first keeps, for example, a four-point curve from fitting the four frame
        // points of a block instance.
        transform = null;
        return a.Kind == b.Kind && TransformCreation.TryFit(a.DescriptorPoints, b.DescriptorPoints,
            Globals.absoluteTolerance, allowScale, out transform);
    }

    /// <summary>
    /// Pairs each removed object with the first added one that it maps onto, taking both out of
    /// their lists.
    /// </summary>
    private static void Pair(List<IDocumentGeometry> removed, List<IDocumentGeometry> added, bool allowScale,
        List<DiffTransform> pairs)
    {
        // Iterates a copy because matched items are removed from removed inside the loop. Pairing
        // is greedy, so the result depends on list order.
        foreach (IDocumentGeometry geometry in removed.ToList())
        {
            CoordinateSystem transform = null;
            // FirstOrDefault stops at the first candidate that fits, and each call overwrites the
            // captured transform, so the value left is the one from the match.
            IDocumentGeometry match = added.FirstOrDefault(other => TryFit(geometry, other, allowScale, out transform));
            if (match == null) continue;
            pairs.Add(new DiffTransform(geometry.Id, match.Id, transform));
            removed.Remove(geometry);
            added.Remove(match);
        }
    }
}
