using MathNet.Spatial.Euclidean;
using Rhino.Geometry;
using Plane = Rhino.Geometry.Plane;

namespace Utils;

/// <summary>
/// Conversions between the core's MathNet types and Rhino's.
/// </summary>
public static class Geometry
{
    public static Point3d ToRhinoPoint(this Point3D point) => new(point.X, point.Y, point.Z);

    public static Point3D ToPoint3D(this Point3d point) => new(point.X, point.Y, point.Z);

    public static Plane ToRhinoPlane(this CoordinateSystem frame) =>
        new(frame.Origin.ToRhinoPoint(), new Vector3d(frame.XAxis.X, frame.XAxis.Y, frame.XAxis.Z),
            new Vector3d(frame.YAxis.X, frame.YAxis.Y, frame.YAxis.Z));

    /// <summary>
    /// The same 4x4 matrix as a Rhino transform.
    /// </summary>
    public static Transform ToRhinoTransform(this CoordinateSystem transform)
    {
        var rhinoTransform = Transform.Identity;
        for (int row = 0; row < 4; row++)
        for (int column = 0; column < 4; column++)
            rhinoTransform[row, column] = transform[row, column];
        return rhinoTransform;
    }
}
