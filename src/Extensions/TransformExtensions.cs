using System;
using Rhino.Geometry;

namespace ChonkRhino8.Extensions;

internal static class TransformExtensions
{
    internal static bool HasReflection(this Transform transform)
    {
        //Checks for negative determinant, which indicates reflection at any scale. Negative
        //diagonal entries alone do not: a rotation of 180 degrees about an axis has two.
        double determinant = transform.Determinant;
        return determinant < 0;
    }
    
    /// <summary>
    /// Reads the translation column of the 4x4 matrix.
    /// </summary>
    public static Vector3d Translation(this Transform transform) => new (transform.M03, transform.M13, transform.M23);
}
