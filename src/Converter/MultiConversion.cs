using Chonk.DocumentGeometries;
using ChonkRhino8.Extensions;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Converter;

/// <summary>
/// An object of another file, with the definitions of that file that its block instances refer to.
/// </summary>
public class RhinoObjectExternalFile
{
    public RhinoObjectExternalFile(File3dmObject file3dmObject, Guid id, File3dmInstanceDefinitionTable instanceDefinitions)
    {
        File3dmObject = file3dmObject;
        Id = id;
        InstanceDefinitions = instanceDefinitions;
    }

    public File3dmObject File3dmObject { get; }
    public Guid Id { get; }
    public File3dmInstanceDefinitionTable InstanceDefinitions { get; }
}

/// <summary>
/// Converts many objects at once; an object that cannot be converted is left out.
/// </summary>
public static class MultiConversion
{
    /// <summary>
    /// The objects on visible layers, block definition objects excluded.
    /// </summary>
    public static IDocumentGeometry[] GetDocumentGeometries(RhinoDoc doc) =>
        doc.Objects.GetVisibleObjectIds(doc.Layers).ToHashSet().GetDocumentGeometries(doc);

    public static IDocumentGeometry[] GetDocumentGeometries(this HashSet<Guid> ids, RhinoDoc doc) =>
        ids.Select(id => doc.Objects.FindId(id))
            .Where(o => o != null && !o.Attributes.IsInstanceDefinitionObject)
            .Select(Conversion.Convert).Where(g => g != null).ToArray();

    /// <summary>
    /// The other file's objects; its block instances are named through its own definitions.
    /// </summary>
    public static IDocumentGeometry[] GetDocumentGeometries(this IEnumerable<RhinoObjectExternalFile> objects, File3dm file)
    {
        Dictionary<Guid, string> names = file.AllInstanceDefinitions.ToDictionary(d => d.Id, d => d.Name);
        return objects
            .Select(o => Conversion.Convert(o.File3dmObject.Geometry, o.Id, id => names.GetValueOrDefault(id)))
            .Where(g => g != null).ToArray();
    }

    /// <summary>
    /// Every listed object converted; a relevant type without an entry takes the document's
    /// top-level objects of that type.
    /// </summary>
    public static IDocumentGeometry[] CreateDocumentGeometries(HashSet<ObjectType> relevantObjectTypes,
        Dictionary<ObjectType, IList<RhinoObject>> objectsByType, RhinoDoc doc)
    {
        return relevantObjectTypes
            .Where(Settings.implementedObjectTypes.Contains)
            .SelectMany(type => objectsByType.TryGetValue(type, out IList<RhinoObject> objects)
                ? objects
                : doc.Objects.GetObjectList(type).Where(o => !o.Attributes.IsInstanceDefinitionObject))
            .Select(Conversion.Convert).Where(g => g != null).ToArray();
    }

    public static IDocumentGeometry[] CreateDocumentGeometries(IEnumerable<RhinoObject> objects, ObjectTable objectTable) =>
        objects.Select(Conversion.Convert).Where(g => g != null).ToArray();
}
