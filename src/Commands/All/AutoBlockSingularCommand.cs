/*
 * Proposes blocks across the whole document, one at a time. After a tolerance prompt, every
 * document geometry is grouped by descriptor and the groups are taken largest first. For each
 * group, its first geometry is selected, zoomed to and passed to BlockReplacement.StartReplacing
 * as a fresh reference. Ids that come back are collected so later proposals touching them are
 * skipped. The static BlockReplacement.exit flag can end the walk early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chonk;
using Chonk.GroupingByDescriptor;
using Rhino;
using Rhino.Commands;
using Utils;
using Converter;
using ChonkRhino8.IO;

namespace ChonkRhino8.Commands.All
{
    public class AutoBlockSingularCommand : ChonkBaseCommand
    {
        public AutoBlockSingularCommand()
        {
            Instance = this;
        }

        public static AutoBlockSingularCommand Instance { get; private set; }
        
        public override string EnglishName => "AutoBlock";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => RunChonkCommand(doc, CommandLogic);

        public override Result CommandLogic(RhinoDoc doc)
        {
            CommandUtils.GetTolerance(doc);
            
            var allDocumentGeometries = MultiConversion.GetDocumentGeometries(doc);

            // Grouping needs at least two geometries to compare, so one or none cancels the
            // command.
            if (allDocumentGeometries.Length < 2)
            {
                Feedback.Give("Too few geometries selected to suggest blocks for.");
                return Result.Cancel;
            }
            
            ClusterByDescriptorCreator input = new(allDocumentGeometries);
            // Only the first geometry of each cluster is kept, so each proposal holds a single id,
            // and ordering by match count puts the largest cluster first.
            IEnumerable<IEnumerable<Guid>> blockProposalsIds = input.ClustersByDescriptor
                .OrderByDescending(cluster => cluster.MatchByDescriptors.Count)
                .Select(c => c.MatchByDescriptors.Select(m => allDocumentGeometries[m.GeometryIndex].Id).Take(1));


            // An empty result is only reported; the loop below then runs zero times and the
            // command still returns Success.
            if (blockProposalsIds.None())
            {
                Feedback.Give("No block proposals where found. ");
            }

            // The flag is static, so it is cleared here; it is then read before each proposal,
            // after the selection is cleared.
            BlockReplacement.exit = false;
            
            HashSet<Guid> idsReplaced = new HashSet<Guid>();
            
            foreach (var ids in blockProposalsIds)
            {
                // A proposal whose geometry was already replaced by an earlier proposal is
                // skipped.
                if (idsReplaced.Intersect(ids).Any())
                {
                    continue;
                }
                
                doc.Objects.UnselectAll();
                doc.Views.Redraw();
                
                if (BlockReplacement.exit)
                {
                    break;
                }
                
                doc.Objects.Select(ids);
                DocUtils.ZoomSelected(doc, ids);
                
                // Clusters the same geometries again, this time around the single proposed id.
                ClusterByDescriptorCreator clusterByDescriptor = new(allDocumentGeometries, ids);
                IEnumerable<Guid> replacedIds = BlockReplacement.StartReplacing(doc, clusterByDescriptor, false, false);
                // Collects what this replacement reports, so the skip check above sees it on later
                // proposals.
                idsReplaced.UnionWith(replacedIds);
            }
            
            return Result.Success;
        }
    }
}
