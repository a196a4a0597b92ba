/*
 * Calls the SamenessMap and MergeDuplicateBlockDefinitions command logic directly on fresh
 * headless documents, with typed input and console output passing through TestHost.Run. The map
 * test reuses the five-line model from SelectionTests and reads the colours recorded for the
 * active view's last frame. The merge test builds block definitions by hand, one of them nested in
 * another, then checks which definitions remain and which definition each instance points to.
 */
using ChonkRhino8.Commands.All;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace ChonkRhino8.Tests;

public class MapAndMergeTests
{
    [Fact]
    public void SamenessMapColoursEachShapeGroupAlikeAndTogglesOff()
    {
        RhinoDoc doc = TestHost.NewDoc();
        SelectionTests.HandModel(doc);
        var command = new SamenessMapCommand();
        string output = TestHost.Run("", () => Assert.Equal(Result.Success, command.CommandLogic(doc)));
        // HandModel yields three lines of length 2 and two of length 1, and each line has a match,
        // so five geometries fall into two groups and none is a singleton.
        Assert.Contains("Sameness overlay active for 5 geometries in 2 groups within the visible file. Singletons: 0.", output);
        // Each curve drawn in the last frame is keyed by its rounded start-to-end distance, 2 or
        // 1, so each key collects the colours used for one length.
        var coloursByLength = doc.Views.ActiveView.LastFrame.Records.Where(r => r.Method == "DrawCurve")
            .ToLookup(r => Math.Round(((Curve)r.Geometry).PointAtStart.DistanceTo(((Curve)r.Geometry).PointAtEnd)), r => r.Color);
        Assert.Equal(3, coloursByLength[2].Count());
        Assert.Equal(2, coloursByLength[1].Count());
        Assert.NotEqual(Assert.Single(coloursByLength[1].Distinct()), Assert.Single(coloursByLength[2].Distinct()));

        // A second run on the same command instance turns the overlay off instead of drawing it
        // again.
        output = TestHost.Run("", () => command.CommandLogic(doc));
        Assert.Contains("Sameness overlay disabled.", output);
    }

    [Fact]
    public void MergeDuplicateBlockDefinitionsRepointsTopLevelAndNestedInstances()
    {
        RhinoDoc doc = TestHost.NewDoc();
        // Both lines start at (1,0,0), one unit from the base point, and are turned about the
        // origin; with a turn of π/2 they become (0,1)-(0,3) and (0,1)-(-1,1).
        GeometryBase[] Shape(double turn)
        {
            var lines = new GeometryBase[] { new LineCurve(new Point3d(1, 0, 0), new Point3d(3, 0, 0)), new LineCurve(new Point3d(1, 0, 0), new Point3d(1, 1, 0)) };
            foreach (GeometryBase line in lines) line.Transform(Transform.Rotation(turn, Point3d.Origin));
            return lines;
        }

        int Define(string name, GeometryBase[] geometries) =>
            doc.InstanceDefinitions.Add(name, "", Point3d.Origin, geometries, geometries.Select(_ => new ObjectAttributes()));

        Define("A", Shape(0));
        int b = Define("B", Shape(Math.PI / 2));
        Guid bId = doc.InstanceDefinitions.Find("B").Id;
        // C has the same two lengths but starts at the base point, and the expected total of one
        // merge shows that it stays apart from A.
        Define("C", new GeometryBase[] { new LineCurve(new Point3d(0, 0, 0), new Point3d(2, 0, 0)), new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 1, 0)) });
        Define("N", new GeometryBase[] { new InstanceReferenceGeometry(bId, Transform.Translation(5, 0, 0)) });
        doc.Objects.AddInstanceObject(b, Transform.Translation(0, 9, 0), new ObjectAttributes());

        string output = TestHost.Run("\n", () => Assert.Equal(Result.Success, new MergeDuplicateBlockDefinitionsCommand().CommandLogic(doc)));
        Assert.Contains("Merged a total of 1 block definitions into other ones", output);
        Assert.Null(doc.InstanceDefinitions.Find("B"));
        InstanceObject topLevel = Assert.Single(doc.Objects.OfType<InstanceObject>());
        Assert.Equal("A", topLevel.InstanceDefinition.Name);
        Assert.Equal(new Point3d(0, 9, 0), topLevel.InstanceXform * Point3d.Origin);
        InstanceObject nested = Assert.Single(doc.InstanceDefinitions.Find("N").GetObjects().OfType<InstanceObject>());
        Assert.Equal("A", nested.InstanceDefinition.Name);

        // A document with a single definition has nothing to merge it with.
        doc = TestHost.NewDoc();
        Define("A", Shape(0));
        output = TestHost.Run("\n", () => Assert.Equal(Result.Cancel, new MergeDuplicateBlockDefinitionsCommand().CommandLogic(doc)));
        Assert.Contains("There is only one block definition to be evaluated, aborting", output);
    }
}
