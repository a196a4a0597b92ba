// Stand-in for the Rhino 8 host's SDK (RhinoCommon), which can't be had here: the objects of a document
// and its block (instance) definitions.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes,
            InstanceDefinition owner)
        {
            Document = doc;
            Id = id;
            Geometry = geometry;
            Attributes = attributes;
            Owner = owner;
        }

        internal RhinoDoc Document { get; }

        /// <summary>The block definition that holds this object; null for a top-level object.</summary>
        internal InstanceDefinition Owner { get; }

        internal bool Deleted { get; set; }

        internal bool Selected { get; set; }

        public Guid Id { get; }

        public GeometryBase Geometry { get; }

        public ObjectAttributes Attributes { get; }

        public ObjectType ObjectType => Geometry.ObjectType;
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, Guid id, InstanceReferenceGeometry geometry,
            ObjectAttributes attributes, InstanceDefinition owner) : base(doc, id, geometry, attributes, owner)
        {
        }

        public InstanceDefinition InstanceDefinition =>
            Document.InstanceDefinitions.FindId(((InstanceReferenceGeometry)Geometry).ParentIdefId);

        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
    }

    public class InstanceDefinition
    {
        internal InstanceDefinition(RhinoDoc doc, Guid id, int index, string name)
        {
            Document = doc;
            Id = id;
            Index = index;
            Name = name;
        }

        internal RhinoDoc Document { get; }

        internal List<RhinoObject> Objects { get; } = new();

        public Guid Id { get; }

        public int Index { get; }

        public string Name { get; }

        /// <summary>False: the stand-in has no worksession reference files.</summary>
        public bool IsReference => false;

        /// <summary>False: the stand-in has no linked files that could go missing.</summary>
        public bool IsTenuous => false;

        public bool IsDeleted { get; internal set; }

        public int ObjectCount => Objects.Count;

        public Guid[] GetObjectIds() => Objects.Select(o => o.Id).ToArray();

        public RhinoObject[] GetObjects() => Objects.ToArray();

        /// <summary>Its instances: 0 the top-level ones, else those inside other definitions too.</summary>
        public InstanceObject[] GetReferences(int wheretoLook) =>
            (wheretoLook == 0 ? Document.Objects : Document.Objects.AllObjects.Where(o => !o.Deleted))
            .OfType<InstanceObject>().Where(o => o.InstanceDefinition == this).ToArray();
    }

    public class ObjRef
    {
        internal ObjRef(RhinoObject rhinoObject) => Object = rhinoObject;

        internal RhinoObject Object { get; }

        public Guid ObjectId => Object.Id;

        public Curve Curve() => Object.Geometry as Curve;
    }
}
