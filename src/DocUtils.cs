/*
 * Zooms the active viewport to the combined bounding box of the given document objects, enlarged
 * on every axis so the objects sit well inside the view.
 */
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;

namespace ChonkRhino8;

internal class DocUtils
{
    internal static void ZoomSelected(RhinoDoc doc, IEnumerable<Guid> ids)
    {
        var file3dmObjects = ids.Select(id => doc.Objects.FindId(id));
        var file3dmGeometries = file3dmObjects.Select(o => o.Geometry);
        var boundingBox = Geometry.CreateBoundingBox(file3dmGeometries);

        // Exclude starting geometry without volume or area
        if (boundingBox.Area == 0) return;

        // Each offset is three times the box's extent on that axis, and Inflate applies it on both
        // sides, so a box 2 units wide grows to 14.
        var offsetX = (boundingBox.Max.X - boundingBox.Min.X) * 3;
        var offsetY = (boundingBox.Max.Y - boundingBox.Min.Y) * 3;
        var offsetZ = (boundingBox.Max.Z - boundingBox.Min.Z) * 3;
        boundingBox.Inflate(offsetX, offsetY, offsetZ);
        doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(boundingBox);
    }
}
