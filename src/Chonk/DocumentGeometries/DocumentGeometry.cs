using MathNet.Spatial.Euclidean;

namespace Chonk.DocumentGeometries;

/// <summary>
/// A geometry of a model reduced to its descriptor points and its kind.
/// </summary>
public class DocumentGeometry : IDocumentGeometry
{
    public DocumentGeometry(Guid id, Point3D[] descriptorPoints, string kind)
    {
        Id = id;
        DescriptorPoints = descriptorPoints;
        Kind = kind;
    }

    public Guid Id { get; }
    public bool External { get; set; }
    public Point3D[] DescriptorPoints { get; }
    public string Kind { get; }
}
