/*
 * Checks the selection commands by calling their CommandLogic on a fresh headless document, with
 * the picked object ids typed as console input, then comparing the reported counts with the
 * document's selected ids. HandModel and Selected are internal so that MapAndMergeTests can reuse
 * them. The five-line model has two lengths and one repeated pair, so matching by length and
 * matching by arrangement give different answers.
 */
using ChonkRhino8.Commands.All;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace ChonkRhino8.Tests;

public class SelectionTests
{
    internal static Guid Line(RhinoDoc doc, double x1, double y1, double x2, double y2) =>
        doc.Objects.Add(new LineCurve(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)), null);

    /// <summary>
    /// L1 (0,0)-(2,0), L2 (0,0)-(0,1), their copy turned 90 degrees about Z through (10,0,0), a lone line.
    /// </summary>
    internal static Guid[] HandModel(RhinoDoc doc) => new[]
    {
        Line(doc, 0, 0, 2, 0), Line(doc, 0, 0, 0, 1), Line(doc, 10, -10, 10, -8), Line(doc, 10, -10, 9, -10),
        Line(doc, 20, 0, 22, 0),
    };

    internal static HashSet<Guid> Selected(RhinoDoc doc) =>
        doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToHashSet();

    /// <summary>
    /// The lambda stores the result in a local, which is returned after TestHost.Run has restored
    /// the console.
    /// </summary>
    private static Result Run(RhinoDoc doc, Func<RhinoDoc, Result> logic, string typed, out string output)
    {
        Result result = Result.Nothing;
        output = TestHost.Run(typed, () => result = logic(doc));
        return result;
    }

    [Fact]
    public void SelSameSelectsEveryOtherCopyOfThePickedSet()
    {
        RhinoDoc doc = TestHost.NewDoc();
        Guid[] ids = HandModel(doc);
        // The picked ids go on one typed line; the pair L1, L2 matches only its turned copy, so
        // the selection becomes the first four ids.
        Assert.Equal(Result.Success, Run(doc, new SelSameCommand().CommandLogic, $"{ids[0]} {ids[1]}\n", out string output));
        Assert.Contains("Selected 1 other instance.", output);
        Assert.True(Selected(doc).SetEquals(ids.Take(4)));

        doc.Objects.UnselectAll();
        // Picked alone, L1 matches every other length-2 line, ids[2] and ids[4].
        Run(doc, new SelSameCommand().CommandLogic, $"{ids[0]}\n", out output);
        Assert.Contains("Selected 2 other instances.", output);
        Assert.True(Selected(doc).SetEquals(new[] { ids[0], ids[2], ids[4] }));
    }

    [Fact]
    public void SelSameLengthSelectsTheOtherCurvesOfThatLength()
    {
        RhinoDoc doc = TestHost.NewDoc();
        Guid[] ids = HandModel(doc);
        Assert.Equal(Result.Success, Run(doc, new SelSameLengthCommand().CommandLogic, $"{ids[0]}\n", out string output));
        Assert.Contains("Selected 2 other instances.", output);
        Assert.Contains(ids[2], Selected(doc));
        Assert.Contains(ids[4], Selected(doc));
        Assert.DoesNotContain(ids[1], Selected(doc));
    }

    [Fact]
    public void SelUniqueKeepsOneObjectOfEachShape()
    {
        RhinoDoc doc = TestHost.NewDoc();
        Guid[] ids = HandModel(doc);
        // All five are given, and one line of each length is kept.
        Assert.Equal(Result.Success, Run(doc, new SelUniqueCommand().CommandLogic, string.Join(" ", ids) + "\n", out string output));
        Assert.Contains("Selected 2 unique objects.", output);
        double[] lengths = Selected(doc).Select(id => ((Curve)doc.Objects.FindId(id).Geometry))
            .Select(c => c.PointAtStart.DistanceTo(c.PointAtEnd)).OrderBy(l => l).ToArray();
        Assert.Equal(new[] { 1.0, 2.0 }, lengths);
    }

    [Fact]
    public void GrowSelectSimilarAddsTheNeighbourThatRepeatsBesideEveryCopy()
    {
        RhinoDoc doc = TestHost.NewDoc();
        // Three lines meeting at (0,0) and (2,0), and the same three moved 10 units along X.
        Guid[] ids = { Line(doc, 0, 0, 2, 0), Line(doc, 0, 0, 0, 1), Line(doc, 2, 0, 2, 3),
            Line(doc, 10, 0, 12, 0), Line(doc, 10, 0, 10, 1), Line(doc, 12, 0, 12, 3) };
        // The first typed line sets the tolerance option and the second picks L1 and the short
        // line, followed by a blank line; the length-3 line at (2,0) repeats beside each copy, so
        // the source grows to three and all six are selected.
        Assert.Equal(Result.Success, Run(doc, new GrowSelectSimilarCommand().CommandLogic, $"Tolerance=0.002\n{ids[0]} {ids[1]}\n\n", out string output));
        Assert.Equal(0.002, Chonk.Globals.absoluteTolerance);
        Assert.Contains("Grew the source selection from 2 to 3 objects and selected 6 objects across 2 similar instances.", output);
        Assert.True(Selected(doc).SetEquals(ids));

        // Without copies of the source there is nothing to grow by.
        doc.Objects.UnselectAll();
        // A length-1 line and a length-3 line from different groups form an arrangement that
        // appears nowhere else.
        Assert.Equal(Result.Failure, Run(doc, new GrowSelectSimilarCommand().CommandLogic, $"{ids[1]} {ids[5]}\n\n", out output));
        Assert.Contains("No similar instances were found", output);
    }
}
