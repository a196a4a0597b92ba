/*
 * Grows a user-picked group of objects outward so that it stays a repeatable pattern, then selects
 * that group together with every similar copy found in the document. The command collects at least
 * two source objects and a search radius, parses the document's geometry, and clusters the
 * selection against the rest of the document to find matching instances. It then adds nearby
 * objects to the selection one at a time, keeping an addition only when re-clustering still finds
 * the same number of instances built from the same matches for the earlier selection. The grown
 * selection and all matched copies are selected, and the user gets a summary.
 */
using System.Collections.Generic;
using System.Linq;
using Chonk;
using Chonk.DocumentGeometries;
using Chonk.GroupingByDescriptor;
using Chonk.GroupingByMulti;
using Converter;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Utils;
using Geometry = Utils.Geometry;

namespace ChonkRhino8.Commands.All;

public class GrowSelectSimilarCommand : ChonkBaseCommand
{
    /// <summary>
    /// Filter flags combined with bitwise OR, so the object picker accepts any of these kinds.
    /// </summary>
    private const ObjectType objectTypeFilter =
        ObjectType.Point |
        ObjectType.Curve |
        ObjectType.Brep |
        ObjectType.Mesh |
        ObjectType.Extrusion |
        ObjectType.PolysrfFilter;

    /// <summary>
    /// Static, so the accepted radius is kept between runs of the command and offered again instead
    /// of a fresh suggestion.
    /// </summary>
    private static double searchRadius;

    public GrowSelectSimilarCommand()
    {
        Instance = this;
    }

    public static GrowSelectSimilarCommand Instance { get; private set; }

    public override string EnglishName => "GrowSelectSimilar";

    /// <summary>
    /// Every later step uses the same parsed geometry array, so indexes from the clustering stay
    /// valid for the whole run.
    /// </summary>
    public override Result CommandLogic(RhinoDoc doc)
    {
        var sourceIds = GetSourceObjectIds();
        if (sourceIds.None())
            return Result.Cancel;

        if (!TryGetRadius(doc, sourceIds, out var radius))
            return Result.Cancel;

        var allDocumentGeometries = MultiConversion.GetDocumentGeometries(doc);
        if (allDocumentGeometries.None())
        {
            Feedback.Give("Chonk could not parse any supported geometry in the file.");
            return Result.Failure;
        }

        // Each source must be among the parsed geometries, because clustering and growth look
        // objects up by their parsed id.
        var geometryIdsInDocument = allDocumentGeometries.Select(g => g.Id).ToHashSet();
        if (sourceIds.Any(id => !geometryIdsInDocument.Contains(id)))
        {
            Feedback.Give("Chonk could not parse one or more of the selected source objects.");
            return Result.Failure;
        }

        // Only parsed objects with a valid bounding box can later become growth candidates.
        var boundingBoxesById = CreateBoundingBoxesById(doc, geometryIdsInDocument);
        var descriptorClusterSizesById = CreateDescriptorClusterSizesById(allDocumentGeometries);
        // Sorting by id keeps clustering input stable for the same set of picked objects.
        var currentSelectionIds = sourceIds.OrderBy(id => id).ToList();
        var currentInput = new ClusterByDescriptorCreator(allDocumentGeometries, currentSelectionIds);
        // Each cluster is one similar instance of the selection; the selection itself is not
        // counted among them.
        var currentClusters = new MetaCluster(currentInput).Create();
        if (currentClusters.None())
        {
            Feedback.Give("No similar instances were found for the selected source objects, so the selection cannot be grown.");
            return Result.Failure;
        }

        var originalSourceCount = currentSelectionIds.Count;
        GrowSelection(currentSelectionIds, allDocumentGeometries, boundingBoxesById, descriptorClusterSizesById, radius,
            ref currentInput, ref currentClusters);

        // Called after GrowSelection, which may have replaced both currentInput and
        // currentClusters through its ref parameters.
        var idsToSelect = CreateIdsToSelect(currentSelectionIds, currentInput, currentClusters);
        doc.Objects.UnselectAll();
        doc.Objects.Select(idsToSelect);
        doc.Views.Redraw();

        // The source group counts as one instance, so two clusters give a count of three.
        WriteFeedback(originalSourceCount, currentSelectionIds.Count, idsToSelect.Count, currentClusters.Count + 1);

        return Result.Success;
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        return RunChonkCommand(doc, CommandLogic);
    }

