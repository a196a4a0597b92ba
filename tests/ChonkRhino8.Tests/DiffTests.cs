/*
 * These tests write small .3dm models to a temporary folder, open one as the active document and
 * run Diff with the other file's path typed in. They then check the printed counts, the records
 * drawn in the active view's last frame, grouped by colour, and the DiffForm window that opens.
 * The last tests skip the command: they call the reflection check on transforms and run the
 * Classifier directly on point lists. The Classifier test traces each kind of match from known
 * mappings.
 */
using System.Drawing;
using Chonk.Diff;
using Chonk.DocumentGeometries;
using ChonkRhino8.Commands.All;
using ChonkRhino8.Extensions;
using ChonkRhino8.UI;
using Eto.Forms;
using MathNet.Spatial.Euclidean;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace ChonkRhino8.Tests;

public class DiffTests
{
    /// <summary>
    /// One temporary folder is shared by all tests, and each test writes under its own file names
    /// so the tests don't overwrite one another.
    /// </summary>
    private static readonly string folder = Directory.CreateTempSubdirectory("chonk-diff").FullName;

    private static PolylineCurve Poly(params double[] xy) =>
        new(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

    private static PolylineCurve Moved(PolylineCurve curve, Transform transform)
    {
        var copy = (PolylineCurve)curve.Duplicate();
        copy.Transform(transform);
        return copy;
    }

    /// <summary>Writes a model of the objects; a (geometry, placement) pair is a block instance of it.</summary>
    private static string Write(string name, params (Guid Id, object Item)[] objects)
    {
        var file = new File3dm();
        file.AllLayers.AddLayer("Default", Color.Black);
        foreach (var (id, item) in objects)
        {
            var attributes = new ObjectAttributes { ObjectId = id, LayerIndex = 0 };
            // A pair makes a new block definition named "B" plus the id, holding the member
            // geometry, and places an instance of it with the object's id. Any other item is added
            // as plain geometry.
            if (item is (GeometryBase member, Transform place))
                file.Objects.AddInstanceObject(file.AllInstanceDefinitions.Add("B" + id, "", Point3d.Origin, member,
                    new ObjectAttributes()), place, attributes);
            else file.Objects.Add((GeometryBase)item, attributes);
        }
        string path = Path.Combine(folder, name);
        file.Write(path, 8);
        return path;
    }

    /// <summary>Opens the model, runs Diff against the other file and returns the printed text.</summary>
    private static string RunDiff(string model, string typedFile, out RhinoDoc doc)
    {
        // OpenHeadless makes the opened model the active document in place of the one just
        // created.
        TestHost.NewDoc();
        var opened = RhinoDoc.OpenHeadless(model);
        doc = opened;
        // The typed input is an empty first answer followed by the other file's path.
        return TestHost.Run("\n" + typedFile + "\n", () => new DiffCommand().CommandLogic(opened));
    }

    /// <summary>
    /// Colours are compared by ARGB value, because System.Drawing's Color equality also compares
    /// whether a colour is a named one.
    /// </summary>
    private static List<DrawRecord> Drawn(RhinoDoc doc, Color color) =>
        doc.Views.ActiveView.LastFrame.Records.Where(r => r.Color.ToArgb() == color.ToArgb()).ToList();

    [Fact]
    public void Diff_prints_the_counts_and_draws_each_kind_in_its_colour()
    {
        // Ids 0 to 3 appear in both files. Id 0 is the same in both; id 1 is moved 10 in x; id 2
        // is scaled by 2; id 3 has its last point changed. Id 4 is an instance only in the other
        // file. Id 5 exists only in the other file and id 6 only in the model, with the same shape
        // turned 1 radian. The model also has a new instance that the other file lacks.
        Guid[] id = Enumerable.Range(0, 7).Select(_ => Guid.NewGuid()).ToArray();
        PolylineCurve moved = Poly(0, 0, 1, 0, 1, 3), scaled = Poly(0, 0, 4, 0, 0, 1), changed = Poly(0, 0, 1, 0, 2, 2),
            inferred = Poly(0, 0, 2, 0, 2, 5);
        string other = Write("other.3dm", (id[0], Poly(0, 0, 1, 0, 1, 2)), (id[1], moved), (id[2], scaled),
            (id[3], changed), (id[4], (Poly(0, 0, 3, 0, 0, 1), Transform.Translation(0, 0, 5))), (id[5], inferred));
        string model = Write("model.3dm", (id[0], Poly(0, 0, 1, 0, 1, 2)),
            (id[1], Moved(moved, Transform.Translation(10, 0, 0))), (id[2], Moved(scaled, Transform.Scale(Point3d.Origin, 2))),
            (id[3], Poly(0, 0, 1, 0, 2, 7)), (id[6], Moved(inferred, Transform.Rotation(1, Point3d.Origin))),
            (Guid.NewGuid(), (Poly(0, 0, 1, 0, 1, 1, 0, 1), Transform.Translation(0, 0, 7))));

        string output = RunDiff(model, other, out RhinoDoc doc);

        foreach (string count in new[] { "Unchanged: 1", "Removed: 1", "Added: 1", "Changed: 1", "Isometrically Transformed: 1",
                     "Uniformly Scaled Transformed: 1", "Inferred Isometrically Transformed: 1", "Inferred Uniformly Scaled Transformed: 0" })
            Assert.Contains("- " + count + " objects", output);
        // Six colours each hold one drawn record. Red is the removed instance, which starts at z
        // 5, and blue is the added one at z 7.
        foreach (Color color in new[] { Color.Blue, Color.Red, Color.White, Color.GhostWhite, Color.Purple, Color.Orange })
            Assert.Single(Drawn(doc, color));
        // The removed and the added block instances are drawn through their own model's definition.
        Assert.Equal(5, ((Curve)Drawn(doc, Color.Red)[0].Geometry).PointAtStart.Z);
        Assert.Equal(7, ((Curve)Drawn(doc, Color.Blue)[0].Geometry).PointAtStart.Z);
        var form = EtoPlatformStandIn.OpenWindows.OfType<DiffForm>().Last();
        Assert.Equal("Model Comparison", form.Title);
        // The form's second item, the slider used in the next test, is enabled for this
        // comparison, which holds transformed objects.
        Assert.True(((StackLayout)form.Content).Items[1].Control.Enabled);
        form.Close();
    }

    [Fact]
    public void Diff_slider_eases_the_overlay_and_closing_turns_it_off()
    {
        var id = Guid.NewGuid();
        string other = Write("slider-other.3dm", (id, Poly(0, 0, 1, 0, 1, 3)));
        // The same id moves 10 in x between the other file and the model.
        string model = Write("slider-model.3dm", (id, Poly(10, 0, 11, 0, 11, 3)));
        RunDiff(model, other, out RhinoDoc doc);
        // The scene box covers the moved object where it was as well as where it is.
        Assert.Equal(0, doc.Views.ActiveView.LastSceneBox.Min.X, 6);
        var form = EtoPlatformStandIn.OpenWindows.OfType<DiffForm>().Last();
        var slider = (CustomSlider)((StackLayout)form.Content).Items[1].Control;

        slider.Value = 25;

        // 25 eases to 14 percent of the move of 10.
        Assert.Equal(14, (int)form.SymmetricEaseInOut(25));
        var drawn = (Curve)Assert.Single(Drawn(doc, Color.White)).Geometry;
        // The white overlay curve starts at x 0 plus 14 percent of the move of 10, so its minimum
        // x is 1.4.
        Assert.Equal(1.4, drawn.GetBoundingBox(true).Min.X, 6);
        form.Close();
        // Closing the form removes it from the open windows and clears the white overlay from the
        // next frame.
        Assert.DoesNotContain(form, EtoPlatformStandIn.OpenWindows);
        Assert.Empty(Drawn(doc, Color.White));
    }

    [Fact]
    public void Diff_reports_its_own_file_a_cancelled_dialog_an_unreadable_file_and_no_differences()
    {
        var id = Guid.NewGuid();
        string model = Write("same-model.3dm", (id, Poly(0, 0, 1, 0, 1, 3)));
        string copy = Write("same-copy.3dm", (id, Poly(0, 0, 1, 0, 1, 3)));
        string text = Path.Combine(folder, "notes.txt");
        File.WriteAllText(text, "not a model");

        // The four cases are the model's own path, an empty path, a text file and an identical
        // copy. None of them leaves a DiffForm open.
        Assert.Contains("Cannot compare with itself", RunDiff(model, model, out _));
        Assert.Contains("No Rhino file was selected", RunDiff(model, "", out _));
        Assert.Contains("Failed to read the file.", RunDiff(model, text, out _));
        Assert.Contains("couldn't find any differences", RunDiff(model, copy, out _));
        Assert.DoesNotContain(EtoPlatformStandIn.OpenWindows, w => w is DiffForm);
    }

    [Fact]
    public void A_reflection_is_told_by_the_determinant_whatever_the_scale_and_axes()
    {
        // A half turn about z flips the signs of x and y, but its determinant is +1. A scale of 2
        // times a mirror has determinant 8 × -1 = -8, so it counts as a reflection whatever its
        // size.
        Assert.False(Transform.Rotation(Math.PI, Vector3d.ZAxis, Point3d.Origin).HasReflection());
        Transform scaledMirror = Transform.Scale(Point3d.Origin, 2) * Transform.Mirror(Point3d.Origin, new Vector3d(1, 1, 0));
        Assert.True(scaledMirror.HasReflection());
    }

    private static DocumentGeometry Geometry(Guid id, string kind, params Point3D[] points) => new(id, points, kind);

    [Fact]
    public void Classifier_sorts_objects_by_the_transform_that_maps_them()
    {
        // The shape is a triangle of three points, and each current geometry maps it differently.
        Point3D[] shape = { new(0, 0, 0), new(2, 0, 0), new(2, 5, 0) };
        Point3D[] Map(Func<Point3D, Point3D> f) => shape.Select(f).ToArray();
        Guid[] id = Enumerable.Range(0, 12).Select(_ => Guid.NewGuid()).ToArray();
        var external = new[]
        {
            Geometry(id[0], "c", shape), Geometry(id[1], "c", shape), Geometry(id[2], "c", shape), Geometry(id[3], "c", shape),
            Geometry(id[4], "c", shape), Geometry(id[5], "c", shape), Geometry(id[6], "c", shape), Geometry(id[7], "d", shape),
            Geometry(id[8], "e", shape)
        };
        // By id, the current geometries are: 0 the same; 1 turned a quarter turn and moved; 2
        // mirrored in x; 3 scaled by 2 and lifted; 4 of a changed kind; 5 stretched 1.2 in y only.
        // Ids 6 and 9 pair the shape with its axes swapped and scaled by 3. Ids 7 and 10 pair it
        // lifted 4 in z. Id 8 is only external and id 11 only current.
        var current = new[]
        {
            Geometry(id[0], "c", shape), Geometry(id[1], "c", Map(p => new Point3D(3 - p.Y, p.X, p.Z))),
            Geometry(id[2], "c", Map(p => new Point3D(-p.X, p.Y, p.Z))), Geometry(id[3], "c", Map(p => new Point3D(2 * p.X, 2 * p.Y, 1))),
            Geometry(id[4], "x", shape), Geometry(id[5], "c", Map(p => new Point3D(p.X, p.Y * 1.2, 0))),
            Geometry(id[9], "c", Map(p => new Point3D(3 * p.Y, 3 * p.X, 0))), Geometry(id[10], "d", Map(p => new Point3D(p.X, p.Y, 4))),
            Geometry(id[11], "f", shape)
        };

        // Each id set holds one extra id that no geometry has. The next assert expects one
        // unchecked id on each side.
        Diff diff = new Classifier().Run(external, current, id.Take(9).Append(Guid.NewGuid()).ToHashSet(), current.Select(g => g.Id).Append(Guid.NewGuid()).ToHashSet());

        Assert.Equal((1, 1), (diff.UnCheckedInExternal, diff.UnCheckedInCurrent));
        Assert.Equal(new[] { id[0] }, diff.UnChanged);
        Assert.Equal(new[] { id[1], id[2] }, diff.IsometricallyTransformed.Select(t => t.A));
        // The mirrored case maps the point 2,5,0 to -2,5,0.
        Assert.Equal(0, diff.IsometricallyTransformed[1].Transform.Transform(shape[2]).DistanceTo(new Point3D(-2, 5, 0)), 6);
        Assert.Equal(id[3], Assert.Single(diff.UniformlyScaledTransformed).B);
        Assert.Equal(new[] { id[4], id[5] }, diff.Changed.Select(t => t.A));
        Assert.Equal((id[7], id[10]), (diff.InferredIsometricallyTransformed[0].A, diff.InferredIsometricallyTransformed[0].B));
        Assert.Equal((id[6], id[9]), (diff.InferredUniformlyScaledTransformed[0].A, diff.InferredUniformlyScaledTransformed[0].B));
        Assert.Equal((id[8], id[11]), (Assert.Single(diff.Removed), Assert.Single(diff.Added)));
        Assert.True(diff.ContainsChange() && diff.ContainsTransform());

        // A single unchanged pair gives neither a change nor a transform.
        Diff same = new Classifier().Run(external[..1], current[..1], new() { id[0] }, new() { id[0] });
        Assert.False(same.ContainsChange() || same.ContainsTransform());
    }
}
