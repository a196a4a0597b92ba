using Chonk.DocumentGeometries;
using MathNet.Spatial.Euclidean;
using Rhino.DocObjects;
using Rhino.Geometry;
using Utils;

namespace Converter;

/// <summary>
/// A point geometry made from Rhino points, e.g. a block definition's origin.
/// </summary>
public class DocumentGeometryPoint : DocumentGeometry
{
    public DocumentGeometryPoint(Point3d[] points, Guid id)
        : base(id, points.Select(p => p.ToPoint3D()).ToArray(), "Point")
    {
    }
}

/// <summary>
/// Turns one Rhino object into one IDocumentGeometry: its descriptor points in an order that its
/// structure fixes, and a kind that holds its type and structure.
/// </summary>
public static class Conversion
{
    /// <summary>
    /// Null for a type that is not in Settings.implementedObjectTypes or geometry that cannot be read.
    /// </summary>
    public static IDocumentGeometry Convert(RhinoObject rhinoObject)
    {
        if (rhinoObject is InstanceObject instance)
        {
            return instance.InstanceDefinition == null
                ? null
                : CreateInstance(instance.Id, instance.InstanceXform, instance.InstanceDefinition.Name);
        }

        return Convert(rhinoObject.Geometry, rhinoObject.Id, null);
    }

    /// <summary>
    /// A block instance's definition name comes from definitionName, given its definition id.
    /// </summary>
    public static IDocumentGeometry Convert(GeometryBase geometry, Guid id, Func<Guid, string> definitionName)
    {
        if (geometry == null || !Settings.implementedObjectTypes.Contains(geometry.ObjectType)) return null;

        switch (geometry)
        {
            case Rhino.Geometry.Point point:
                return new DocumentGeometryPoint(new[] { point.Location }, id);
            case Curve curve:
                NurbsCurve nurbs = curve.ToNurbsCurve();
                if (nurbs == null) return null;
                Point3d[] controlPoints = ControlPoints(nurbs);
                return Create(id, controlPoints, $"Curve degree {nurbs.Degree} points {controlPoints.Length}");
            case Brep brep:
                return Create(id, brep.Vertices.Select(v => v.Location),
                    $"Brep faces {brep.Faces.Count} edges {brep.Edges.Count} vertices {brep.Vertices.Count}");
            case Mesh mesh:
                return Create(id, mesh.Vertices.Select(v => new Point3d(v)),
                    $"Mesh vertices {mesh.Vertices.Count} faces {mesh.Faces.Count}");
            case Hatch hatch:
                Point3d[][] loops = hatch.Get3dCurves(true).Select(c => c.ToNurbsCurve()).Where(c => c != null)
                    .Select(ControlPoints).ToArray();
                return Create(id, loops.SelectMany(l => l),
                    $"Hatch loops {loops.Length} points {string.Join(",", loops.Select(l => l.Length))}");
            case InstanceReferenceGeometry reference:
                string name = definitionName?.Invoke(reference.ParentIdefId);
                return name == null ? null : CreateInstance(id, reference.Xform, name);
            default:
                return null;
        }
    }

    /// <summary>
    /// A block instance: its transform applied to the origin and the ends of the three unit axes.
    /// </summary>
    private static IDocumentGeometry CreateInstance(Guid id, Transform xform, string definitionName)
    {
        Point3d[] frame = { Point3d.Origin, new(1, 0, 0), new(0, 1, 0), new(0, 0, 1) };
        return Create(id, frame.Select(p => xform * p), "Block " + definitionName);
    }

    private static Point3d[] ControlPoints(NurbsCurve nurbs) =>
        Enumerable.Range(0, nurbs.Points.Count).Select(i => nurbs.Points[i].Location).ToArray();

    private static IDocumentGeometry Create(Guid id, IEnumerable<Point3d> points, string kind) =>
        new DocumentGeometry(id, points.Select(p => p.ToPoint3D()).ToArray(), kind);
}
