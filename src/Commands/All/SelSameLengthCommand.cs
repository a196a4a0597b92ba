/*
 * Prompts for one curve, offering a Tolerance option that is written back to the shared
 * Globals.absoluteTolerance. It then selects every other curve in the document whose length equals
 * the reference curve's length within that tolerance. The reference curve itself is excluded from
 * the comparison and from the count.
 */
using Chonk;
using ChonkRhino8.IO;
using Eto.Drawing;
using PluginUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using Result = Rhino.Commands.Result;

namespace ChonkRhino8.Commands.All;

/// <summary>
///     Selects all curves with the same length as the selected curve.
/// </summary>
public class SelSameLengthCommand : ChonkBaseCommand
{
    public SelSameLengthCommand()
    {
        Instance = this;
    }

    public static SelSameLengthCommand Instance { get; private set; }

    public override string EnglishName => "SelSameLength";

    public override Result CommandLogic(RhinoDoc doc)
    {
        ObjRef selectedRhinoObject = null;
        // Repeats the prompt until an object is picked. A cancelled or failed get returns its own
        // result immediately.
        for (;;)
        {
            GetObject go = new();

            // A new prompt starts from the current global tolerance, so a value changed in an
            // earlier round is shown again. Accepted values are bounded between 1e-9 and 1e11.
            OptionDouble tolerance = new(Globals.absoluteTolerance, 0.000000001, 100000000000);
            go.AddOptionDouble("Tolerance", ref tolerance, "Tolerance");

            go.SetCommandPrompt("Select a curve to perform an operation on");
            go.GeometryFilter = ObjectType.Curve;
            go.Get();

            if (go.CommandResult() != Result.Success)
            {
                return go.CommandResult();
            }

            // The tolerance is stored globally on every successful get, even when no curve was
            // picked, so the change persists for later commands that read
            // Globals.absoluteTolerance.
            Globals.absoluteTolerance = tolerance.CurrentValue;

            if (go.ObjectCount <= 0)
            {
                continue;
            }

            selectedRhinoObject = go.Object(0);
            break;
        }

        // Curve() can return null when the picked reference does not yield a curve, and that case
        // fails with a message.
        Curve refCurve = selectedRhinoObject.Curve();
        if (refCurve == null)
        {
            Feedback.Give("No valid curve selected.");
            return Result.Failure;
        }

        // Get the length of the selected curve
        double refLength = refCurve.GetLength();

        // Select all curves with the same length
        List<RhinoObject> curves = doc.Objects.GetObjectList(ObjectType.Curve)
            .Where(o => o.Id != selectedRhinoObject.ObjectId).ToList();

        List<Guid> selectedCurves = new();
        for (int i = 0; i < curves.Count; i++)
        {
            RhinoObject curve = curves[i];
            // The cast holds because the list was filtered to curve objects, and the length uses
            // GetLength's default accuracy.
            double length = ((Curve)curve.Geometry).GetLength();

            if (refLength.EqualDoubles(length, Globals.absoluteTolerance))
            {
                selectedCurves.Add(curve.Id);
            }
        }

        // Select the curves in the document
        doc.Objects.Select(selectedCurves);
        // When curves are found, the count reported covers only other curves, since the reference
        // was filtered out.
        if (selectedCurves.Any())
        {
            Feedback.Give("Selected " + selectedCurves.Count + " other instances.");
        }
        else
        {
            Feedback.Give("Cannot find any other instances of curves with the same length.");
        }

        doc.Views.Redraw();
        return Result.Success;
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        return RunChonkCommand(doc, CommandLogic);
    }
}
