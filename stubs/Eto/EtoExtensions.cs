// Stand-in for RhinoCommon's Rhino.UI.EtoExtensions: the Rhino 8 host can't be had here, so a form
// shown for a document is shown on the Eto platform stand-in.
using Eto.Forms;

namespace Rhino.UI;

public static class EtoExtensions
{
    /// <summary>Shows the form without blocking; the document plays no part in the stand-in.</summary>
    public static void Show(this Form form, RhinoDoc doc) => form.Show();
}
