/*
 * Extends the input selection to every object that matches it. IO.GetInput supplies the ids, and
 * InputCreation.CreateInput builds the descriptor input. MetaCluster.Create then returns clusters
 * whose indexes point into that input's GeometriesDocument. The matched objects and the original
 * input are selected together, and the number of clusters is reported as the number of other
 * instances found.
 */
using Chonk.DocumentGeometries;
using Chonk.GroupingByDescriptor;
using Chonk.GroupingByMulti;
using ChonkRhino8.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace ChonkRhino8.Commands.All;

public class SelSameCommand : ChonkBaseCommand
{
    public SelSameCommand()
    {
        // The static Instance points at whichever SelSameCommand was constructed last.
        Instance = this;
    }

    ///<summary>
    ///     The only instance of the SelSameCommand command.
    ///</summary>
    public static SelSameCommand Instance { get; private set; }

    public override string EnglishName => "SelSame";

    ///<param name="doc">the document where command has been called at</param>
    public override Result CommandLogic(RhinoDoc doc)
    {
        // Empty input ends the command as a failure without any message from this method.
        List<Guid> objectIds = IO.IO.GetInput();
        if (objectIds.None())
        {
            return Result.Failure;
        }

        ClusterByDescriptorCreator input = InputCreation.CreateInput(doc, objectIds);
        if (input == null)
        {
            return Result.Failure;
        }

        MetaCluster metaCluster = new(input);
        List<Cluster> clusters = metaCluster.Create();

        // Union adds the original input ids back and drops duplicates, so the input stays selected
        // alongside the matches.
        IEnumerable<Guid> joinedIds = input.Input.GeometriesDocument
            .SelectByIndexes(clusters.SelectMany(c => c.Indexes))
            .Select(o => o.Id)
            .Union(objectIds);

        doc.Objects.Select(joinedIds);
        WriteFeedbackToRhinoCMD(clusters);

        doc.Views.Redraw();

        return Result.Success;
    }

    /// <summary>
    /// The reported count is the number of clusters, each described as one other instance.
    /// </summary>
    private static void WriteFeedbackToRhinoCMD(List<Cluster> clusters)
    {
        if (clusters.Count == 0)
        {
            Feedback.Give(
                "Chonk cannot find any other instances. Inspect your selected geometry or try setting a higher tolerance.");
        }
        else if (clusters.Count == 1)
        {
            Feedback.Give("Selected " + clusters.Count + " other instance.");
        }
        else
        {
            Feedback.Give("Selected " + clusters.Count + " other instances.");
        }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        return RunChonkCommand(doc, CommandLogic);
    }
}
