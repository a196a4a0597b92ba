using Chonk.GroupingByDescriptor;
using Chonk.GroupingByMulti;
using Rhino;
using Rhino.Geometry;
using Utils;

namespace ChonkRhino8.IO
{
    internal partial class BlockReplacement
    {
        /// <summary>
        /// Adds one instance of the new definition where the picked objects were and one where each
        /// copy was, each with the attributes of the first object it replaces.
        /// </summary>
        private static void CreateReferences(RhinoDoc doc, ClusterByDescriptorCreator input, List<Cluster> clusters, Point3d basePoint, int definitionIndex)
        {
            // The definition's origin is the base point, so it is moved back there first.
            Transform placement = Transform.Translation(basePoint - Point3d.Origin);
            var geometries = input.Input.GeometriesDocument;
            AddReference(doc, definitionIndex, placement, geometries[input.Input.InputGeometryIndexes[0]].Id);
            foreach (Cluster cluster in clusters)
            {
                AddReference(doc, definitionIndex, cluster.Transform.ToRhinoTransform() * placement, geometries[cluster.Indexes[0]].Id);
            }
        }

        private static void AddReference(RhinoDoc doc, int definitionIndex, Transform xform, Guid replacedId)
        {
            doc.Objects.AddInstanceObject(definitionIndex, xform, doc.Objects.FindId(replacedId)?.Attributes);
        }
    }
}
