// Stand-in for the Rhino 8 host's SDK (RhinoCommon), which can't be had here: the application's command
// line, the command registry and the plug-in base class.
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.Out.WriteLine(message);

        /// <summary>
        /// Runs the registered command whose English name is the script, as if typed on the command line.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            string name = (script ?? string.Empty).Trim();
            if (!Command.Registry.TryGetValue(name, out Command command))
            {
                WriteLine("Unknown command: " + name);
                return false;
            }

            command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive);
            return true;
        }
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1,
    }

    public abstract class Command
    {
        internal static readonly Dictionary<string, Command> Registry = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers the instance under its English name; a later instance of the same name replaces an
        /// earlier one.
        /// </summary>
        protected Command()
        {
            Registry[EnglishName] = this;
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}
