/*
 * Finds block definitions in the Rhino document whose contents match, folds each group into one
 * kept definition, and repoints every instance of the others at it. CommandLogic drops reference,
 * tenuous, deleted and unparsable definitions, sorts the rest by name, and wraps each with its
 * object count and object type set. Merge builds a nesting graph once, then repeatedly finds the
 * first unhandled definition that has later duplicates (judged by CheckDuplication through Chonk
 * clustering), merges them, and restarts the scan. A shared index set records handled definitions.
 * Merging one definition replaces its top-level instances, then its instances inside containing
 * definitions, then deletes it.
 */
using Chonk.DocumentGeometries;
using Chonk.GroupingByDescriptor;
using Chonk.GroupingByMulti;
using ChonkRhino8.IO;
using Converter;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.UI;
using Utils;
using Utils.Graph;
using Common = Utils.Common;

namespace ChonkRhino8.Commands.All;

/// <summary>
/// Merges duplicate block definitions in order to
/// reduce redundancy in the scene.
/// Identifies duplicate definitions based on their contents,
/// not their names. The block definitions can be nested in other
/// definitions, in which case this command will also update the nesting definitions.
/// The command keeps the first definition in name order.
/// </summary>
public class MergeDuplicateBlockDefinitionsCommand: ChonkBaseCommand
{
    public override string EnglishName => "MergeDuplicateBlockDefinitions";
    /// <summary>
    /// Returns Cancel when fewer than two candidate definitions remain after the first filter,
    /// since a merge needs at least a pair; otherwise it returns Success even when nothing was
    /// merged.
    /// </summary>
    public override Result CommandLogic(RhinoDoc doc)
    {
        CommandUtils.GetTolerance(doc);

        InstanceDefinition[] instanceDefinitions = doc.InstanceDefinitions
            .Where(definition => !definition.IsReference && !definition.IsTenuous && !definition.IsDeleted)
            .ToArray();
         // A differing count means at least one definition was excluded as a reference, tenuous or
         // deleted definition.
         if (doc.InstanceDefinitions.Count != instanceDefinitions.Length)
         {
            Feedback.Give("Skipping deleted, linked, and external block definitions...");
        }

        if (instanceDefinitions.Length == 0)
        {
            Feedback.Give("There are no block definitions to be evaluated, aborting");
            return Result.Cancel;
        }

        if (instanceDefinitions.Length == 1)
        {
            Feedback.Give("There is only one block definition to be evaluated, aborting");
            return Result.Cancel;
        }
        // The name order decides which definition survives: in a duplicate group, the one with the
        // lowest position in this sequence becomes the keeper.
        var instanceDefinitionsSorted = instanceDefinitions.OrderBy(definition => definition.Name);
        var selectedInstanceDefinitions = FilterParsableDefinitions(doc, instanceDefinitionsSorted).ToList();

        // The comparison is against the already filtered array, so this message appears only when
        // the object type check dropped definitions.
        if (selectedInstanceDefinitions.Count != instanceDefinitions.Length)
        {
            Feedback.Give(
                $"Skipping definitions with the without the following object types: {string.Join(", ", Settings.implementedObjectTypes.TakeAllButLast())} or {Settings.implementedObjectTypes.Last()}");
        }

        var enrichedDefinitions = EnrichDefinitions(doc, selectedInstanceDefinitions);
        // The meter runs from 0 to 100 to match the percentage that Merge reports for the current
        // index.
        StatusBar.ShowProgressMeter(0, 100, "Calculating", true, true);
        var numberMerges = Merge(doc, enrichedDefinitions);
        StatusBar.HideProgressMeter();
        if (numberMerges == 0)
        {
            Feedback.Give(
                "Could not find any block definitions to merge with other ones. Inspect your geometry or try setting a higher tolerance.");
        }
        else
        {
            Feedback.Give("Merged a total of " + numberMerges + " block definitions into other ones");
        }

        return Result.Success;
    }

    /// <summary>
    /// Captures each definition's object count and object type set up front, so CheckDuplication
    /// can reject pairs cheaply before converting any geometry.
    /// </summary>
    private List<EnrichedInstanceDefinition> EnrichDefinitions(RhinoDoc doc, List<InstanceDefinition> instanceDefinitions)
    {
        var enriched = new List<EnrichedInstanceDefinition>();
        foreach (var d in instanceDefinitions)
        {
            var e = new EnrichedInstanceDefinition(d, d.ObjectCount,
                InputCreation.ObjectTypesSelection(doc.Objects, d.GetObjectIds()));
            enriched.Add(e);
        }

        return enriched;
    }
    
