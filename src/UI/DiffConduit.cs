/*
 * Display conduit that overlays the differences between the open Rhino document and a loaded 3dm
 * file. Added objects are drawn from the document in blue, and removed ones from the file in red.
 * Each transformed or changed pair is drawn from the file object, moved part of the way along its
 * transform according to Percentage, in a colour for its category. For mirrored pairs the drawing
 * splits at 50 between the two sides. CalculateBoundingBox widens the scene box so none of this is
 * clipped.
 */
using Chonk.Diff;
using ChonkRhino8.Extensions;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace ChonkRhino8.UI;

internal partial class DiffConduit : DisplayConduit
{
    internal DiffConduit(RhinoDoc docInternal, File3dm docExternal, Diff diff)
    {
        DocInternal = docInternal;
        DocExternal = docExternal;
        Diff = diff;
    }

    internal RhinoDoc DocInternal { get; set; }
    internal File3dm DocExternal { get; set; }
    internal Diff Diff { get; set; }
    /// <summary>
    /// Set by DiffForm to the eased slider position; 0 leaves the file object where it was, and 100
    /// applies the full transform.
    /// </summary>
    internal int Percentage { get; set; }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        base.PostDrawObjects(e);

        // Added ids are looked up in the document and Removed ids in the file, the side on which
        // each is drawn.
        foreach (var id in Diff.Added)
        {
            var internalObject = DocInternal.Objects.FindId(id);
            DrawTransformedGeometry(e, internalObject.Geometry, Transform.Identity, System.Drawing.Color.Blue, true);
        }

        foreach (var id in Diff.Removed)
        {
            var externalObject = DocExternal.Objects.FindId(id);
            DrawTransformedGeometry(e, externalObject.Geometry, Transform.Identity, System.Drawing.Color.Red, false);
        }

        foreach (var item in Diff.IsometricallyTransformed) DrawTransformed(e, item, System.Drawing.Color.White);

        foreach (var item in Diff.InferredIsometricallyTransformed)
            DrawTransformed(e, item, System.Drawing.Color.GhostWhite);

        foreach (var item in Diff.Changed) DrawTransformed(e, item, System.Drawing.Color.Purple);

        foreach (var item in Diff.UniformlyScaledTransformed) DrawTransformed(e, item, System.Drawing.Color.Orange);