    private static List<System.Guid> GetSourceObjectIds()
    {
        // Lower bound 1E-9, upper bound 1E11; the value is written to the shared global tolerance
        // only after a successful pick.
        var tolerance = new OptionDouble(Globals.absoluteTolerance, 1E-9, 100000000000);
        var go = new GetObject();
        go.GeometryFilter = objectTypeFilter;
        go.AddOptionDouble("Tolerance", ref tolerance, "Tolerance");
        go.SetCommandPrompt("Select source objects to grow");
        // At least two objects are required as the source group; setting the option prompts again.
        while (go.GetMultiple(2, 0) == GetResult.Option)
        {
        }

        // On cancel or any other non-success an empty list is returned, and CommandLogic treats
        // that as a cancel.
        if (go.CommandResult() != Result.Success)
            return new List<System.Guid>();

        Globals.absoluteTolerance = tolerance.CurrentValue;
        return go.Objects().Select(o => o.ObjectId).OrderBy(id => id).ToList();
    }

    private static bool TryGetRadius(RhinoDoc doc, IReadOnlyCollection<System.Guid> sourceIds, out double radius)
    {
        // A stored radius from an earlier run wins; otherwise a suggestion is computed from the
        // sources' extent.
        radius = searchRadius > 0 ? searchRadius : SuggestRadius(doc, sourceIds);
        // The radius may not go below the larger of the document tolerance and the Chonk
        // tolerance, e.g. 0.01 and 0.001 give a floor of 0.01.
        var minimumRadius = System.Math.Max(doc.ModelAbsoluteTolerance, Globals.absoluteTolerance);
        radius = System.Math.Max(radius, minimumRadius);

        while (true)
        {
            // A fresh option is built on each pass so that the prompt shows the radius just
            // entered.
            var radiusOption = new OptionDouble(radius, minimumRadius, double.MaxValue);
            var getOption = new GetOption();
            getOption.AcceptNothing(true);
            getOption.SetCommandPrompt("Press Enter to accept the radius or change the Radius option");
            getOption.AddOptionDouble("Radius", ref radiusOption);

            var result = getOption.Get();
            // Enter accepts the shown value and stores it for later runs; escape or any other
            // result cancels the command.
            if (result != GetResult.Option)
            {
                if (result == GetResult.Nothing)
                {
                    searchRadius = radiusOption.CurrentValue;
                    radius = searchRadius;
                    return true;
                }

                return false;
            }

            // Changing the option only updates the value and prompts again.
            radius = radiusOption.CurrentValue;
        }
    }

    private static double SuggestRadius(RhinoDoc doc, IReadOnlyCollection<System.Guid> sourceIds)
    {
        var geometryInputs = sourceIds
            .Select(id => doc.Objects.FindId(id)?.Geometry)
            .OfType<GeometryBase>()
            .ToArray();
        // With no readable geometry the fallback is ten times the model tolerance but at least 1,
        // e.g. a tolerance of 0.001 gives 1.0.
        if (geometryInputs.None())
            return System.Math.Max(doc.ModelAbsoluteTolerance * 10.0, 1.0);

        var boundingBox = Geometry.CreateBoundingBox(geometryInputs);
        var diagonal = boundingBox.Diagonal.Length;
        // A zero diagonal, such as from a single point, falls back to the same default.
        return diagonal > 0 ? diagonal : System.Math.Max(doc.ModelAbsoluteTolerance * 10.0, 1.0);
    }

    private static Dictionary<System.Guid, BoundingBox> CreateBoundingBoxesById(RhinoDoc doc, IEnumerable<System.Guid> ids)
    {
        var boundingBoxesById = new Dictionary<System.Guid, BoundingBox>();
        foreach (var id in ids)
        {
            var rhinoObject = doc.Objects.FindId(id);
            if (rhinoObject is null)
                continue;

            // Passing true asks Rhino for an accurate box; objects that are missing or have
            // invalid boxes are left out.
            var boundingBox = rhinoObject.Geometry.GetBoundingBox(true);
            if (boundingBox.IsValid)
                boundingBoxesById[id] = boundingBox;
        }

        return boundingBoxesById;
    }

