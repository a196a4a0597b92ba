/*
 * Gives a flat or degenerate bounding box a small thickness on each axis whose extent is zero, and
 * exposes per-axis extents.
 */
using Rhino.Geometry;

namespace ChonkRhino8.Extensions;

internal static class BoundingBoxExtensions
{
    /// <summary>
    /// Rewrites the caller's box through ref. Example: min (0,0,0) and max (2,3,0) give DiffZ 0, so
    /// max becomes (2,3,0.001) and the volume becomes 0.006.
    /// </summary>
    internal static void EnsureVolume(this ref BoundingBox boundingBox)
    {
        if(boundingBox.Volume != 0) 
        {
            return;
        }

        Point3d min = boundingBox.Min;
        Point3d max = boundingBox.Max;
               
        if(boundingBox.DiffX() == 0)
        {
            max.X = max.X + 0.001;
        }

        if(boundingBox.DiffY() == 0)
        {
            max.Y = max.Y + 0.001;
        }

        if(boundingBox.DiffZ() == 0)
        {
            max.Z = max.Z + 0.001;    
        }
        boundingBox = new BoundingBox(min, max);
    }

    internal static double DiffX(this BoundingBox boundingBox) => 
        boundingBox.Max.X - boundingBox.Min.X;

    internal static double DiffY(this BoundingBox boundingBox) =>
        boundingBox.Max.Y - boundingBox.Min.Y;
    
    internal static double DiffZ(this BoundingBox boundingBox) =>
        boundingBox.Max.Z - boundingBox.Min.Z;
}
