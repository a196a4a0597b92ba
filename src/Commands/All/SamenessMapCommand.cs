/*
 * Toggles a viewport overlay that colors each object by the size of the descriptor cluster it
 * falls into. The overlay covers the visible, supported objects in the current selection, or in
 * the whole file when nothing is selected. CommandLogic collects the object ids and converts them
 * to document geometries. It clusters them with ClusterByDescriptorCreator and turns every cluster
 * member into an OverlayItem, whose color CountToColor derives from the cluster size. The static
 * conduit field holds the one active overlay. Running the command again in the same document while
 * the overlay is enabled turns it off instead of rebuilding it.
 */
using Chonk.DocumentGeometries;
using Chonk.GroupingByDescriptor;
using ChonkRhino8.Extensions;
using Converter;
using PluginUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Utils;
using Point = Rhino.Geometry.Point;

namespace ChonkRhino8.Commands.All;

public class SamenessMapCommand : ChonkBaseCommand
{
    /// <summary>
    /// Pairs an object id with its cluster size and a color computed once, so the conduit can
    /// redraw every frame without recomputing colors.
    /// </summary>
    private sealed class OverlayItem
    {
        public Guid Id { get; }
        public int Count { get; }
        public Color Color { get; }

        public OverlayItem(Guid id, int count, Color color)
        {
            Id = id;
            Count = count;
            Color = color;
        }
    }

    /// <summary>
    /// Draws each overlay item after Rhino has drawn the regular objects, so the colored copies
    /// appear over the normal display.
    /// </summary>
    private sealed class SamenessConduit : DisplayConduit
    {
        private const int wireThickness = 4;
        private const double brepTransparency = 0.55;
        /// <summary>
        /// Shared by reference with the list built in CommandLogic, and its order is the draw
        /// order, so later items are painted over earlier ones.
        /// </summary>
        private readonly List<OverlayItem> overlayItems;

        public RhinoDoc Doc { get; }

        public SamenessConduit(RhinoDoc doc, List<OverlayItem> overlayItems)
        {
            Doc = doc;
            this.overlayItems = overlayItems;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);

            foreach (OverlayItem item in overlayItems)
            {
                // The id is resolved again on every frame, so an object deleted after the overlay
                // was built is skipped rather than drawn from stale geometry.
                RhinoObject rhinoObject = Doc.Objects.FindId(item.Id);
                if (rhinoObject == null)
                {
                    continue;
                }

                // Top-level objects start with the identity transform, and only block contents get
                // a composed placement transform in DrawInstanceReference.
                DrawGeometry(e, rhinoObject.Geometry, Transform.Identity, item.Color);
            }
        }

        private void DrawGeometry(DrawEventArgs e, GeometryBase geometry, Transform transform, Color color)
        {
            // Any object type not listed here falls through silently and is not drawn.
            switch (geometry.ObjectType)
            {
                case ObjectType.Point:
                    DrawPoint(e, (Point)geometry, transform, color);
                    break;

                case ObjectType.Curve:
                    DrawCurve(e, (Curve)geometry, transform, color);
                    break;

                case ObjectType.Brep:
                    DrawBrep(e, (Brep)geometry, transform, color);
                    break;

                case ObjectType.Mesh:
                    DrawMesh(e, (Mesh)geometry, transform, color);
                    break;

                case ObjectType.Hatch:
                    DrawHatch(e, (Hatch)geometry, transform, color);
                    break;

                case ObjectType.InstanceReference:
                    DrawInstanceReference(e, (InstanceReferenceGeometry)geometry, transform, color);
                    break;
            }
        }

        private static void DrawPoint(DrawEventArgs e, Point point, Transform transform, Color color)
        {
            Point3d location = point.Location;
            location.Transform(transform);
            e.Display.DrawPoint(location, PointStyle.Simple, 5, color);
        }

        private static void DrawCurve(DrawEventArgs e, Curve curve, Transform transform, Color color)
        {
            // The curve is drawn from a copy so that applying the transform never alters the
            // geometry owned by the document or the block definition.
            Curve transformedCurve = curve.DuplicateCurve();
            transformedCurve.Transform(transform);
            e.Display.DrawCurve(transformedCurve, color, wireThickness);
        }

        private static void DrawBrep(DrawEventArgs e, Brep brep, Transform transform, Color color)
        {
            Brep transformedBrep = brep.DuplicateBrep();
            transformedBrep.Transform(transform);
            using DisplayMaterial material = new(color, brepTransparency);
            // The material is disposed when the method returns, and its transparency of 0.55 lets
            // the objects underneath show through the shaded faces.
            e.Display.DrawBrepShaded(transformedBrep, material);
            e.Display.DrawBrepWires(transformedBrep, color, wireThickness);
        }

