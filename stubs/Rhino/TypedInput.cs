// Stand-in for Rhino's command line input: the Rhino 8 host can't be had here, so every prompt of the
// stand-in reads one typed line from standard input.
namespace Rhino.Input;

internal static class TypedInput
{
    private const char Escape = '\u001b';

    /// <summary>
    /// Writes the prompt and reads one line. Null stands for Escape: the end of input or a line that
    /// holds only the Escape character.
    /// </summary>
    internal static string ReadLine(string prompt)
    {
        Console.Out.WriteLine(prompt);
        string line = Console.In.ReadLine();
        if (line == null || line.Trim() == Escape.ToString()) return null;
        return line.Trim();
    }
}