    /// <summary>
    /// Indexes refer to positions in the name-sorted list; mergedDefinitionIndexes holds both
    /// deleted duplicates and keepers whose merge is done, so neither is compared again.
    /// </summary>
    private static int Merge(RhinoDoc doc, List<EnrichedInstanceDefinition> instanceDefinitions)
    {
        var mergedDefinitionIndexes = new HashSet<int>();
        var parentingGraph = CreateNestingGraph(instanceDefinitions);

        var mergeCount = 0;
        var found = false;
        // Each pass scans from index 0 until one merge happens, then restarts; the method ends
        // when a pass reaches the last index without merging.
        while (true)
        {
            for (var i = 0; i < instanceDefinitions.Count; i++)
            {
                // For example, index 5 of 20 definitions shows 25 percent.
                StatusBar.UpdateProgressMeter((100.0 * i / instanceDefinitions.Count).ToRoundedInt(), true);
                // The last index has no later definitions to compare against, so reaching it means
                // this pass found nothing and the total is final.
                if (i == instanceDefinitions.Count - 1)
                {
                    return mergeCount;
                }

                if (mergedDefinitionIndexes.Contains(i))
                {
                    continue;
                }

                var duplicateResult = FindDuplicateDefinitionIndexes(
                    instanceDefinitions,
                    mergedDefinitionIndexes,
                    i,
                    doc.Objects);

                if (!duplicateResult.Any())
                {
                    continue;
                }

                var currentDefinition = instanceDefinitions[i];
                // Only later indexes can be in duplicateResult, so the keeper is always earlier in
                // name order than the definitions merged into it.
                var duplicates = instanceDefinitions.SelectByIndexes(duplicateResult);
                MergeDefinitions(doc, currentDefinition, duplicates, parentingGraph);
                // The keeper index i is also marked so the restarted scan skips it; the count adds
                // only the deleted duplicates. Example: with A==C and B==D in order A,B,C,D, the
                // first pass merges C into A, the second merges D into B, and the third returns 2.
                mergedDefinitionIndexes.UnionWith(duplicateResult);
                mergeCount += duplicateResult.Count;
                mergedDefinitionIndexes.Add(i);

                found = true;
                break;
            }

            if (!found)
            {
                break;
            }

            found = false;
        }

        return mergeCount;
    }

    /// <summary>
    /// Compares the definition at indexCurrentDefinition with every later definition not yet
    /// handled and returns the indexes of those that CheckDuplication reports as duplicates, in
    /// ascending order.
    /// </summary>
    private static List<int> FindDuplicateDefinitionIndexes(
        List<EnrichedInstanceDefinition> instanceDefinitions,
        HashSet<int> mergedDefinitionIndexes,
        int indexCurrentDefinition,
        ObjectTable objectTableDocument)
    {
        var duplicatedDefinitionIndexes = new List<int>();

        for (var indexNext = indexCurrentDefinition + 1; indexNext < instanceDefinitions.Count; indexNext++)
        {
            if (mergedDefinitionIndexes.Contains(indexNext))
            {
                continue;
            }

            var duplicates = CheckDuplication(instanceDefinitions[indexCurrentDefinition],
                instanceDefinitions[indexNext],
                objectTableDocument);
            if (duplicates.Any())
            {
                duplicatedDefinitionIndexes.Add(indexNext);
            }
        }

        return duplicatedDefinitionIndexes;
    }

    /// <summary>
    /// Replacing references before deletion matters: ReplaceNestedReferences finds instances by
    /// toMerge's name, and afterwards nothing in the document or a containing definition points at
    /// the definition being deleted.
    /// </summary>
    private static void MergeDefinitions(RhinoDoc doc,
        EnrichedInstanceDefinition toKeep,
        EnrichedInstanceDefinition toMerge,
        DAG<EnrichedInstanceDefinition, Edge> parentingGraph)
    {
        ReplaceTopLevelReferences(doc, toKeep, toMerge);
        ReplaceNestedReferences(doc, toMerge, toKeep, parentingGraph);
        doc.InstanceDefinitions.Delete(toMerge.InstanceDefinition);
    }

