using Rhino;
using Xunit;

// The tests share the console, the active document and static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChonkRhino8.Tests;

internal static class TestHost
{
    private static bool loaded;

    /// <summary>
    /// A new empty stand-in document, with the application data (licence, settings) in a fresh
    /// temporary folder and the plug-in loaded as the host loads it.
    /// </summary>
    internal static RhinoDoc NewDoc()
    {
        var folder = Path.Combine(Path.GetTempPath(), "chonk-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        if (!loaded)
        {
            _ = new ChonkRhinoPlugin8();
            loaded = true;
        }

        Chonk.Globals.absoluteTolerance = 0.001;
        return RhinoDoc.CreateHeadless(null);
    }

    /// <summary>
    /// Runs the action with the typed lines as standard input and returns what it wrote.
    /// </summary>
    internal static string Run(string typed, Action action)
    {
        TextReader input = Console.In;
        TextWriter output = Console.Out;
        var written = new StringWriter();
        Console.SetIn(new StringReader(typed));
        Console.SetOut(written);
        try
        {
            action();
        }
        finally
        {
            Console.SetIn(input);
            Console.SetOut(output);
        }

        return written.ToString();
    }
}