    /// <summary>
    /// Maps each geometry id to how many document geometries share its descriptor, used as a quick
    /// filter on candidates.
    /// </summary>
    private static Dictionary<System.Guid, int> CreateDescriptorClusterSizesById(IDocumentGeometry[] allDocumentGeometries)
    {
        var descriptorClusters = new ClusterByDescriptorCreator(allDocumentGeometries).ClustersByDescriptor;
        var sizesById = new Dictionary<System.Guid, int>();
        foreach (var descriptorCluster in descriptorClusters)
        {
            var sameDescriptorCount = descriptorCluster.MatchByDescriptors.Count;
            foreach (var match in descriptorCluster.MatchByDescriptors)
            {
                var geometryId = allDocumentGeometries[match.GeometryIndex].Id;
                // If an id appears in more than one descriptor cluster, the last assignment is
                // kept.
                sizesById[geometryId] = sameDescriptorCount;
            }
        }

        return sizesById;
    }

    private static void GrowSelection(List<System.Guid> currentSelectionIds, IDocumentGeometry[] allDocumentGeometries,
        IReadOnlyDictionary<System.Guid, BoundingBox> boundingBoxesById,
        IReadOnlyDictionary<System.Guid, int> descriptorClusterSizesById, double radius,
        ref ClusterByDescriptorCreator currentInput, ref List<Cluster> currentClusters)
    {
        // Fixed before the loop: a candidate needs at least as many same-descriptor geometries as
        // there are instances, the source group included, e.g. two clusters need three.
        var requiredOccurrences = currentClusters.Count + 1;
        while (true)
        {
            // Each pass recomputes the set, the keys and the candidates, because the previous pass
            // may have added an object.
            var currentSelectionIdSet = currentSelectionIds.ToHashSet();
            var currentInstanceKeys = CreateInstanceKeys(currentInput, currentClusters, currentSelectionIdSet);
            var candidateIds = GetCandidateIds(currentSelectionIds, currentSelectionIdSet, boundingBoxesById,
                descriptorClusterSizesById, requiredOccurrences, radius);

            var addedCandidateId = false;
            foreach (var candidateId in candidateIds)
            {
                // A trial selection that is only kept if clustering with the candidate preserves
                // the current pattern.
                var testSelectionIds = currentSelectionIds.Append(candidateId).ToList();
                var testInput = new ClusterByDescriptorCreator(allDocumentGeometries, testSelectionIds);
                var testClusters = new MetaCluster(testInput).Create();
                // A candidate that loses or adds an instance would change the pattern, so it is
                // skipped.
                if (testClusters.Count != currentClusters.Count)
                    continue;

                // Keys are projected onto the selection from before the candidate, so they compare
                // only how the earlier members are matched in each instance.
                var testInstanceKeys = CreateInstanceKeys(testInput, testClusters, currentSelectionIdSet);
                if (!testInstanceKeys.SetEquals(currentInstanceKeys))
                    continue;

                // The first accepted candidate ends the pass and the search restarts from the
                // larger selection; the loop ends once a full pass accepts nothing.
                currentSelectionIds.Add(candidateId);
                currentInput = testInput;
                currentClusters = testClusters;
                addedCandidateId = true;
                break;
            }

            if (!addedCandidateId)
                break;
        }
    }

    private static List<System.Guid> GetCandidateIds(IReadOnlyCollection<System.Guid> currentSelectionIds,
        IReadOnlySet<System.Guid> currentSelectionIdSet, IReadOnlyDictionary<System.Guid, BoundingBox> boundingBoxesById,
        IReadOnlyDictionary<System.Guid, int> descriptorClusterSizesById, int requiredOccurrences, double radius)
    {
        // Selected ids without a bounding box are ignored when measuring distance.
        var sourceBoundingBoxes = currentSelectionIds
            .Where(boundingBoxesById.ContainsKey)
            .Select(id => boundingBoxesById[id])
            .ToArray();

        // Candidates are sorted by distance and then by id, so the nearest are tried first and
        // ties are broken the same way every run.
        return boundingBoxesById.Keys
            .Where(id => !currentSelectionIdSet.Contains(id))
            .Where(id => descriptorClusterSizesById.TryGetValue(id, out var occurrences) && occurrences >= requiredOccurrences)
            .Select(id => new {Id = id, Distance = MinimumDistanceToSource(boundingBoxesById[id], sourceBoundingBoxes)})
            .Where(candidate => candidate.Distance <= radius)
            .OrderBy(candidate => candidate.Distance)
            .ThenBy(candidate => candidate.Id)
            .Select(candidate => candidate.Id)
            .ToList();
    }