    /// <summary>
    /// Replaces references of block names that are in blocks that will be merged.
    /// Afterwards the outer definition has block instances pointing to the definition that is kept.
    /// </summary>
    private static void ReplaceNestedReferences(
        RhinoDoc doc,
        EnrichedInstanceDefinition toMerge,
        EnrichedInstanceDefinition toKeep,
        DAG<EnrichedInstanceDefinition, Edge> parentingGraph)
    {
        // Graph edges run from a nested definition to each definition that contains it, so
        // outgoing indices of toMerge are the definitions holding instances of it.
        var parentingIndices = parentingGraph
            .GetOutgoingNodeIndices(parentingGraph.Nodes.IndexOf(toMerge));
        
        foreach (var parentingIndex in parentingIndices)
        {
            var parentDefinition = parentingGraph.Nodes[parentingIndex];
            var rhinoObjects = parentDefinition.InstanceDefinition.GetObjects();
            // This query is lazy and is enumerated twice, once for the id set and once in the
            // replacement loop; matching is by definition name.
            var blockInstancesToReplace = rhinoObjects
                .Where(r => r.ObjectType == ObjectType.InstanceReference)
                .Select(o => (InstanceObject)o)
                .Where(ir => ir.InstanceDefinition.Name == toMerge.InstanceDefinition.Name);

            var blockInstancesToReplaceIds = blockInstancesToReplace.Select(b => b.Id).ToHashSet();
            // Keeps every other object of the containing definition unchanged; the replacement
            // instances are appended below.
            var definitionGeometries = rhinoObjects.Where(o => !blockInstancesToReplaceIds.Contains(o.Id)).ToList();
            var newIds = new List<Guid>();
            foreach (var b in blockInstancesToReplace)
            {
                // The new instance of the kept definition is added as a top-level document object,
                // so its RhinoObject can be looked up and its geometry reused in the rebuilt
                // definition.
                var newId = ReplaceBlockInstance(doc, toKeep, b);
                newIds.Add(newId);
                var rhinoObject = doc.Objects.Find(newId);
                definitionGeometries.Add(rhinoObject);
            }

            // Rebuilds the containing definition from the kept geometries plus the new instance
            // references, which drops the old references to toMerge.
            doc.InstanceDefinitions.ModifyGeometry(parentDefinition.InstanceDefinition.Index,
                definitionGeometries.Select(rh => rh.Geometry));
            
            // Removes the temporary top-level copies now that their geometry lives inside the
            // rebuilt definition.
            doc.Objects.Delete(newIds, true);
        }
    }

    private static void MergeDefinitions(
        RhinoDoc doc,
        EnrichedInstanceDefinition toKeep,
        IEnumerable<EnrichedInstanceDefinition> toMerge,
        DAG<EnrichedInstanceDefinition, Edge> parentingGraph)
    {
        // Names are collected before the loop, because each definition is deleted during it and
        // the log line reports them afterwards.
        var toMergeNames = toMerge.Select(i => i.InstanceDefinition.Name).ToList();
        foreach (var enrichedDefinition in toMerge)
        {
            MergeDefinitions(doc, toKeep, enrichedDefinition, parentingGraph);
        }

        RhinoApp.WriteLine(
            "Replaced the following definitions: " + string.Join(", ", toMergeNames) + " with " + toKeep.InstanceDefinition.Name);
    }

    private static void ReplaceTopLevelReferences(
        RhinoDoc doc,
        EnrichedInstanceDefinition toKeep,
        EnrichedInstanceDefinition toMerge)
    {
        // 0 asks Rhino for references placed directly in the document; references inside other
        // definitions are handled by ReplaceNestedReferences.
        var references = toMerge.InstanceDefinition.GetReferences(0);
        foreach (var topLevelReference in references)
        {
            ReplaceBlockInstance(doc, toKeep, topLevelReference);
        }
    }
    
    private static Guid ReplaceBlockInstance(
        RhinoDoc doc,
        EnrichedInstanceDefinition toKeep,
        InstanceObject topLevelReference)
    {
        // The new instance keeps the old one's transform and attributes, so it appears in the same
        // place with the same layer and properties; the old object is deleted only after these
        // values have been read.
        var newId = doc.Objects.AddInstanceObject(toKeep.InstanceDefinition.Index, topLevelReference.InstanceXform, topLevelReference.Attributes);
        doc.Objects.Delete(topLevelReference.Id, true);
        return newId;
    }

