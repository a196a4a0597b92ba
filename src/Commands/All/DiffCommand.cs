/*
 * Compares the open document with a .3dm file the user picks and shows what changed. On each side,
 * only objects on visible layers that are not part of an instance definition are compared. Both
 * sets are converted to document geometries, the external ones are flagged, and Classifier.Run
 * returns a Diff. When the Diff has changes, the counts are reported and the file is passed,
 * undisposed, to a DiffConduit and a DiffForm; otherwise it is disposed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chonk;
using Chonk.Diff;
using Chonk.DocumentGeometries;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.UI;
using Eto.Forms;
using ChonkRhino8.Extensions;
using ChonkRhino8.UI;
using Converter;
using Utils;

namespace ChonkRhino8.Commands.All
{
    
    public class DiffCommand : ChonkBaseCommand
    {
        public override string EnglishName => "Diff";
        
        public override Result CommandLogic(RhinoDoc doc)
        {
            //Get tolerance
            CommandUtils.GetTolerance(doc);
            
            //Open file dialog
            string externalFilePath = SelectRhinoFile(doc);
            // SelectRhinoFile returns string.Empty for a cancelled dialog or for the current
            // document's own path, after giving its own feedback.
            if(externalFilePath == string.Empty)
            {
                return Result.Failure;
            }
            
            // A null result means the file could not be read.
            File3dm externalFile = File3dm.Read(externalFilePath);
            if(externalFile == null)
            {
                Feedback.Give("Failed to read the file.");
                return Result.Failure;
            }
            
            Diff diff = CreateDiff(doc, externalFile);

            if(diff.ContainsChange())
            {
                Feedback.Give($"Differences detected between the two files:\n" +
                                       $"- Unchecked External: {diff.UnCheckedInExternal} objects\n" +
                                       $"- Unchecked Current: {diff.UnCheckedInCurrent} objects\n" +
                                       $"- Unchanged: {diff.UnChanged.Count} objects\n" +
                                       $"- Removed: {diff.Removed.Count} objects\n" +
                                       $"- Added: {diff.Added.Count} objects\n" +
                                       $"- Changed: {diff.Changed.Count} objects\n" +
                                       $"- Isometrically Transformed: {diff.IsometricallyTransformed.Count} objects\n" +
                                       $"- Uniformly Scaled Transformed: {diff.UniformlyScaledTransformed.Count} objects\n" +
                                       $"- Inferred Isometrically Transformed: {diff.InferredIsometricallyTransformed.Count} objects\n" +
                                       $"- Inferred Uniformly Scaled Transformed: {diff.InferredUniformlyScaledTransformed.Count} objects\n");
                
                VisualizeDiff(doc, externalFile, diff);
            }
            else
            {
                Feedback.Give("Chonk couldn't find any differences between the two files. Please be aware that Chonk can only measure differences in a limited set of geometry types.");
                // Disposed only in this branch; in the branch above the file goes on to
                // VisualizeDiff instead.
                externalFile.Dispose();
            }
            
            return Result.Success;
        }

        private static Diff CreateDiff(RhinoDoc doc, File3dm externalFile)
        {
            // These id sets are used to filter the objects and are also passed to Classifier.Run
            // alongside the geometries.
            HashSet<Guid> idsExternal = GetValidObjectIds(externalFile);
            HashSet<Guid> idsDoc = GetValidObjectIds(doc);
            
            // External objects are wrapped with their id and the file's instance definitions, and
            // they are converted against externalFile rather than doc.
            IDocumentGeometry[] externalDocumentGeometries = externalFile
                .Objects
                .Where(o => idsExternal.Contains(o.Id))
                .Select(o => new RhinoObjectExternalFile(o,
                    o.Id,
                    externalFile.AllInstanceDefinitions))
                .GetDocumentGeometries(externalFile);       
                
            // Marks every external geometry so it stays distinguishable from the document
            // geometries converted next.
            foreach (var geo in externalDocumentGeometries)
            {
                geo.External = true;
            }
                    
            IDocumentGeometry[] documentGeometries = idsDoc.GetDocumentGeometries(doc);
                
            return new Classifier().Run(externalDocumentGeometries, documentGeometries, idsExternal, idsDoc);
        }

        private static void VisualizeDiff(RhinoDoc doc, File3dm externalFile, Diff diff)
        {
            // The conduit is enabled before the form opens, and the form is told whether the Diff
            // contains any transform.
            DiffConduit diffConduit = new DiffConduit(doc, externalFile, diff);
            diffConduit.Enabled = true;
            
            bool hasTransform = diff.ContainsTransform();
            new DiffForm(diffConduit, doc, hasTransform).Show(doc);
            doc.Views.Redraw();
        }
        
        private static HashSet<Guid> GetValidObjectIds(File3dm externalFile)
        {
            // Visibility comes from the file's own layer table, matched to objects by layer index.
            HashSet<int> visibleLayerIndexes = externalFile.AllLayers
                .Where(layer => layer.IsVisible).Select(l => l.Index).ToHashSet();

            return externalFile.Objects
                .Where(o => visibleLayerIndexes.Contains(o.Attributes.LayerIndex))
                .Where(o => !o.Attributes.IsInstanceDefinitionObject)
                .Select(o => o.Id)
                .ToHashSet();
        }

        private static HashSet<Guid> GetValidObjectIds(RhinoDoc doc)
        {
            // Same filter as the File3dm overload, applied to the open document's layers and
            // objects.
            var visibleLayerIndexes = doc.Layers.VisibleLayerIndexes();

            return doc.Objects
                .Where(o => visibleLayerIndexes.Contains(o.Attributes.LayerIndex))
                .Where(o => !o.Attributes.IsInstanceDefinitionObject)
                .Select(o => o.Id)
                .ToHashSet();

        }

        private static string SelectRhinoFile(RhinoDoc doc)
        {
            Eto.Forms.OpenFileDialog fileDialog = new Eto.Forms.OpenFileDialog();
            fileDialog.Filters.Add(new FileDialogFilter("Rhino File", ".3dm"));
            
            DialogResult result = fileDialog.ShowDialog(null);

            if (result == DialogResult.Ok)
            {
                // A file whose path string equals the current document's path is refused, so a
                // document is not compared with itself.
                if (fileDialog.FileName == doc.Path)
                {
                    Feedback.Give("Cannot compare with itself, please run the command again with a different file");
                    return string.Empty;
                }
                return fileDialog.FileName;
            }
            
            // Any result other than Ok, such as a cancel, ends here.
            Feedback.Give("No Rhino file was selected, aborting");
            return string.Empty;
        }
        
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => RunChonkCommand(doc, CommandLogic);
    }
}
