// Stand-in for the Rhino 8 host's SDK (RhinoCommon), which can't be had here: members of RhinoCommon's
// geometry classes that Rhino3dm's classes lack, as extension methods computed for real.
using Rhino.Display;

namespace Rhino.Geometry;

public static class GeometryExtensions
{
    // Gauss-Legendre nodes and weights on [-1, 1], five points.
    private static readonly double[] Nodes = { 0, -0.5384693101056831, 0.5384693101056831, -0.9061798459386640, 0.9061798459386640 };
    private static readonly double[] Weights = { 0.5688888888888889, 0.4786286704993665, 0.4786286704993665, 0.2369268850561891, 0.2369268850561891 };

    /// <summary>
    /// Exact for lines and polylines; otherwise the length of the first derivative integrated over each
    /// span, split in 16 parts of five-point Gauss-Legendre quadrature.
    /// </summary>
    public static double GetLength(this Curve curve)
    {
        if (curve is LineCurve line) return line.Line.Length;
        if (curve is PolylineCurve polyline) return polyline.ToPolyline().Length;

        const int parts = 16;
        double length = 0;
        for (int span = 0; span < curve.SpanCount; span++)
        {
            Interval domain = curve.SpanDomain(span);
            double step = domain.Length / parts;
            for (int part = 0; part < parts; part++)
            {
                double mid = domain.Min + (part + 0.5) * step;
                for (int i = 0; i < Nodes.Length; i++)
                {
                    Vector3d[] derivatives = curve.DerivativeAt(mid + Nodes[i] * step / 2, 1);
                    length += Weights[i] * derivatives[1].Length * step / 2;
                }
            }
        }

        return length;
    }

    /// <summary>A plain version that ignores the view: each face's boundary as a closed polyline.</summary>
    public static Polyline[] GetOutlines(this Mesh mesh, RhinoViewport viewport)
    {
        var outlines = new List<Polyline>();
        foreach (MeshFace face in mesh.Faces)
        {
            int[] corners = face.IsQuad ? new[] { face.A, face.B, face.C, face.D, face.A } : new[] { face.A, face.B, face.C, face.A };
            outlines.Add(new Polyline(corners.Select(i => (Point3d)mesh.Vertices[i])));
        }

        return outlines.ToArray();
    }
}
