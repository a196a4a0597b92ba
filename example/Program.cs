// The host's part, as Rhino plays it: opens the model named on the command line as the active
// document, loads the plug-in and its commands, and runs each typed line as a command.
using ChonkRhino8;
using Rhino;
using Rhino.Commands;

// The plug-in first: its constructor registers the native library resolver that reading a .3dm needs.
var plugIn = new ChonkRhinoPlugin8();
RhinoDoc doc = args.Length > 0 ? RhinoDoc.OpenHeadless(args[0]) : RhinoDoc.CreateHeadless(null);
if (doc == null)
{
    Console.Error.WriteLine("Cannot read " + args[0]);
    return 1;
}

foreach (Type type in plugIn.GetType().Assembly.GetTypes())
{
    if (type.IsSubclassOf(typeof(Command)) && !type.IsAbstract) Activator.CreateInstance(type);
}

Console.WriteLine("Command:");
string line;
while ((line = Console.ReadLine()) != null)
{
    RhinoApp.RunScript(line, true);
    Console.WriteLine("Command:");
}

return 0;
