/*
 * Turns a selected group of geometries and the other groups matched to it into one block
 * definition and block instances, then deletes the loose source objects. StartReplacing is the
 * entry point: it builds the clusters, marks them with text dots, runs Replace, and then removes
 * the dots. Replace asks for a base point and name through CreateBlock, places references, and
 * deletes the replaced geometry. The static exit flag is shared across calls in multi mode.
 */
using Chonk;
using Chonk.GroupingByDescriptor;
using Chonk.GroupingByMulti;
using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Rhino.Input;
using Rhino.Geometry;
using Rhino.DocObjects;
using Utils;
using Rhino.Display;

namespace ChonkRhino8.IO
{
    internal partial class BlockReplacement
    {
        /// <summary>
        /// Set to true when the user presses Escape at the base-point prompt. After that, every
        /// multi-mode call to Replace returns at once without prompting again.
        /// </summary>
        internal static bool exit = false;

        internal static IEnumerable<Guid> Replace(RhinoDoc doc, ClusterByDescriptorCreator input, List<Cluster> clusters, bool multiMode, bool blockReplace)
        {
            // Only multi mode honours the flag. A single-mode call still prompts even after an
            // earlier Escape.
            if (multiMode && exit) return Enumerable.Empty<Guid>();
            // The message is informational. The block is still created from the input geometry
            // even when no other instances were found.
            if (clusters.None() && !multiMode) Feedback.Give("No other instances were found.");

            if (!CreateBlock(doc, input, multiMode, blockReplace, out Point3d basePoint, out int definitionIndex)) return Enumerable.Empty<Guid>();
            CreateReferences(doc, input, clusters, basePoint, definitionIndex);
            IEnumerable<Guid> deletedIds = RemoveReplacedGeometries(doc, input, clusters);

            // This assumes each cluster holds as many geometries as the input. For example, 3
            // input geometries and 4 clusters report 3 × 5 = 15 geometries replaced by 5
            // instances.
            int initialObjectCount = input.Input.InputGeometryIndexes.Length * (clusters.Count + 1);
            if (clusters.Any()) Feedback.Give("Successfully replaced " + initialObjectCount + " geometries with " + (clusters.Count + 1) + " block instances");
            return deletedIds;
        }

        private static IEnumerable<Guid> RemoveReplacedGeometries(RhinoDoc doc, ClusterByDescriptorCreator input, List<Cluster> clusters)
        {
            // Indexes point into GeometriesDocument. Both the input geometries and every cluster
            // member are removed, because the block instances now stand in for all of them.
            List<int> toRemoveIndexes = new List<int>();
            toRemoveIndexes.AddRange(input.Input.InputGeometryIndexes);
            toRemoveIndexes.AddRange(clusters.SelectMany(c => c.Indexes));
            IEnumerable<Guid> toDeleteIds = input.Input.GeometriesDocument.SelectByIndexes(toRemoveIndexes).Select(c => c.Id);
            // The second argument true deletes quietly, even if objects are locked or hidden. The
            // ids are returned so callers can drop them from their own records.
            doc.Objects.Delete(toDeleteIds, true);
            return toDeleteIds;
        }

        internal static IEnumerable<Guid> StartReplacing(RhinoDoc doc, ClusterByDescriptorCreator clusterByDescriptor, bool multiMode, bool blockReplace)
        {
            MetaCluster metaCluster = new MetaCluster(clusterByDescriptor);
            List<Cluster> clusters = metaCluster.Create();
            // The dots show the user which instances were found while the base-point and name
            // prompts are open. The redraw below makes them visible before prompting.
            IEnumerable<Guid> textDotIds = Visualization.AddTextDotsClusters(doc, clusters, clusterByDescriptor);
            Feedback.Give("Found " + textDotIds.Count() + " instances");
            doc.Views.Redraw();
            IEnumerable<Guid> deletedIds = Replace(doc, clusterByDescriptor, clusters, multiMode, blockReplace);
            // The dots are deleted whether or not replacement succeeded, so they never stay in the
            // document.
            doc.Objects.Delete(textDotIds, true);
            doc.Views.Redraw();
            return deletedIds;
        }

        private static bool CreateBlock(RhinoDoc doc, ClusterByDescriptorCreator input, bool multiMode, bool blockReplace, out Point3d basePoint, out int definitionIndex)
        {
            definitionIndex = -1;
            string blockBasePointPromptMessage = "Block base point";
            // Passing true for acceptNothing lets Enter return Result.Nothing. That skips this
            // proposal without setting exit. Only Escape (Cancel) ends the whole multi-mode run.
            Result blockBasePointResult = RhinoGet.GetPoint(blockReplace ? blockBasePointPromptMessage : blockBasePointPromptMessage + " (Press Enter to skip this proposal, Escape to exit block replacement)", true, out basePoint);
            if (blockBasePointResult == Result.Cancel) exit = true;
            if (blockBasePointResult != Result.Success) return false;

            string blockName = "";
            // The loop re-prompts until the name is unused. A cancelled prompt or a blank (after
            // trimming) name aborts creation instead.
            while (true)
            {
                Result blockNameResult = RhinoGet.GetString("Block definition name", false, ref blockName);
                if (blockNameResult != Result.Success)
                    return false;
                blockName = blockName.Trim();
                if (string.IsNullOrEmpty(blockName))
                    return false;
                if (doc.InstanceDefinitions.Find(blockName) == null)
                    break;
                Feedback.Give("Block definition " + blockName + " already exists");
            }
            List<GeometryBase> geometryBases = new List<GeometryBase>();
            List<ObjectAttributes> objectAttributes = new List<ObjectAttributes>();
            // Objects no longer found in the document are skipped. Geometry and attributes are
            // added in pairs, so the two lists stay index-aligned for InstanceDefinitions.Add.
            for (int i = 0; i < input.Input.InputGeometryIndexes.Length; i++)
            {
                int index = input.Input.InputGeometryIndexes[i];
                var id = input.Input.GeometriesDocument[index].Id;
                var obj = doc.Objects.FindId(id);
                if (obj == null) continue;
                geometryBases.Add(obj.Geometry);
                objectAttributes.Add(obj.Attributes);
            }
            definitionIndex = doc.InstanceDefinitions.Add(blockName, string.Empty, basePoint, geometryBases, objectAttributes);
            // InstanceDefinitions.Add returns a negative index on failure. Callers then get false
            // and no references are placed.
            if (definitionIndex < 0)
            {
                Feedback.Give("Unable to create block definition " + blockName);
                return false;
            }
            return true;
        }
    }
}
