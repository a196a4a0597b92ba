using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects.Tables;

namespace ChonkRhino8.Extensions
{
    static internal class ObjectTableExtensions
    {
        /// <summary>
        /// Retrieves object ids from ObjectTable.
        /// </summary>
        /// <param name="objectTable"></param>
        /// <param name="layerTable"></param>
        /// <returns>Object Ids that are on visible layers.</returns>
        static internal IEnumerable<Guid> GetVisibleObjectIds(this ObjectTable objectTable, LayerTable layerTable)
        {            
            //Get Visible Layer Indexes
            HashSet<int> visibleLayerIndexes = layerTable.VisibleLayerIndexes().ToHashSet();
            
            //Retrieve Objects visible current document
            return objectTable
                .Where(o => visibleLayerIndexes.Contains(o.Attributes.LayerIndex))
                .Select(o => o.Id);
        }
    }
}
