/*
 * Builds the clustering input from a user selection. It reads the object types of the selected ids
 * and refuses the selection when any type is outside Converter.Settings.implementedObjectTypes.
 * For each selected type, it gathers candidate objects from the whole document and converts them
 * through MultiConversion. Points and text dots are taken in full. Curves, meshes, hatches and
 * breps are narrowed by cheap counts taken from the selection, but only when the selection itself
 * mixes several such counts.
 */
using Chonk.DocumentGeometries;
using Chonk.GroupingByDescriptor;
using Chonk;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using Converter;
using PluginUtils;
using ChonkRhino8.UI;

namespace ChonkRhino8.IO
{
    internal static class InputCreation
    {
        /// <summary>
        /// Returns null when the selection holds an unsupported type, after telling the user which
        /// types are unsupported. Callers must check for null.
        /// </summary>
        internal static ClusterByDescriptorCreator CreateInput(RhinoDoc doc, IReadOnlyCollection<Guid> ids)
        {

            HashSet<ObjectType> objectTypesSelection = ObjectTypesSelection(doc.Objects, ids);
            if (!ValidateObjectTypes(objectTypesSelection))
            {
                GiveFeedbackUnsupportedObjectTypes(objectTypesSelection);
                return null;
            }

            IDocumentGeometry[] geometriesDocument = GetAllParseableDocumentGeometry(doc, objectTypesSelection, ids);
            return new ClusterByDescriptorCreator(geometriesDocument, ids);
        }

        /// <summary>
        /// Uses a subset test, so an empty type set passes.
        /// </summary>
        internal static bool ValidateObjectTypes(HashSet<ObjectType> relevantObjectTypes)
        {
            if (!relevantObjectTypes.IsSubsetOf(Converter.Settings.implementedObjectTypes))
                return false;
            return true;
        }

        /// <summary>
        /// Only called after validation fails, so the list has at least one type. Last would throw
        /// on an empty list. With several types, the final one is appended after " or ".
        /// </summary>
        internal static void GiveFeedbackUnsupportedObjectTypes(HashSet<ObjectType> objectTypesSelection)
        {
            List<ObjectType> unsupportedObjectTypes = objectTypesSelection.Except(Converter.Settings.implementedObjectTypes).ToList();
            if (unsupportedObjectTypes.Count == 1)
                Feedback.Give("The following object type is not (yet) supported: " + unsupportedObjectTypes[0].ToString());
            else
                Feedback.Give("The following object types are not (yet) supported: " + string.Join(", ", unsupportedObjectTypes.TakeAllButLast()) + " or " + unsupportedObjectTypes.Last().ToString());
        }

        /// <summary>
        /// The selection ids go to both steps. They decide which document objects are candidates,
        /// and are then passed on unchanged to the creator in CreateInput.
        /// </summary>
        internal static IDocumentGeometry[] GetAllParseableDocumentGeometry(RhinoDoc doc, HashSet<ObjectType> relevantObjectTypes, IReadOnlyCollection<Guid> idsSelection)
        {
            Dictionary<ObjectType, IList<RhinoObject>> allDocumentObjects = GetDocumentObjects(doc.Objects, relevantObjectTypes, idsSelection);
            return MultiConversion.CreateDocumentGeometries(relevantObjectTypes, allDocumentObjects, doc);
        }

        /// <summary>
        /// Every relevant type among points, curves, text dots, meshes, hatches and breps gets
        /// exactly one dictionary entry. Any other relevant type gets none.
        /// </summary>
        internal static Dictionary<ObjectType, IList<RhinoObject>> GetDocumentObjects(ObjectTable objectTableDocument, HashSet<ObjectType> relevantObjectTypes, IReadOnlyCollection<Guid> idsSelection)
        {
            // This lookup is lazy. It is re-run by each Add method that enumerates
            // objectsSelection.
            IEnumerable<RhinoObject> objectsSelection = idsSelection.Select(id => objectTableDocument.FindId(id));

            Dictionary<ObjectType, IList<RhinoObject>> allDocumentObjects = new Dictionary<ObjectType, IList<RhinoObject>>();

            // Points and text dots have no count signature, so every one in the document is a
            // candidate.
            if (relevantObjectTypes.Contains(ObjectType.Point))
            {
                allDocumentObjects.Add(ObjectType.Point, objectTableDocument.GetObjectList(ObjectType.Point).ToList());
            }

            if (relevantObjectTypes.Contains(ObjectType.Curve))
            {
                AddCurves(objectTableDocument, objectsSelection, allDocumentObjects);
            }

            if (relevantObjectTypes.Contains(ObjectType.TextDot))
            {
                allDocumentObjects.Add(ObjectType.TextDot, objectTableDocument.GetObjectList(ObjectType.TextDot).ToList());
            }

            if (relevantObjectTypes.Contains(ObjectType.Mesh))
            {
                AddMeshes(objectTableDocument, objectsSelection, allDocumentObjects);
            }

            if (relevantObjectTypes.Contains(ObjectType.Hatch))
            {
                AddHatches(objectTableDocument, objectsSelection, allDocumentObjects);
            }

            if (relevantObjectTypes.Contains(ObjectType.Brep))
            {
                AddBreps(objectTableDocument, objectsSelection, allDocumentObjects);
            }
            return allDocumentObjects;
        }