    private static double MinimumDistanceToSource(BoundingBox candidate, IEnumerable<BoundingBox> sourceBoundingBoxes)
    {
        // With no source boxes this stays at double.MaxValue, which excludes the candidate unless
        // the radius is double.MaxValue.
        var minimumDistance = double.MaxValue;
        foreach (var sourceBoundingBox in sourceBoundingBoxes)
        {
            var distance = BoundingBoxDistance(candidate, sourceBoundingBox);
            if (distance < minimumDistance)
                minimumDistance = distance;
        }

        return minimumDistance;
    }

    /// <summary>
    /// Gap between two axis-aligned boxes, zero when they overlap; a gap of 3 along X and 4 along Y
    /// gives 5.
    /// </summary>
    private static double BoundingBoxDistance(BoundingBox a, BoundingBox b)
    {
        var dx = AxisDistance(a.Min.X, a.Max.X, b.Min.X, b.Max.X);
        var dy = AxisDistance(a.Min.Y, a.Max.Y, b.Min.Y, b.Max.Y);
        var dz = AxisDistance(a.Min.Z, a.Max.Z, b.Min.Z, b.Max.Z);
        return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Returns the empty space between two intervals, e.g. [0,1] and [3,5] give 2, and touching or
    /// overlapping intervals give 0.
    /// </summary>
    private static double AxisDistance(double aMin, double aMax, double bMin, double bMax)
    {
        if (aMax < bMin)
            return bMin - aMax;
        if (bMax < aMin)
            return aMin - bMax;
        return 0;
    }

    private static HashSet<string> CreateInstanceKeys(ClusterByDescriptorCreator clusterByDescriptor,
        IEnumerable<Cluster> clusters, IReadOnlySet<System.Guid> sourceIdsToProject)
    {
        // Ids in the order of the clustering input, so a position in this array matches a position
        // in each cluster's Indexes.
        var ids = clusterByDescriptor.Input.InputGeometryIndexes
            .Select(index => clusterByDescriptor.Input.GeometriesDocument[index].Id)
            .ToArray();
        // Positions of the chosen selection members within that input order.
        var sourcePositions = ids
            .Select((id, position) => new {id, position})
            .Where(item => sourceIdsToProject.Contains(item.id))
            .Select(item => item.position)
            .ToArray();

        // One key per instance: the ids matched to those positions, sorted and joined, so the keys
        // do not depend on how the positions are ordered.
        return clusters.Select(cluster => string.Join("|",
            sourcePositions.Select(position => clusterByDescriptor.Input.GeometriesDocument[cluster.Indexes[position]].Id.ToString("N"))
                .OrderBy(id => id))).ToHashSet();
    }

    private static HashSet<System.Guid> CreateIdsToSelect(IEnumerable<System.Guid> currentSelectionIds,
        ClusterByDescriptorCreator clusterByDescriptor, IEnumerable<Cluster> clusters)
    {
        // Starts from the grown selection and adds every geometry of every instance; the set
        // removes repeated ids.
        var idsToSelect = currentSelectionIds.ToHashSet();
        foreach (var cluster in clusters)
        foreach (var index in cluster.Indexes)
            idsToSelect.Add(clusterByDescriptor.Input.GeometriesDocument[index].Id);

        return idsToSelect;
    }

    private static void WriteFeedback(int originalSourceCount, int grownSourceCount, int totalSelectedCount, int instanceCount)
    {
        // The singular word is used only when the count is exactly one.
        var instanceWord = instanceCount == 1 ? "instance" : "instances";
        if (grownSourceCount > originalSourceCount)
        {
            Feedback.Give(
                $"Grew the source selection from {originalSourceCount} to {grownSourceCount} objects and selected {totalSelectedCount} objects across {instanceCount} similar {instanceWord}.");
        }
        else
        {
            Feedback.Give($"No additional similar neighbors were found within the radius. Selected {totalSelectedCount} objects across {instanceCount} similar {instanceWord}.");
        }
    }
}
