namespace Chonk;

public static class Globals
{
    /// <summary>
    /// The tolerance of every comparison of descriptor points.
    /// </summary>
    public static double absoluteTolerance = 0.001;
}