        private static void AddCurves(ObjectTable objectTableDocument, IEnumerable<RhinoObject> objectsSelection, Dictionary<ObjectType, IList<RhinoObject>> allDocumentObjects)
        {
            // The cast holds because only curve objects are kept by the Where filter.
            IEnumerable<Curve> curvesSelection = objectsSelection.Where(o => o.ObjectType == ObjectType.Curve).Select(o => (Curve)o.Geometry);
            // Maps each span count in the selection to the degrees seen with it. Together these
            // form the signature a document curve must match.
            Dictionary<int, HashSet<int>> degreesBySpanCounts = new Dictionary<int, HashSet<int>>();
            foreach (Curve curveSelection in curvesSelection)
            {
                if (!degreesBySpanCounts.ContainsKey(curveSelection.SpanCount)) degreesBySpanCounts.Add(curveSelection.SpanCount, new HashSet<int>() { curveSelection.Degree });
                else degreesBySpanCounts[curveSelection.SpanCount].Add(curveSelection.Degree);
            }
            bool constrainType;
            // Filtering applies when the selection has several span counts, or one span count with
            // several degrees. A uniform selection, such as all span count 4 and degree 3, keeps
            // every document curve unfiltered.
            if (degreesBySpanCounts.Keys.Count != 1) constrainType = true;
            else constrainType = degreesBySpanCounts.First().Value.Count > 1;
            var documentCurves = objectTableDocument.GetObjectList(ObjectType.Curve).ToList();
            if (constrainType)
            {
                List<RhinoObject> documentCurvesConstrained = new List<RhinoObject>();
                for (int i = 0; i < documentCurves.Count; i++)
                {
                    RhinoObject documentCurve = documentCurves[i];
                    Curve curveGeometry = (Curve)documentCurve.Geometry;
                    // A curve passes only if its span count and its degree appear together. For
                    // example, with the selection {2: {3}, 4: {1}}, a curve with span 2 and degree
                    // 1 is dropped.
                    if (degreesBySpanCounts.ContainsKey(curveGeometry.SpanCount) && degreesBySpanCounts[curveGeometry.SpanCount].Contains(curveGeometry.Degree))
                    {
                        documentCurvesConstrained.Add(documentCurve);
                    }
                }
                allDocumentObjects.Add(ObjectType.Curve, documentCurvesConstrained);
            }
            else
            {
                allDocumentObjects.Add(ObjectType.Curve, documentCurves);
            }
        }

        private static void AddMeshes(ObjectTable objectTableDocument, IEnumerable<RhinoObject> objectsSelection, Dictionary<ObjectType, IList<RhinoObject>> allDocumentObjects)
        {
            // The signature is the mesh face count. With selected meshes of 12 and 20 faces, only
            // document meshes of 12 or 20 faces are kept. With a single face count, all meshes
            // pass.
            HashSet<int> meshFacesCounts = objectsSelection.Where(o => o.ObjectType == ObjectType.Mesh).Select(o => (Mesh)o.Geometry).Select(b => b.Faces.Count).Distinct().ToHashSet();
            var documentMeshes = objectTableDocument.GetObjectList(ObjectType.Mesh).ToList();
            if (meshFacesCounts.Count > 1)
            {
                List<RhinoObject> documentMeshesConstrained = new List<RhinoObject>();
                for (int i = 0; i < documentMeshes.Count; i++)
                {
                    RhinoObject documentMesh = documentMeshes[i];
                    Mesh meshGeometry = (Mesh)documentMesh.Geometry;
                    if (meshFacesCounts.Contains(meshGeometry.Faces.Count))
                    {
                        documentMeshesConstrained.Add(documentMesh);
                    }
                }
                allDocumentObjects.Add(ObjectType.Mesh, documentMeshesConstrained);
            }
            else
            {
                allDocumentObjects.Add(ObjectType.Mesh, documentMeshes);
            }
        }

