/*
 * Holds an instance definition together with an object count and a set of object types, all
 * supplied by the caller; the constructor only stores them.
 */
using Rhino.DocObjects;

namespace ChonkRhino8;

internal class EnrichedInstanceDefinition
{
    public EnrichedInstanceDefinition(InstanceDefinition instanceDefinition, int objectCount,
        HashSet<ObjectType> objectTypes)
    {
        InstanceDefinition = instanceDefinition;
        ObjectCount = objectCount;
        ObjectTypes = objectTypes;
    }

    internal InstanceDefinition InstanceDefinition { get; set; }
    internal int ObjectCount { get; set; }
    internal HashSet<ObjectType> ObjectTypes { get; set; }
}
