/*
 * Combines geometry into one bounding box by asking each object for its quick, non-accurate box
 * and unioning those into a box that starts unset.
 */
using Rhino.Collections;
using Rhino.Geometry;

namespace ChonkRhino8;

internal static class Geometry
{
    internal static BoundingBox CreateBoundingBox(IEnumerable<GeometryBase> geometries)
    {
        return CreateBoundingBox(geometries.Select(g => g.GetBoundingBox(false)));
    }

    private static BoundingBox CreateBoundingBox(IEnumerable<BoundingBox> boundingBoxes)
    {
        // Starting from Unset means an empty input returns the unset box unchanged.
        var bbox = BoundingBox.Unset;
        foreach (var box in boundingBoxes) bbox.Union(box);

        return bbox;
    }
}
