/*
 * Each test builds a new document, adds polyline curves and runs a block command, with the
 * command's typed answers given one per line. It then checks the document's block definitions,
 * instances and remaining objects. Geometry is compared as sorted text keys of rounded vertex
 * coordinates. An instance counts as right when its definition's curves, moved by its transform,
 * land exactly on the curves it replaced.
 */
using ChonkRhino8.Commands.All;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace ChonkRhino8.Tests;

public class BlockTests
{
    private static PolylineCurve Poly(Transform place, params double[] xy)
    {
        // The numbers are read as x,y pairs into points at z 0, and the curve is then moved to its
        // place. For example, 0,0,2,0,2,1 under a translation of 20 in x starts at 20,0.
        var curve = new PolylineCurve(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));
        curve.Transform(place);
        return curve;
    }

    /// <summary>
    /// Coordinates are rounded to three decimals, and 0.0 is added so that a rounded -0 prints as
    /// 0. This lets a rotated copy give the same text as the original.
    /// </summary>
    private static string Key(GeometryBase geometry) => string.Join(" ",
        ((PolylineCurve)geometry).ToArray().Select(p => $"{Math.Round(p.X, 3) + 0.0},{Math.Round(p.Y, 3) + 0.0},{Math.Round(p.Z, 3) + 0.0}"));

    /// <summary>The keys of the curves that each block instance shows where it sits.</summary>
    private static List<string> InstanceKeys(RhinoDoc doc) => doc.Objects.OfType<InstanceObject>()
        .Select(i => string.Join(";", i.InstanceDefinition.GetObjects().Select(o =>
        {
            // Each definition object is copied before the instance transform is applied, so the
            // definition's own geometry is not moved.
            var placed = o.Geometry.Duplicate();
            placed.Transform(i.InstanceXform);
            return Key(placed);
        }).Order())).Order().ToList();

    /// <summary>
    /// A set of two curves, named "a" and "b" with the set's number, and its copies at the given
    /// places. Returns the ids and the keys of each set.
    /// </summary>
    private static (List<Guid>[] Ids, List<string> Keys) AddSets(RhinoDoc doc, params Transform[] places)
    {
        // Set k holds an open hook of three vertices and a closed triangle whose last vertex
        // repeats the first, both under the set's transform. Their keys are sorted within each set
        // and across sets, so they line up with InstanceKeys.
        var ids = places.Select((place, k) => new List<Guid>
        {
            doc.Objects.Add(Poly(place, 0, 0, 2, 0, 2, 1), new ObjectAttributes { Name = "a" + k }),
            doc.Objects.Add(Poly(place, 5, 0, 6, 0, 6, 3, 5, 0), new ObjectAttributes { Name = "b" + k })
        }).ToArray();
        var keys = ids.Select(set => string.Join(";", set.Select(id => Key(doc.Objects.FindId(id).Geometry)).Order())).Order().ToList();
        return (ids, keys);
    }

    [Fact]
    public void BlockReplace_replaces_the_pick_and_its_copies_by_instances_where_they_were()
    {
        RhinoDoc doc = TestHost.NewDoc();
        // A definition named Used exists beforehand, so the first name typed is refused and the
        // command asks again.
        doc.InstanceDefinitions.Add("Used", "", Point3d.Origin, new GeometryBase[] { new Point(Point3d.Origin) }, new[] { new ObjectAttributes() });
        // The third set is turned a quarter turn about the origin and then moved 30 in y, so one
        // of the copies to be found is rotated.
        var (ids, keys) = AddSets(doc, Transform.Identity, Transform.Translation(20, 0, 0),
            Transform.Translation(0, 30, 0) * Transform.Rotation(Math.PI / 2, Point3d.Origin));

        // The answers are the two picked ids on one line, then the base point 1,2,0, then the
        // taken name Used, and then Blk.
        string output = TestHost.Run($"{ids[0][0]} {ids[0][1]}\n1,2,0\nUsed\nBlk\n",
            () => new BlockReplaceCommand().CommandLogic(doc));

        Assert.Contains("Block definition Used already exists", output);
        // The two definitions are Used and the new Blk.
        Assert.Equal(2, doc.InstanceDefinitions.Count);
        var instances = doc.Objects.OfType<InstanceObject>().ToList();
        Assert.Equal(3, instances.Count);
        Assert.All(instances, i => Assert.Equal("Blk", i.InstanceDefinition.Name));
        // The input is ordered by id, so the first object replaced is the curve with the smaller id.
        string first = ids[0].Min() == ids[0][0] ? "a" : "b";
        Assert.Equal(new[] { first + 0, first + 1, first + 2 }, instances.Select(i => i.Attributes.Name).Order());
        // The keys match the original sets, so the base point of 1,2,0 shifts no instance from
        // where its curves were.
        Assert.Equal(keys, InstanceKeys(doc));
        // All six curves, the picked ones and their copies, are deleted.
        Assert.All(ids.SelectMany(set => set), id => Assert.Null(doc.Objects.FindId(id)));
    }

    [Fact]
    public void BlockReplace_with_an_empty_name_changes_nothing()
    {
        RhinoDoc doc = TestHost.NewDoc();
        var (ids, _) = AddSets(doc, Transform.Identity, Transform.Translation(20, 0, 0));
        int count = doc.Objects.Count();

        // The empty last line answers the name prompt.
        TestHost.Run($"{ids[0][0]} {ids[0][1]}\n0,0,0\n\n", () => new BlockReplaceCommand().CommandLogic(doc));

        Assert.Equal(0, doc.InstanceDefinitions.Count);
        Assert.Equal(count, doc.Objects.Count());
        Assert.All(ids.SelectMany(set => set), id => Assert.NotNull(doc.Objects.FindId(id)));
    }

    [Fact]
    public void AutoBlock_skips_on_Enter_replaces_an_accepted_proposal_and_stops_on_Escape()
    {
        RhinoDoc doc = TestHost.NewDoc();
        // Three triangles 10 apart in x. The hooks on the next line are turned by 0 and by 1
        // radian about the origin.
        Guid[] triangles = Enumerable.Range(0, 3).Select(k => doc.Objects.Add(Poly(Transform.Translation(10 * k, 0, 0), 5, 0, 6, 0, 6, 3, 5, 0), null)).ToArray();
        Guid[] hooks = Enumerable.Range(0, 2).Select(k => doc.Objects.Add(Poly(Transform.Rotation(k, Point3d.Origin), 0, 0, 2, 0, 2, 1), null)).ToArray();
        var keys = hooks.Select(id => Key(doc.Objects.FindId(id).Geometry)).Order().ToList();

        // The three triangles are proposed first and skipped; the two hooks are accepted.
        TestHost.Run("\n\n0,0,0\nHook\n", () => new AutoBlockSingularCommand().CommandLogic(doc));

        Assert.Equal("Hook", Assert.Single(doc.InstanceDefinitions).Name);
        Assert.Equal(keys, InstanceKeys(doc));
        Assert.All(triangles, id => Assert.NotNull(doc.Objects.FindId(id)));
        Assert.All(hooks, id => Assert.Null(doc.Objects.FindId(id)));

        string output = TestHost.Run("\n\u001b\n", () => new AutoBlockSingularCommand().CommandLogic(doc));
        // Splitting on the prompt text and skipping the first piece leaves one piece per prompt,
        // so the base point prompt appears exactly once in this run.
        Assert.Single(output.Split("Block base point").Skip(1));
        Assert.Single(doc.InstanceDefinitions);
        // A new empty document has nothing to propose.
        Assert.Contains("Too few geometries", TestHost.Run("\n", () => new AutoBlockSingularCommand().CommandLogic(TestHost.NewDoc())));
    }
}
