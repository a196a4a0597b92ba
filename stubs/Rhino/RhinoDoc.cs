// Stand-in for the Rhino 8 host's SDK (RhinoCommon), which can't be had here: an in-memory document with
// its object, layer, block definition and view tables.
using System.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        private RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable();
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Views = new ViewTable();
        }

        public static RhinoDoc ActiveDoc { get; set; }

        public ObjectTable Objects { get; }

        public LayerTable Layers { get; }

        public InstanceDefinitionTable InstanceDefinitions { get; }

        public ViewTable Views { get; }

        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public string Path { get; private set; }

        /// <summary>A new empty document with one visible default layer; the template is not read.</summary>
        public static RhinoDoc CreateHeadless(string file3dmTemplatePath)
        {
            return Activate(new RhinoDoc());
        }

        /// <summary>A document of a .3dm file's layers, block definitions and objects; null when unreadable.</summary>
        public static RhinoDoc OpenHeadless(string file3dmPath)
        {
            // Only the layers, block definitions, objects and absolute tolerance are read into
            // this stub. RhinoCommon's OpenHeadless loads the whole model, including materials,
            // views and the other tables.
            File3dm file = File.Exists(file3dmPath) ? File3dm.Read(file3dmPath) : null;
            if (file == null) return null;

            var doc = new RhinoDoc { Path = file3dmPath };
            double tolerance = file.Settings.ModelAbsoluteTolerance;
            doc.ModelAbsoluteTolerance = tolerance > 0 ? tolerance : 0.001;
            foreach (Layer fileLayer in file.AllLayers)
            {
                var layer = new Layer();
                layer.CopyAttributesFrom(fileLayer);
                layer.Index = fileLayer.Index;
                doc.Layers.Items.Add(layer);
            }

            var definitionObjectIds = new HashSet<Guid>();
            foreach (InstanceDefinitionGeometry idef in file.AllInstanceDefinitions)
            {
                var definition = doc.InstanceDefinitions.Create(idef.Id, idef.Name);
                foreach (Guid id in idef.GetObjectIds())
                {
                    File3dmObject member = file.Objects.FindId(id);
                    if (member == null) continue;
                    definitionObjectIds.Add(id);
                    doc.Objects.AddObject(member.Geometry, member.Attributes, definition, id);
                }
            }

            foreach (File3dmObject o in file.Objects)
            {
                if (o.Attributes.IsInstanceDefinitionObject || definitionObjectIds.Contains(o.Id)) continue;
                doc.Objects.AddObject(o.Geometry, o.Attributes, null, o.Id);
            }

            return Activate(doc);
        }

        private static RhinoDoc Activate(RhinoDoc doc)
        {
            if (!doc.Layers.Any()) doc.Layers.Items.Add(new Layer { Name = "Default", IsVisible = true, Index = 0 });
            UI.EtoPlatformStandIn.Initialize();
            ActiveDoc = doc;
            return doc;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc doc;
        private readonly Dictionary<Guid, RhinoObject> byId = new();

        internal ObjectTable(RhinoDoc doc) => this.doc = doc;

        /// <summary>Every object ever added, block definition objects and deleted ones too.</summary>
        internal List<RhinoObject> AllObjects { get; } = new();

        /// <summary>The top-level objects in the order they were added.</summary>
        public IEnumerator<RhinoObject> GetEnumerator() =>
            AllObjects.Where(o => !o.Deleted && o.Owner == null).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Any object not deleted, block definition objects too; else null.</summary>
        public RhinoObject FindId(Guid id) => byId.TryGetValue(id, out RhinoObject o) && !o.Deleted ? o : null;

        public RhinoObject Find(Guid objectId) => FindId(objectId);

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            this.Where(o => (o.ObjectType & typeFilter) != 0).ToList();

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) =>
            AddObject(geometry, attributes, null, attributes?.ObjectId ?? Guid.Empty);

        public Guid AddLine(Line line) => Add(new LineCurve(line), null);

        public Guid AddTextDot(string text, Point3d location) => Add(new TextDot(text, location), null);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes) =>
            doc.InstanceDefinitions.ByIndex(instanceDefinitionIndex) is { } definition
                ? Add(new InstanceReferenceGeometry(definition.Id, instanceXform), attributes)
                : Guid.Empty;

        /// <summary>Stores copies of geometry and attributes, under the wanted id unless it is in use.</summary>
        internal Guid AddObject(GeometryBase geometry, ObjectAttributes attributes, InstanceDefinition owner, Guid id)
        {
            if (geometry == null) return Guid.Empty;
            if (id == Guid.Empty || byId.ContainsKey(id)) id = Guid.NewGuid();

            GeometryBase copy = geometry.Duplicate();
            ObjectAttributes copyAttributes = attributes?.Duplicate() ?? new ObjectAttributes();
            copyAttributes.ObjectId = id;
            // As in Rhino, an object on no known layer goes to the first one.
            if (copyAttributes.LayerIndex < 0 || copyAttributes.LayerIndex >= doc.Layers.Items.Count) copyAttributes.LayerIndex = 0;
            // Rhino marks the objects of a block definition as such.
            if (owner != null) copyAttributes.Mode = ObjectMode.InstanceDefinitionObject;
            else if (copyAttributes.IsInstanceDefinitionObject) copyAttributes.Mode = ObjectMode.Normal;
            RhinoObject rhinoObject = copy is InstanceReferenceGeometry reference
                ? new InstanceObject(doc, id, reference, copyAttributes, owner)
                : new RhinoObject(doc, id, copy, copyAttributes, owner);

            AllObjects.Add(rhinoObject);
            byId[id] = rhinoObject;
            owner?.Objects.Add(rhinoObject);
            return id;
        }

        /// <summary>Deletes a top-level object; block definition objects are not deleted.</summary>
        public bool Delete(Guid objectId, bool quiet)
        {
            RhinoObject o = FindId(objectId);
            if (o == null || o.Owner != null) return false;
            o.Deleted = true;
            o.Selected = false;
            return true;
        }

        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.ToList().Count(id => Delete(id, quiet));

        /// <summary>Selects the top-level objects of the ids; returns how many were found.</summary>
        public int Select(IEnumerable<Guid> objectIds) =>
            objectIds.Select(FindId).Where(o => o != null && o.Owner == null).ToList().Count(o => o.Selected = true);

        public bool Select(Guid objectId) => Select(new[] { objectId }) == 1;

        public int UnselectAll()
        {
            List<RhinoObject> selected = this.Where(o => o.Selected).ToList();
            selected.ForEach(o => o.Selected = false);
            return selected.Count;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            this.Where(o => o.Selected).ToList();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        internal List<Layer> Items { get; } = new();

        public IEnumerator<Layer> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly RhinoDoc doc;
        private readonly List<InstanceDefinition> items = new();

        internal InstanceDefinitionTable(RhinoDoc doc) => this.doc = doc;

        /// <summary>The number of definitions, deleted ones included.</summary>
        public int Count => items.Count;

        /// <summary>The definitions that are not deleted.</summary>
        public IEnumerator<InstanceDefinition> GetEnumerator() => items.Where(d => !d.IsDeleted).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public InstanceDefinition Find(string instanceDefinitionName) =>
            this.FirstOrDefault(d => string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        public InstanceDefinition FindId(Guid id) => this.FirstOrDefault(d => d.Id == id);

        internal InstanceDefinition ByIndex(int index) =>
            index >= 0 && index < items.Count && !items[index].IsDeleted ? items[index] : null;

        internal InstanceDefinition Create(Guid id, string name)
        {
            var definition = new InstanceDefinition(doc, id, items.Count, name);
            items.Add(definition);
            return definition;
        }

        /// <summary>A definition of the geometry moved from the base point to the origin; -1 for a bad name.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry,
            IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) return -1;

            InstanceDefinition definition = Create(Guid.NewGuid(), name);
            AddGeometry(definition, geometry, attributes?.ToList(), Transform.Translation(Point3d.Origin - basePoint));
            return definition.Index;
        }

        public bool Delete(InstanceDefinition idef)
        {
            if (idef == null || idef.IsDeleted) return false;
            idef.IsDeleted = true;
            idef.Objects.ForEach(o => o.Deleted = true);
            return true;
        }

        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry)
        {
            InstanceDefinition definition = ByIndex(idefIndex);
            if (definition == null) return false;
            List<GeometryBase> geometry = newGeometry.ToList();
            definition.Objects.ForEach(o => o.Deleted = true);
            definition.Objects.Clear();
            AddGeometry(definition, geometry, null, Transform.Identity);
            return true;
        }

        private void AddGeometry(InstanceDefinition definition, IEnumerable<GeometryBase> geometry,
            List<ObjectAttributes> attributes, Transform xform)
        {
            int i = 0;
            foreach (GeometryBase g in geometry)
            {
                GeometryBase moved = g.Duplicate();
                moved.Transform(xform);
                ObjectAttributes a = attributes != null && i < attributes.Count ? attributes[i] : null;
                doc.Objects.AddObject(moved, a, definition, Guid.Empty);
                i++;
            }
        }
    }

    public class ViewTable
    {
        public RhinoView ActiveView { get; } = new();

        public void Redraw() => ActiveView.Redraw();
    }
}