    /// <summary>
    /// Lazily keeps the input order and yields only definitions whose object types pass
    /// InputCreation.ValidateObjectTypes; the caller materialises it with ToList.
    /// </summary>
    private static IEnumerable<InstanceDefinition> FilterParsableDefinitions(
        RhinoDoc doc,
        IEnumerable<InstanceDefinition> instanceDefinitions)
    {
        foreach (var instanceDefinition in instanceDefinitions)
        {
            var objTypesDef = InputCreation.ObjectTypesSelection(doc.Objects, instanceDefinition.GetObjectIds());
            if (InputCreation.ValidateObjectTypes(objTypesDef))
            {
                yield return instanceDefinition;
            }
        }
    }

    /// <summary>
    /// Checks whether two lists of objects, corresponding to two sets of block instances, are duplicates.
    /// Duplicated are equal irrespective of their ordering within the respective lists.
    /// This relies on Chonk's `MetaCluster`, which extracts clusters of duplicate geometries.
    /// If two lists are duplicates, then the `MetaCluster` will output a `Cluster` of two elements.
    /// Each element will have as many geometries as the individual block instance.
    ///
    /// `MetaCluster` only works on closed sets, but definitions are open sets, i.e. they don't have their own
    /// origin.
    /// As a workaround we add a 'newly' created "0,0,0" point to the objects as the origin.
    /// Note, that this point has to be added afterward to the geometries that represent the block definitions.
    /// Otherwise, we won't have a point representing the origin.
    /// </summary>
    private static List<Cluster> CheckDuplication(
        EnrichedInstanceDefinition a,
        EnrichedInstanceDefinition b,
        ObjectTable objectTableDocument)
    {
        // Cheap rejection: for example, definitions with 3 and 4 objects can never match, so no
        // geometry is converted.
        if (a.ObjectCount != b.ObjectCount)
        {
            return new List<Cluster>();
        }

        // Order-insensitive comparison of the object type sets built in EnrichDefinitions.
        if (!a.ObjectTypes.SetEquals(b.ObjectTypes))
        {
            return new List<Cluster>();
        }

        var geometriesFromA = MultiConversion.CreateDocumentGeometries(a.InstanceDefinition.GetObjects(), objectTableDocument).ToList();
        geometriesFromA.Add(new DocumentGeometryPoint(
            new[] { new Point3d(0, 0, 0) }, Guid.NewGuid()));

        var geometriesFromB = MultiConversion.CreateDocumentGeometries(b.InstanceDefinition.GetObjects(), objectTableDocument).ToList();
        geometriesFromB.Add(new DocumentGeometryPoint(
            new[] { new Point3d(0, 0, 0) }, Guid.NewGuid()));

        // Geometries from a come first, then those from b, each list ending with its own origin
        // point.
        var geometries = new[] { geometriesFromA, geometriesFromB }.ConcatenateLists().ToArray();
        // The id list covers only a's side: a's object ids followed by the id of a's origin point.
        var ids = a.InstanceDefinition.GetObjectIds().ToList();
        ids.Add(geometriesFromA.Last().Id);
        var clusterDescriptor = new ClusterByDescriptorCreator(geometries, ids);
        var duplicatedObjectsSearch = new MetaCluster(clusterDescriptor);
        return duplicatedObjectsSearch.Create();
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        return RunChonkCommand(doc, CommandLogic);
    }

    /// <summary>
    /// Creates a graph with references from outside parent definitions to their nested children
    /// </summary>
    private static DAG<EnrichedInstanceDefinition, Edge> CreateNestingGraph(List<EnrichedInstanceDefinition> instanceDefinitions)
    {
        // Builds edges from each referenced (nested) definition to the definition whose objects
        // contain an instance of it, which is the direction ReplaceNestedReferences follows.
        var edges = new List<Edge>();
        var nestedIndices = Enumerable.Range(0, instanceDefinitions.Count);
        for (var i = 0; i < instanceDefinitions.Count; i++)
        {
            // Distinct names prevent duplicate edges when a definition holds several instances of
            // the same nested block.
            var names = instanceDefinitions[i]
                .InstanceDefinition
                .GetObjects()
                .Where(rhinoObject => rhinoObject.ObjectType == ObjectType.InstanceReference)
                .Select(o => ((InstanceObject)o).InstanceDefinition.Name)
                .Distinct();

            foreach (var nameReference in names)
            {
                // Matching is by name against the candidate list only, so nested definitions that
                // were filtered out produce no edge.
                var parents = nestedIndices.Where(j => instanceDefinitions[j].InstanceDefinition.Name == nameReference);
                foreach (var parentIndex in parents)
                {
                    edges.Add(new Edge(parentIndex, i));
                }
            }
        }

        return new DAG<EnrichedInstanceDefinition, Edge>(instanceDefinitions, edges);
    }
}
