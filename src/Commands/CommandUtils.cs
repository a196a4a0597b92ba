/*
 * Prompts for the tolerance the commands use, offering the current global value as the default.
 */
using Chonk;
using Rhino;
using Rhino.Input;

namespace ChonkRhino8.Commands;

internal static class CommandUtils
{
    internal static void GetTolerance(RhinoDoc doc)
    {
        double tol = Globals.absoluteTolerance;
        if (RhinoGet.GetNumber("Tolerance", true, ref tol) == Rhino.Commands.Result.Success)
        {
            Globals.absoluteTolerance = tol;
        }
        
        // A zero from the prompt or left from earlier state falls back to the model tolerance.
        if (Globals.absoluteTolerance == 0)
        {
            Globals.absoluteTolerance = doc.ModelAbsoluteTolerance;
            RhinoApp.WriteLine("Tolerance cannot be set to zero. Tolerance is set to " + doc.ModelAbsoluteTolerance);
        }
    }
}
