/*
 * Lazily yields the index of each visible layer, and scans the table again each time the result is
 * enumerated.
 */
using System.Collections.Generic;
using Rhino.DocObjects.Tables;

namespace ChonkRhino8.Extensions
{
    internal static class LayerTableExtensions
    {
        internal static IEnumerable<int> VisibleLayerIndexes(this LayerTable table)
        {
            foreach(var l in table)
            {
                if (l.IsVisible)
                {
                    yield return l.Index;
                }
            }
        }
    }
}
