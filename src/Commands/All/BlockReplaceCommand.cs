/*
 * Runs one interactive block replacement. The user picks reference objects,
 * InputCreation.CreateInput builds a descriptor clustering of the document from them, and
 * BlockReplacement.StartReplacing acts on it. An empty pick or a null input returns Failure before
 * anything is replaced.
 */
using System;
using System.Collections.Generic;
using Chonk.GroupingByDescriptor;
using Rhino;
using Rhino.Commands;
using ChonkRhino8.IO;
using Utils;

namespace ChonkRhino8.Commands.All;

public class BlockReplaceCommand : ChonkBaseCommand
{
    public BlockReplaceCommand()
    {
        Instance = this;
    }

    public static BlockReplaceCommand Instance { get; private set; }

    public override string EnglishName => "BlockReplace";

    public override Result CommandLogic(RhinoDoc doc)
    {
        // The list comes back empty when the user cancels the prompt.
        List<Guid> referenceObjectIds = ChonkRhino8.IO.IO.GetInput();

        if (referenceObjectIds.None())
        {
            return Result.Failure;
        }

        ClusterByDescriptorCreator userInput =
            InputCreation.CreateInput(doc, referenceObjectIds);

        if (userInput == null)
        {
            return Result.Failure;
        }
        
        BlockReplacement.StartReplacing(doc, userInput, false, true);
        
        return Result.Success;
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) => RunChonkCommand(doc, CommandLogic);
}