        private static void DrawMesh(DrawEventArgs e, Mesh mesh, Transform transform, Color color)
        {
            Mesh transformedMesh = mesh.DuplicateMesh();
            transformedMesh.Transform(transform);

            // Meshes are drawn only as their silhouette outlines for the current viewport, not
            // shaded, so the outlines are recomputed per viewport and per frame.
            foreach (Polyline outline in transformedMesh.GetOutlines(e.Viewport))
            {
                e.Display.DrawPolyline(outline, color, wireThickness);
            }
        }

        private static void DrawHatch(DrawEventArgs e, Hatch hatch, Transform transform, Color color)
        {
            Hatch transformedHatch = (Hatch)hatch.Duplicate();
            transformedHatch.Transform(transform);
            // The transparent background color means only the hatch fill itself is drawn in the
            // overlay color.
            e.Display.DrawHatch(transformedHatch, color, Color.Transparent);
        }

        private void DrawInstanceReference(DrawEventArgs e,
            InstanceReferenceGeometry instanceReference,
            Transform transform,
            Color color)
        {
            // A reference whose definition cannot be found draws nothing.
            InstanceDefinition definition = Doc.InstanceDefinitions.FindId(instanceReference.ParentIdefId);
            if (definition == null)
            {
                return;
            }

            foreach (RhinoObject rhinoObject in definition.GetObjects())
            {
                // Transforms compose through nesting. A top-level block A draws its children with
                // A.Xform, and a block B nested inside A draws its children with A.Xform *
                // B.Xform.
                DrawGeometry(e,
                    rhinoObject.Geometry,
                    transform * instanceReference.Xform,
                    color);
            }
        }
    }

    /// <summary>
    /// Sets how fast the color moves along the palette as cluster size grows, through t = 1 -
    /// 1/count^exponent in CountToColor.
    /// </summary>
    private const double countCompressionExponent = 2;
    /// <summary>
    /// Four evenly spaced color stops with alpha 220. SamplePalette maps t = 0 to the first stop
    /// and t = 1 to the last.
    /// </summary>
    private static readonly Color[] palette =
    {
        Color.FromArgb(220, 211, 47, 47),
        Color.FromArgb(220, 245, 158, 11),
        Color.FromArgb(220, 54, 162, 235),
        Color.FromArgb(220, 16, 62, 92),
    };

    /// <summary>
    /// The field is static, so the overlay survives between command runs, and only one overlay
    /// exists at a time across all open documents.
    /// </summary>
    private static SamenessConduit conduit;

    public override string EnglishName => "SamenessMap";

    public override Result CommandLogic(RhinoDoc doc)
    {
        // The toggle-off only happens for the same document. Running the command in another
        // document replaces the existing overlay.
        if (conduit?.Enabled == true && conduit.Doc == doc)
        {
            DisableOverlay();
            Feedback.Give("Sameness overlay disabled.");
            return Result.Success;
        }

        // Any current selection narrows the scope to the selected objects; otherwise every object
        // in the document is a candidate.
        bool selectionScope = HasSelection(doc);
        List<Guid> objectIds = GetRelevantObjectIds(doc, selectionScope);
        if (objectIds.None())
        {
            DisableOverlay();
            Feedback.Give(selectionScope
                ? "No visible supported geometry found in the current selection."
                : "No visible supported geometry found to visualize.");
            return Result.Failure;
        }

        // The conversion may yield fewer geometries than ids, and that difference is reported as
        // skipped in the final message.
        IDocumentGeometry[] geometriesDocument = Converter.MultiConversion
            .GetDocumentGeometries(objectIds.ToHashSet(), doc);
        if (geometriesDocument.Length == 0)
        {
            DisableOverlay();
            Feedback.Give("Chonk could not parse any visible supported geometry in the file.");
            return Result.Failure;
        }

        ClusterByDescriptorCreator clusterByDescriptor = new(geometriesDocument);
        List<OverlayItem> overlayItems = CreateOverlayItems(clusterByDescriptor);
        if (overlayItems.None())
        {
            DisableOverlay();
            Feedback.Give("No geometry could be visualized.");
            return Result.Failure;
        }

        // Any previous overlay, possibly in another document, is removed before the new one is
        // installed.
        DisableOverlay();
        conduit = new SamenessConduit(doc, overlayItems) { Enabled = true };
        doc.Views.Redraw();

        // A singleton is an object whose cluster contains only itself, so its count is 1.
        int singletonCount = overlayItems.Count(i => i.Count == 1);
        int skippedCount = objectIds.Count - geometriesDocument.Length;
        string scopeLabel = selectionScope ? "selection" : "visible file";
        string message = $"Sameness overlay active for {overlayItems.Count} geometries in {clusterByDescriptor.ClustersByDescriptor.Count} groups within the {scopeLabel}. Singletons: {singletonCount}.";
        if (skippedCount > 0)
        {
            message += $" Skipped {skippedCount} unsupported or unparseable geometries.";
        }

        message += $" Run {EnglishName} again to disable the overlay.";
        Feedback.Give(message);

        return Result.Success;
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        return RunChonkCommand(doc, CommandLogic);
    }

    private static bool HasSelection(RhinoDoc doc)
    {
        return doc.Objects.GetSelectedObjects(includeLights: false,
            includeGrips: false).Any();
    }

    private static List<Guid> GetRelevantObjectIds(RhinoDoc doc, bool selectionScope)
    {
        // An object counts as visible here only by whether its layer is in the visible layer set.
        HashSet<int> visibleLayerIndexes = doc.Layers.VisibleLayerIndexes().ToHashSet();

        // Objects that belong to block definitions are excluded, and only types listed in
        // Settings.implementedObjectTypes are kept. Sorting by id keeps the input order
        // deterministic for the same set of objects.
        return (selectionScope
                ? doc.Objects.GetSelectedObjects(includeLights: false,
                        includeGrips: false)
                    .AsEnumerable()
                : doc.Objects.AsEnumerable())
            .Where(o => visibleLayerIndexes.Contains(o.Attributes.LayerIndex))
            .Where(o => !o.Attributes.IsInstanceDefinitionObject)
            .Where(o => Settings.implementedObjectTypes.Contains(o.ObjectType))
            .Select(o => o.Id)
            .OrderBy(id => id)
            .ToList();
    }

    private static List<OverlayItem> CreateOverlayItems(
        ClusterByDescriptorCreator clusterByDescriptor)
    {
        List<OverlayItem> overlayItems = new();

        foreach (ClusterByDescriptor cluster in clusterByDescriptor
                     .ClustersByDescriptor)
        {
            // Every member of a cluster gets the same count and color.
            int count = cluster.MatchByDescriptors.Count;
            Color color = CountToColor(count);

            foreach (MatchByDescriptor match in cluster.MatchByDescriptors)
            {
                // GeometryIndex points into the creator's GeometriesDocument array, which is how a
                // cluster member is mapped back to its Rhino object id.
                Guid objectId = clusterByDescriptor
                    .Input.GeometriesDocument[match.GeometryIndex]
                    .Id;
                overlayItems.Add(new OverlayItem(objectId, count, color));
            }
        }

        // Largest clusters come first, so the conduit draws them first and singletons are painted
        // last, on top.
        return overlayItems
            .OrderByDescending(i => i.Count)
            .ToList();
    }

    /// <summary>
    /// Calling this with no overlay is a no-op. The redraw targets the document the conduit was
    /// created for, which may differ from the current command's document.
    /// </summary>
    private static void DisableOverlay()
    {
        if (conduit == null)
        {
            return;
        }

        RhinoDoc doc = conduit.Doc;
        conduit.Enabled = false;
        conduit = null;
        doc.Views.Redraw();
    }

    /// <summary>
    /// Worked values: count 1 gives t = 0, the first stop. Count 2 gives t = 0.75, count 3 gives
    /// about 0.889, and count 10 gives 0.99. Large clusters approach the last stop without reaching
    /// it, and counts below 1 are treated as 1.
    /// </summary>
    private static Color CountToColor(int count)
    {
        int clampedCount = Math.Max(count, 1);
        double t = 1.0 - 1.0 / Math.Pow(clampedCount, countCompressionExponent);
        return SamplePalette(t);
    }

    /// <summary>
    /// With four stops, t = 0.75 scales to 2.25, so it blends stops 2 and 3 at 0.25. When t = 1,
    /// scaledT is 3, both indexes are 3 and localT is 0, which keeps upperIndex inside the array.
    /// </summary>
    private static Color SamplePalette(double t)
    {
        double clampedT = Math.Max(0.0, Math.Min(1.0, t));
        double scaledT = clampedT * (palette.Length - 1);
        int lowerIndex = (int)Math.Floor(scaledT);
        int upperIndex = Math.Min(lowerIndex + 1, palette.Length - 1);
        double localT = scaledT - lowerIndex;

        return Lerp(palette[lowerIndex], palette[upperIndex], localT);
    }

    /// <summary>
    /// Each ARGB channel is interpolated linearly and rounded to the nearest integer.
    /// </summary>
    private static Color Lerp(Color a, Color b, double t)
    {
        double clampedT = Math.Max(0.0, Math.Min(1.0, t));
        int alpha = (int)Math.Round(a.A + (b.A - a.A) * clampedT);
        int red = (int)Math.Round(a.R + (b.R - a.R) * clampedT);
        int green = (int)Math.Round(a.G + (b.G - a.G) * clampedT);
        int blue = (int)Math.Round(a.B + (b.B - a.B) * clampedT);

        return Color.FromArgb(alpha, red, green, blue);
    }
}