        foreach (var item in Diff.InferredUniformlyScaledTransformed)
            DrawTransformed(e, item, System.Drawing.Color.Orange);
    }

    private void DrawTransformed(DrawEventArgs e, DiffTransform item, System.Drawing.Color color)
    {
        var geometryA = DocExternal.Objects.FindId(item.A);
        var geometryB = DocInternal.Objects.FindId(item.B);

        var matrix = Convert3dmTransform(item.Transform);

        // Blending a mirror with the identity entry by entry flattens the geometry on the way: for
        // a mirror across the YZ plane the X scale is 1 - 2t, which is 0 at t = 0.5. This branch
        // therefore draws the two sides separately.
        if (matrix.HasReflection())
        {
            // Shifts the color when percentage is close to 50, to make the overlap look nicer
            var val = Math.Abs(50 - Percentage);
            // Example: Percentage 48 gives val 2, then 5 - 2 = 3 and p = 27, so red and blue each
            // drop by 27, floored at 0; at exactly 50 the drop is 125, and at 45 or 55 nothing
            // changes.
            if (val < 5)
            {
                val = 5 - val;
                var p = (int)Math.Pow(val, 3);

                color = System.Drawing.Color.FromArgb(color.A, Math.Max(0, color.R - p), color.G,
                    Math.Max(0, color.B - p));
            }

            // At exactly 50 both this branch and the next run, so both objects are shown.
            if (Percentage >= 50)
            {
                // The document object is pulled back by part of the inverse: Percentage 80 applies
                // 20% of it, and at 100 the document object stays in place.
                matrix.TryGetInverse(out var inverseMatrix);
                var inverseInterpolated = InterpolateTransform(inverseMatrix, (100 - Percentage) / 100.0);
                DrawTransformedGeometry(e, geometryB.Geometry, inverseInterpolated, color, true);
            }

            if (Percentage <= 50)
            {
                var interpolatedTransform =
                    InterpolateTransform(Convert3dmTransform(item.Transform), Percentage / 100.0);
                DrawTransformedGeometry(e, geometryA.Geometry, interpolatedTransform, color, false);
            }
        }
        else
        {
            // Example: Percentage 25 draws the file object after a 0.25 blend from the identity
            // toward its transform.
            var interpolatedTransform =
                InterpolateTransform(Convert3dmTransform(item.Transform), Percentage / 100.0);
            DrawTransformedGeometry(e, geometryA.Geometry, interpolatedTransform, color, false);
        }
    }

    private GeometryBase GetExternalGeometry(Guid id)
    {
        return DocExternal.Objects.FindId(id).Geometry;
    }

    /// <summary>
    /// The scene box has to cover every drawn object, or the viewport clips them. Moved objects take
    /// the other geometry's box where it was and where it is moved to, which covers every position
    /// in between. Scaled and changed objects take both versions.
    /// </summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        base.CalculateBoundingBox(e);
        var bbox = BoundingBox.Empty;

        foreach (var item in Diff.Added)
        {
            var internalObject = DocInternal.Objects.FindId(item);
            var geometry = internalObject.Geometry;
            // Asks for accurate boxes (true), unlike Geometry.CreateBoundingBox, which uses quick
            // ones.
            if (geometry != null) bbox.Union(geometry.GetBoundingBox(true));
        }

        foreach (var item in Diff.Removed)
        {
            var externalObject = DocExternal.Objects.FindId(item);
            var geometry = externalObject.Geometry;
            if (geometry != null) bbox.Union(geometry.GetBoundingBox(true));
        }

        foreach (var item in Diff.IsometricallyTransformed)
        {
            var externalObject = DocExternal.Objects.FindId(item.A);
            var geometry = externalObject.Geometry;
            if (geometry != null)
            {
                var matrix = Convert3dmTransform(item.Transform);
                var geoBbox = geometry.GetBoundingBox(true);
                bbox.Union(geoBbox);
                // BoundingBox.Transform rebuilds the box around its eight transformed corners, so
                // the result encloses the moved geometry.
                geoBbox.Transform(matrix);
                bbox.Union(geoBbox);
            }
        }

        foreach (var item in Diff.InferredIsometricallyTransformed)
        {
            var externalObject = DocExternal.Objects.FindId(item.A);
            var geometry = externalObject.Geometry;
            if (geometry != null)
            {
                var matrix = Convert3dmTransform(item.Transform);
                var geoBbox = geometry.GetBoundingBox(true);
                bbox.Union(geoBbox);
                geoBbox.Transform(matrix);
                bbox.Union(geoBbox);
            }
        }


        foreach (var item in Diff.UniformlyScaledTransformed) UnionBothGeometries(ref bbox, item);

        foreach (var item in Diff.InferredUniformlyScaledTransformed) UnionBothGeometries(ref bbox, item);

        foreach (var item in Diff.Changed) UnionBothGeometries(ref bbox, item);

        // EnsureVolume gives any side of zero thickness some extent, so a box around only planar
        // objects still has volume.
        bbox.EnsureVolume();

        e.IncludeBoundingBox(bbox);
    }

    /// <summary>
    /// Adds the box of the file object (A) and the document object (B), the same sides
    /// DrawTransformed reads them from.
    /// </summary>
    private void UnionBothGeometries(ref BoundingBox bbox, DiffTransform item)
    {
        var fileGeometry = DocExternal.Objects.FindId(item.A);
        var geometryAbbox = fileGeometry.Geometry.GetBoundingBox(true);
        bbox.Union(geometryAbbox);

        var modelGeometry = DocInternal.Objects.FindId(item.B);
        var geometryBbox = modelGeometry.Geometry.GetBoundingBox(true);
        bbox.Union(geometryBbox);
    }

    /// <summary>
    /// Edge thickness in pixels used by DrawBrep.
    /// </summary>
    private static int thicknessWire = 5;

    private static void DrawBrep(DrawEventArgs e, GeometryBase geometry, Transform interpolated,
        System.Drawing.Color color)
    {
        // Casts without a check, so the geometry passed in has to be a Brep; Transform changes
        // that Brep object itself before its edges are drawn.
        var brep = (Brep)geometry;
        brep.Transform(interpolated);
        foreach (var edge in brep.Edges)
            e.Display.DrawCurve(edge.DuplicateCurve(), color, thicknessWire);
    }

    /// <summary>
    /// Blends each of the 16 entries linearly from the identity at t = 0 to the target at t = 1. A
    /// translation of 10 along X at t = 0.3 becomes a translation of 3, but a 90° rotation at t =
    /// 0.5 also shrinks the geometry by about 0.71.
    /// </summary>
    public static Transform InterpolateTransform(Transform targetTransform, double t)
    {
        // https://computergraphics.stackexchange.com/questions/1680/how-do-i-decompose-an-affine-transformation-into-simple-transforms?noredirect=1&lq=1
        var interpolatedTransform = Transform.Identity;

        for (var i = 0; i < 4; i++)
        for (var j = 0; j < 4; j++)
            interpolatedTransform[i, j] = (1 - t) * Transform.Identity[i, j] + t * targetTransform[i, j];

        return interpolatedTransform;
    }
}
