/*
 * Writes messages to the Rhino command line, each tagged with a fixed prefix.
 */
using Rhino;

namespace ChonkRhino8;

internal static class Feedback
{
    private const string Prefix = "[Chonk]: ";

    internal static void Give(string feedback)
    {
        RhinoApp.WriteLine(Prefix + feedback);
    }
}