        private static void AddHatches(ObjectTable objectTableDocument, IEnumerable<RhinoObject> objectsSelection, Dictionary<ObjectType, IList<RhinoObject>> allDocumentObjects)
        {
            HashSet<int> hatchSegmentCounts = objectsSelection.Where(o => o.ObjectType == ObjectType.Hatch).Select(o => (Hatch)o.Geometry).Select(h => h.Get3dCurves(true).Sum(c => c.SpanCount)).Distinct().ToHashSet();
            var documentHatches = objectTableDocument.GetObjectList(ObjectType.Hatch).ToList();
            // As with meshes, filtering only happens when the selection holds more than one
            // distinct signature.
            if (hatchSegmentCounts.Count > 1)
            {
                List<RhinoObject> documentHatchesConstrained = new List<RhinoObject>();
                for (int i = 0; i < documentHatches.Count; i++)
                {
                    RhinoObject documentHatch = documentHatches[i];
                    Hatch hatchGeometry = (Hatch)documentHatch.Geometry;
                    if (hatchSegmentCounts.Contains(hatchGeometry.Get3dCurves(true).Sum(c => c.SpanCount)))
                    {
                        documentHatchesConstrained.Add(documentHatch);
                    }
                }
                allDocumentObjects.Add(ObjectType.Hatch, documentHatchesConstrained);
            }
            else
            {
                allDocumentObjects.Add(ObjectType.Hatch, documentHatches);
            }
        }

        private static void AddBreps(ObjectTable objectTableDocument, IEnumerable<RhinoObject> objectsSelection, Dictionary<ObjectType, IList<RhinoObject>> allDocumentObjects)
        {
            IEnumerable<Brep> brepsSelection = objectsSelection.Where(o => o.ObjectType == ObjectType.Brep).Select(o => (Brep)o.Geometry);
            // Keyed by face count, holding the vertex counts seen with each. This is the brep
            // counterpart of the curve span/degree map.
            Dictionary<int, HashSet<int>> vertexCountsByFaceCounts = new Dictionary<int, HashSet<int>>();
            foreach (var brepSelection in brepsSelection)
            {
                int faceCount = brepSelection.Faces.Count;
                if (vertexCountsByFaceCounts.ContainsKey(faceCount)) vertexCountsByFaceCounts[faceCount].Add(brepSelection.Vertices.Count);
                else vertexCountsByFaceCounts.Add(faceCount, new HashSet<int>() { brepSelection.Vertices.Count });
            }
            bool constrainType;
            // Filtering is skipped only when all selected breps share a single face count and a
            // single vertex count.
            if (vertexCountsByFaceCounts.Keys.Count != 1) constrainType = true;
            else constrainType = vertexCountsByFaceCounts.First().Value.Count > 1;
            var documentBreps = objectTableDocument.GetObjectList(ObjectType.Brep).ToList();
            if (constrainType)
            {
                List<RhinoObject> documentBrepsConstrained = new List<RhinoObject>();
                for (int i = 0; i < documentBreps.Count; i++)
                {
                    RhinoObject documentBrep = documentBreps[i];
                    Brep brepGeometry = (Brep)documentBrep.Geometry;
                    // A document brep must match both a face count and a vertex count seen
                    // together in the selection. For example, with {6: {8}}, a six-face brep with
                    // 10 vertices is dropped.
                    if (vertexCountsByFaceCounts.ContainsKey(brepGeometry.Faces.Count) && vertexCountsByFaceCounts[brepGeometry.Faces.Count].Contains(brepGeometry.Vertices.Count))
                    {
                        documentBrepsConstrained.Add(documentBrep);
                    }
                }
                allDocumentObjects.Add(ObjectType.Brep, documentBrepsConstrained);
            }
            else
            {
                allDocumentObjects.Add(ObjectType.Brep, documentBreps);
            }
        }

        /// <summary>
        /// Repeated types collapse in the set, so ten selected curves yield the single entry Curve.
        /// </summary>
        internal static HashSet<ObjectType> ObjectTypesSelection(this ObjectTable objectTableDocument, IEnumerable<Guid> interest)
        {
            HashSet<ObjectType> relevantObjectTypes = new HashSet<ObjectType>();
            foreach (Guid interestId in interest)
            {
                RhinoObject interestedObject = objectTableDocument.Find(interestId);
                relevantObjectTypes.Add(interestedObject.ObjectType);
            }
            return relevantObjectTypes;
        }
    }
}
