/*
 * Selects one representative from each descriptor cluster of the input objects. Every input id
 * must convert to a document geometry; otherwise the unsupported types are reported and nothing
 * changes. Clusters are built by ClusterByDescriptorCreator, and the first member of each cluster
 * stands for that cluster.
 */
using Chonk.DocumentGeometries;
using Chonk.GroupingByDescriptor;
using ChonkRhino8.IO;
using Converter;
using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace ChonkRhino8.Commands.All;

/// <summary>
///     Selects all unique geometries in the selection.
/// </summary>
public class SelUniqueCommand : ChonkBaseCommand
{
    public SelUniqueCommand()
    {
        Instance = this;
    }

    public static SelUniqueCommand Instance { get; private set; }

    public override Result CommandLogic(RhinoDoc doc)
    {
        List<Guid> inputIds = IO.IO.GetInput();
        if (inputIds.None())
        {
            return Result.Failure;
        }

        IDocumentGeometry[] objInRhino =
            inputIds.ToHashSet().GetDocumentGeometries(doc);

        // If any input id is missing from the converted geometries, the whole command fails
        // instead of working on the supported subset.
        if (inputIds.Intersect(objInRhino.Select(d => d.Id)).Count() !=
            inputIds.Count)
        {
            InputCreation.GiveFeedbackUnsupportedObjectTypes(
                doc.Objects.ObjectTypesSelection(inputIds));
            return Result.Failure;
        }

        ClusterByDescriptorCreator
            input = new(objInRhino, inputIds);

        List<ClusterByDescriptor> clusters = input.ClustersByDescriptor;
        // Taking MatchByDescriptors[0] means a cluster of three identical objects contributes
        // exactly one id.
        IEnumerable<Guid> ids = input.Input.GeometriesDocument
            .SelectByIndexes(clusters.Select(cluster =>
                cluster.MatchByDescriptors[0].GeometryIndex))
            .Select(gd => gd.Id);

        // The existing selection is cleared first, so only the representatives remain selected.
        doc.Objects.UnselectAll();
        doc.SelectGeometries(ids, "unique objects");

        return Result.Success;
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        return RunChonkCommand(doc, CommandLogic);
    }

    public override string EnglishName => "SelUnique";
}
