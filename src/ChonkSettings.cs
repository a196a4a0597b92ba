namespace ChonkRhino8;

public class ChonkSettings
{
    /// <summary>
    /// Written to the settings file after each command; nothing reads it back.
    /// </summary>
    public double Tolerance { get; set; }
}
