using MathNet.Spatial.Euclidean;

namespace Chonk.DocumentGeometries;

public interface IDocumentGeometry
{
    Guid Id { get; }

    /// <summary>
    /// True for geometry that comes from another file than the open model.
    /// </summary>
    bool External { get; set; }

    /// <summary>
    /// The points that describe the geometry, in an order that its structure fixes.
    /// </summary>
    Point3D[] DescriptorPoints { get; }

    /// <summary>
    /// The kind of geometry and its structure; only geometries of the same kind can be the same shape.
    /// </summary>
    string Kind { get; }
}
