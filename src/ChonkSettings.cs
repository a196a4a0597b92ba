namespace ChonkRhino8;

public class ChonkSettings
{
    /// <summary>
    /// Not read anywhere in the code shown here.
    /// </summary>
    public double Tolerance { get; set; }
}
