/*
 * Draws diff results as overlays: each geometry is duplicated, moved by a transform and drawn in
 * the given color. Block instances are expanded through the definitions of whichever document they
 * belong to, chosen by a flag that selects the open model or the other file. The comparison's
 * transforms are turned into Rhino transforms before drawing.
 */
using Rhino.Display;
using Rhino.Geometry;
using Utils;
using CoordinateSystem = MathNet.Spatial.Euclidean.CoordinateSystem;

namespace ChonkRhino8.UI;

internal partial class DiffConduit
{
    private static Transform Convert3dmTransform(CoordinateSystem transform) => transform.ToRhinoTransform();

    /// <summary>
    /// Draws a transformed duplicate of the geometry, so neither document's own object changes.
    /// Block instances are drawn through their definition in the open model (internal) or in the
    /// other file; other object types are not drawn.
    /// </summary>
    private void DrawTransformedGeometry(DrawEventArgs e, GeometryBase geometry, Transform transform,
        System.Drawing.Color color, bool internalDocument)
    {
        switch (geometry)
        {
            case Brep brep:
                DrawBrep(e, brep.DuplicateBrep(), transform, color);
                break;

            case Curve curve:
                // Transform changes the curve in place, so working on the duplicate leaves the
                // document's object where it was.
                var transformedCurve = curve.DuplicateCurve();
                transformedCurve.Transform(transform);
                e.Display.DrawCurve(transformedCurve, color, thicknessWire);
                break;

            case Mesh mesh:
                var transformedMesh = mesh.DuplicateMesh();
                transformedMesh.Transform(transform);
                foreach (var outline in transformedMesh.GetOutlines(e.Viewport))
                    e.Display.DrawPolyline(outline, color, thicknessWire);
                break;

            case Point point:
                // Point3d is a value type, so transforming this local copy moves nothing in the
                // document.
                var location = point.Location;
                location.Transform(transform);
                e.Display.DrawPoint(location, PointStyle.Simple, thicknessWire, color);
                break;

            case Hatch hatch:
                var transformedHatch = (Hatch)hatch.Duplicate();
                transformedHatch.Transform(transform);
                e.Display.DrawHatch(transformedHatch, color, color);
                break;

            case InstanceReferenceGeometry instance:
                // Multiplying transform by instance.Xform places each definition object by the
                // instance first and then by the diff transform. Nested instances recurse with the
                // combined transform.
                foreach (var definitionGeometry in GetDefinitionGeometries(instance.ParentIdefId, internalDocument))
                    DrawTransformedGeometry(e, definitionGeometry, transform * instance.Xform, color, internalDocument);
                break;
        }
    }

    private IEnumerable<GeometryBase> GetDefinitionGeometries(Guid definitionId, bool internalDocument)
    {
        // An unknown definition id yields an empty sequence, so the instance is simply not drawn.
        if (internalDocument)
        {
            var definition = DocInternal.InstanceDefinitions.FindId(definitionId);
            return definition == null
                ? Enumerable.Empty<GeometryBase>()
                : definition.GetObjects().Select(o => o.Geometry);
        }

        // The other file's definition lists object ids only, so each id is looked up in that
        // file's object table, and ids with no object are skipped.
        var externalDefinition = DocExternal.AllInstanceDefinitions.FindId(definitionId);
        return externalDefinition == null
            ? Enumerable.Empty<GeometryBase>()
            : externalDefinition.GetObjectIds().Select(id => DocExternal.Objects.FindId(id)?.Geometry)
                .Where(g => g != null);
    }
}
