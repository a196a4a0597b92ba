/*
 * Handles object picking, selection feedback and debug drawing for the commands. GetInput prompts
 * for objects of a fixed set of types and returns their ids. Its tolerance option writes into
 * Globals.absoluteTolerance. SelectGeometries selects ids and reports how many.
 * ProximityNetworkConduit draws a fixed set of lines, and Visualization adds plane axes and
 * numbered text dots to the document as real objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chonk;
using Chonk.GroupingByDescriptor;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Display;
using Utils;
using Converter;

namespace ChonkRhino8.IO
{
    internal static class IO
    {
        const ObjectType objectTypeFilter = (ObjectType.InstanceReference | ObjectType.Curve | ObjectType.Brep | ObjectType.Mesh
                                             | ObjectType.Point | ObjectType.Hatch);
        
        internal static List<Guid> GetInput()
        {
            List<Guid> objectIds = new List<Guid>();
            
            // Prompts again while successful rounds have produced no ids.
            do
            {
                // Rebuilt each round from the global, so the option shows the latest tolerance;
                // values are limited to 1e-9 through 1e11.
                OptionDouble optionDouble = new OptionDouble(Globals.absoluteTolerance, 0.000000001, 100000000000.0);

                GetObject getObjects = new GetObject();
                getObjects.GeometryFilter = objectTypeFilter;
                getObjects.AddOptionDouble("Tolerance", ref optionDouble, "Tolerance");
                getObjects.SetCommandPrompt("Select curves, hatches, meshes, breps, points, and/or block instances");
                // Asks for at least one object, with no upper limit.
                getObjects.GetMultiple(1, 0);
                if (getObjects.CommandResult() != Rhino.Commands.Result.Success)
                {
                    // The loop repeats only while the list is empty, so a cancel always returns an
                    // empty list.
                    return objectIds;
                }
                
                ObjRef[] pickedObjects = getObjects.Objects();
                objectIds.AddRange(pickedObjects.Select(o => o.ObjectId));
                
                // The tolerance option is applied only after a successful round.
                Globals.absoluteTolerance = optionDouble.CurrentValue;
                
            } while (!objectIds.Any());
            
            // Sorting by Guid makes the result independent of the order of picking.
            return objectIds.OrderBy(g => g).ToList();
        }
        
        internal static void SelectGeometries(this RhinoDoc doc, IEnumerable<Guid> geometries, string prompt)
        {
            doc.Objects.Select(geometries);
            
            Feedback.Give($"Selected {geometries.Count()} {prompt}.");
            doc.Views.Redraw();
        }
    }

    internal class ProximityNetworkConduit : DisplayConduit
    { 
        internal IEnumerable<Line> Lines { get; }
        
        internal ProximityNetworkConduit(IEnumerable<Line> lines) => Lines = lines;
        
        /// <summary>
        /// Adding the lines' bounds keeps them within zoom extents and view clipping; nothing is
        /// added when there are no lines.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if(Lines == null || Lines.None())
            {
                return;
            }
            
            BoundingBox bbox = Geometry.CreateBoundingBox(Lines.Select(l => new LineCurve(l)));
            e.IncludeBoundingBox(bbox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if(Lines == null || Lines.None())
            {
                return;
            }
            
            // Drawn after the document objects, all in one color.
            e.Display.DrawLines(Lines, System.Drawing.Color.Chartreuse);
        }
    }
    
    internal static class Visualization
    {
        internal static void VisualizeDebugPlanes(RhinoDoc doc, ClusterByDescriptorCreator input)
        {
            //Shows the plane/frame that the algorithm is finding in the geometries
            foreach (var geometry in input.Input.GeometriesDocument)
            {
                Plane descriptorPlane = Chonk.GroupingByMulti.TransformCreation.GetPlane(geometry.DescriptorPoints).ToRhinoPlane();
                AddDebugPlane(doc, descriptorPlane);
            }
        }

        internal static void AddDebugPlane(RhinoDoc doc, Plane plane)
        {
            // Axis lengths 1, 0.5 and 0.25 tell X, Y and Z apart; the lines become document
            // objects rather than conduit drawings.
            doc.Objects.AddLine(new Line(plane.Origin, plane.XAxis, 1));
            doc.Objects.AddLine(new Line(plane.Origin, plane.YAxis, 0.5));
            doc.Objects.AddLine(new Line(plane.Origin, plane.ZAxis, 0.25));    
        }
        /// <summary>
        /// Dot "0" marks the first descriptor point of the first input geometry, and dot i+1 marks
        /// that of cluster i's first geometry. Three clusters give four dots, 0 to 3, and all four
        /// ids are returned. Needs at least one input index and a non-empty Indexes in each
        /// cluster.
        /// </summary>
        internal static IEnumerable<Guid> AddTextDotsClusters(RhinoDoc doc, List<Chonk.GroupingByMulti.Cluster> clusters,  ClusterByDescriptorCreator clusterByDescriptor)
        {
            List<Guid> dots = new List<Guid>();
            
            Guid dotId = doc.Objects.AddTextDot("0", clusterByDescriptor.Input.GeometriesDocument[clusterByDescriptor.Input.InputGeometryIndexes[0]].DescriptorPoints[0].ToRhinoPoint());
            dots.Add(dotId);
            
            for (int i = 0; i < clusters.Count; i++)
            {
                Point3d p = clusterByDescriptor.Input.GeometriesDocument[clusters[i].Indexes[0]].DescriptorPoints[0].ToRhinoPoint();
                dotId = doc.Objects.AddTextDot((i+1).ToString(), p);
                dots.Add(dotId);
            }
            
            return dots;
        }
    }
}
