using Chonk;
using Chonk.DocumentGeometries;
using Chonk.GroupingByDescriptor;
using Chonk.GroupingByMulti;
using MathNet.Spatial.Euclidean;
using Xunit;

namespace ChonkRhino8.Tests;

/// <summary>
/// The rules that SelSame, BlockReplace, AutoBlock, GrowSelectSimilar and the block merge rest on.
/// </summary>
public class GroupingRuleTests
{
    public GroupingRuleTests() => Globals.absoluteTolerance = 0.001;

    private static IDocumentGeometry Line(double x1, double y1, double x2, double y2) =>
        new DocumentGeometry(Guid.NewGuid(), new[] { new Point3D(x1, y1, 0), new Point3D(x2, y2, 0) }, "Curve degree 1 points 2");

    private static IDocumentGeometry Point(double x, double y) =>
        new DocumentGeometry(Guid.NewGuid(), new[] { new Point3D(x, y, 0) }, "Point");

    /// <summary>
    /// The copies of the first inputCount geometries among all of them, as geometry indexes.
    /// </summary>
    private static List<Cluster> Copies(int inputCount, params IDocumentGeometry[] geometries) =>
        new MetaCluster(new ClusterByDescriptorCreator(geometries, geometries.Take(inputCount).Select(g => g.Id))).Create();

    [Fact]
    public void ACopyMustFitWithinTheTolerance()
    {
        // A lengthened line is fitted with half the change at each end.
        List<Cluster> copies = Copies(1, Line(0, 0, 2, 0), Line(5, 0, 7.0019, 0), Line(9, 0, 11.0021, 0));
        Assert.Equal(new[] { 1 }, Assert.Single(copies).Indexes);
    }

    [Fact]
    public void RotatedAndMirroredCopiesAreFoundAndAChangedOneIsNot()
    {
        List<Cluster> copies = Copies(2, Line(0, 0, 2, 0), Line(0, 0, 0, 1),
            Line(10, 0, 10, 2), Line(10, 0, 9, 0),
            Line(20, 0, 18, 0), Line(20, 0, 20, 1),
            Line(30, 0, 32, 0), Line(30, 0, 30, 1.5));
        Assert.Equal(new[] { new[] { 2, 3 }, new[] { 4, 5 } }, copies.Select(c => c.Indexes));
        Assert.True(copies[0].Transform.Transform(new Point3D(2, 0, 0)).DistanceTo(new Point3D(10, 2, 0)) < 1e-9);
        Assert.True(copies[1].Transform.Transform(new Point3D(0, 1, 0)).DistanceTo(new Point3D(20, 1, 0)) < 1e-9);
    }

    [Fact]
    public void CopiesNeverShareAGeometryAndASetStartingWithAPointIsPlacedByItsOtherMembers()
    {
        // The point at x=10 completes a copy with either line at x=11 or the mirrored one at x=9.
        List<Cluster> copies = Copies(2, Point(0, 0), Line(1, 0, 3, 0), Point(10, 0), Line(11, 0, 13, 0), Line(9, 0, 7, 0));
        Assert.Equal(new[] { 2, 3 }, Assert.Single(copies).Indexes);
        copies = Copies(2, Point(0, 0), Line(1, 0, 3, 0), Point(20, 0), Point(10, 0), Line(11, 0, 13, 0));
        Assert.Equal(new[] { 3, 4 }, Assert.Single(copies).Indexes);
    }

    [Fact]
    public void AnInputWithoutCopiesGivesNone()
    {
        Assert.Empty(Copies(2, Line(0, 0, 2, 0), Line(0, 0, 0, 1), Line(10, 0, 12, 0), Line(10, 0, 9, 1)));
    }
}
