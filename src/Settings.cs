/*
 * Holds groups of Rhino object types in static sets that other code can test by membership. Every
 * type in the length, area and volume sets is also in implementedObjectTypes.
 */
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Converter;

internal static class Settings
{
    internal static HashSet<ObjectType> implementedObjectTypes = new HashSet<ObjectType>
    {
        ObjectType.Point,
        ObjectType.Curve,
        ObjectType.InstanceReference,
        ObjectType.Brep,
        ObjectType.Mesh,
        ObjectType.Hatch,
    };

    internal static HashSet<ObjectType> lengthTypes = new HashSet<ObjectType>
    {
        ObjectType.Curve
    };

    /// <summary>
    /// Curve is in both this set and lengthTypes, so one type can belong to several sets.
    /// </summary>
    internal static HashSet<ObjectType> areaTypes = new HashSet<ObjectType>
    {
        ObjectType.Curve,
        ObjectType.Brep,
        ObjectType.Mesh,
        ObjectType.Hatch,
    };

    internal static HashSet<ObjectType> volumeTypes = new HashSet<ObjectType>
    {
        ObjectType.Brep,
        ObjectType.Mesh
    };
}
