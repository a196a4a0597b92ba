// Stand-in for the Rhino 8 host's SDK (RhinoCommon), which can't be had here: the status bar's progress
// meter, which has no screen here and so shows nothing.
namespace Rhino.UI;

public static class StatusBar
{
    public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel,
        bool showPercentComplete) => 1;

    public static int UpdateProgressMeter(int position, bool absolute) => 1;

    public static void HideProgressMeter()
    {
    }
}
