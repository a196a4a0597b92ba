using System;
using Rhino.Geometry;

namespace ChonkRhino8.Extensions;

internal static class TransformExtensions
{
    internal static bool HasReflection(this Transform transform)
    {
        //Checks for negative scaling values in transform.
        double m00 = transform.M00; // Scale along X-axis
        double m11 = transform.M11; // Scale along Y-axis
        double m22 = transform.M22; // Scale along Z-axis

        // Any negative diagonal entry counts as reflection, including a rotation of 180 degrees
        // about an axis, which also makes two diagonal entries negative.
        bool isReflectedA = m00 < 0 || m11 < 0 || m22 < 0;
        
        //Checks for negative determinant. Negative determinant also indicates reflection.
        double determinant = transform.Determinant;
        // Only a determinant near -1 (within 0.01) counts, so a scaled mirror with, for example,
        // determinant -8 is caught only by the diagonal check.
        bool isReflectedB = determinant < 0 && Math.Abs(determinant - -1) < 0.01;
            
        return isReflectedA || isReflectedB;
    }
    
    /// <summary>
    /// Reads the translation column of the 4x4 matrix.
    /// </summary>
    public static Vector3d Translation(this Transform transform) => new (transform.M03, transform.M13, transform.M23);
}
