using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;

namespace Chonk.GroupingByMulti;

public static class TransformCreation
{
    /// <summary>
    /// A frame made from the points in their order: the origin at the first point, the X axis toward
    /// the next distinct point and the XY plane through the next point off that line. Missing
    /// directions are completed with perpendicular ones.
    /// </summary>
    public static CoordinateSystem GetPlane(Point3D[] points)
    {
        Point3D origin = points[0];
        Vector3D? x = points.Skip(1).Select(p => (Vector3D?)(p - origin)).FirstOrDefault(v => v.Value.Length > Globals.absoluteTolerance);
        UnitVector3D xAxis = x?.Normalize() ?? UnitVector3D.XAxis;
        Vector3D? z = points.Skip(1).Select(p => (Vector3D?)xAxis.CrossProduct(p - origin))
            .FirstOrDefault(v => v.Value.Length > Globals.absoluteTolerance);
        UnitVector3D zAxis = z?.Normalize() ?? xAxis.Orthogonal;
        return new CoordinateSystem(origin, xAxis, zAxis.CrossProduct(xAxis), zAxis);
    }

    /// <summary>
    /// Finds the isometry (rotation, reflection allowed, and translation), or with allowScale the
    /// similarity, that maps each point of <paramref name="from"/> onto the point of
    /// <paramref name="to"/> at the same position, in the least-squares sense. It succeeds when every
    /// mapped point lies within <paramref name="tolerance"/> of its target.
    /// </summary>
    public static bool TryFit(IReadOnlyList<Point3D> from, IReadOnlyList<Point3D> to, double tolerance,
        bool allowScale, out CoordinateSystem transform)
    {
        transform = null;
        if (from.Count != to.Count || from.Count == 0) return false;

        Vector3D centroidFrom = Centroid(from);
        Vector3D centroidTo = Centroid(to);
        Matrix<double> covariance = Matrix<double>.Build.Dense(3, 3);
        double varianceFrom = 0;
        for (int i = 0; i < from.Count; i++)
        {
            Vector3D a = from[i].ToVector3D() - centroidFrom;
            Vector3D b = to[i].ToVector3D() - centroidTo;
            covariance += Vector<double>.Build.DenseOfArray(new[] { b.X, b.Y, b.Z })
                .OuterProduct(Vector<double>.Build.DenseOfArray(new[] { a.X, a.Y, a.Z }));
            varianceFrom += a.DotProduct(a);
        }

        // The orthogonal matrix closest to the covariance (orthogonal Procrustes). A rotation is
        // tried first; a reflection is taken only where no rotation fits, so a mirrored copy is found
        // and a flat shape that fits either way is not taken as mirrored.
        var svd = covariance.Svd(true);
        Vector<double> signs = Vector<double>.Build.DenseOfArray(new[] { 1.0, 1.0, (svd.U * svd.VT).Determinant() });
        foreach (Vector<double> sign in signs[2] < 0 ? new[] { signs, signs.Map(_ => 1.0) } : new[] { signs })
        {
            Matrix<double> rotation = svd.U * Matrix<double>.Build.DiagonalOfDiagonalVector(sign) * svd.VT;
            double scale = allowScale && varianceFrom > 0 ? svd.S.PointwiseMultiply(sign).Sum() / varianceFrom : 1.0;
            Matrix<double> linear = rotation * scale;
            Vector<double> translation = Vector<double>.Build.DenseOfArray(new[] { centroidTo.X, centroidTo.Y, centroidTo.Z })
                                         - linear * Vector<double>.Build.DenseOfArray(new[] { centroidFrom.X, centroidFrom.Y, centroidFrom.Z });

            Matrix<double> matrix = Matrix<double>.Build.DenseIdentity(4);
            matrix.SetSubMatrix(0, 0, linear);
            matrix.SetSubMatrix(0, 3, translation.ToColumnMatrix());
            var candidate = new CoordinateSystem(matrix);
            if (Enumerable.Range(0, from.Count).All(i => candidate.Transform(from[i]).DistanceTo(to[i]) <= tolerance))
            {
                transform = candidate;
                return true;
            }
        }

        return false;
    }

    internal static Vector3D Centroid(IReadOnlyList<Point3D> points) =>
        new(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));
}
