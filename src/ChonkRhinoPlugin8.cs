/*
 * Rhino plug-in class whose constructor installs the rhino3dm native library resolver first and
 * then exposes the plug-in through the static Instance property.
 */
using Chonk;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;

namespace ChonkRhino8;

public class ChonkRhinoPlugin8 : Rhino.PlugIns.PlugIn
{
    public ChonkRhinoPlugin8()
    {
        Rhino3dmNativeLibraryResolver.Register();
        Instance = this;
    }

    ///<summary>Gets the only instance of the ChonkRhinoPlugin plug-in.</summary>
    public static ChonkRhinoPlugin8 Instance { get; private set; }
}
