/*
 * Holds the outcome of one move: the blocks that moved, merged, spawned or were destroyed, tool
 * token changes, and flags for what happened. The query methods answer per block id by scanning
 * these collections linearly, and `isValidMove` decides from the three flags whether anything took
 * effect. `debugFindInconsistency` compares the merge pairs of two results, for example one
 * computed on a copy of the game state and one on the live state.
 */
using Godot;
using BlockMerger;
using System.Collections.Generic;

public class MoveResult
{
    public Dictionary<int, Vector2> startPositions = new Dictionary<int, Vector2>();
    /// <summary>
    /// Keys are block ids: `isMovingBlock` matches them directly against the id it is given.
    /// </summary>
    public Dictionary<int, TileBlock> movingBlocks = new Dictionary<int, TileBlock>();
    public Dictionary<int, TileBlock> goopingBlocks = new Dictionary<int, TileBlock>();
    /// <summary>
    /// The query methods below read `block1`, `block2` and `mergeResult` of every entry, so each
    /// must be non-null or those calls throw.
    /// </summary>
    public List<MergeEvent> mergedBlocks = new List<MergeEvent>();
    public List<TileBlock> spawnedTiles = new List<TileBlock>();
    public List<TileBlock> spawnedExtraTiles = new List<TileBlock>();
    public List<TileBlock> destroyedBlocks = new List<TileBlock>();
    public Dictionary<Main.Tool, int> toolTokenChange = new Dictionary<Main.Tool, int>();

    public MoveData moveData;

    public bool moveHappened;
    public bool mergeHappened;

    public bool mergePriorityImportant;
    public bool mergePrioritySpecialImportant;

    public Vector2 direction;
    public int twistResult;
    public int oldSpecialTiles;

    public bool actionSuccessful;

    public TileBlock hitBlock;
    public TileBlock newBlock;

	/// <summary>
	/// True if any one of the flags is set, so a tool action that neither moves nor merges can
	/// still count as a move.
	/// </summary>
	public bool isValidMove()
	{
	    return moveHappened || mergeHappened || actionSuccessful;
	}

	public struct MergeEvent
	{
	    public TileBlock block1;
	    public TileBlock block2;
	    public TileBlock mergeResult;
	}

	/// <summary>
	/// Scanning the keys gives the same answer as `ContainsKey`, and an empty dictionary returns
	/// false.
	/// </summary>
	public bool isMovingBlock(int blockId)
	{
	    foreach (var key in movingBlocks.Keys)
	    {
	        if (key == blockId)
	        {
	            return true;
	        }
	    }

	    return false;
	}

	/// <summary>
	/// Matches the id on either side of any merge pair, so both blocks of a pair report true.
	/// </summary>
	public bool isMergingBlock(int blockId)
	{
	    for (var i = 0; i < this.mergedBlocks.Count; i++)
	    {
	        var mergeEvent = this.mergedBlocks[i];

	        if (mergeEvent.block1.id == blockId || mergeEvent.block2.id == blockId)
	        {
	            return true;
	        }
	    }

	    return false;
	}

	/// <summary>
	/// Only `block1` is tested, so the second block of a pair returns false here even though
	/// `isMergingBlock` returns true for it.
	/// </summary>
	public bool isPrimaryMergingBlock(int blockId)
	{
	    for (var i = 0; i < this.mergedBlocks.Count; i++)
	    {
	        var mergeEvent = this.mergedBlocks[i];

	        if (mergeEvent.block1.id == blockId)
	        {
	            return true;
	        }
	    }

	    return false;
	}

	public bool mergedAnySpecial()
	{
		for (var i = 0; i < this.mergedBlocks.Count; i++)
        {
            var mergeEvent = this.mergedBlocks[i];

		    if (mergeEvent.mergeResult.isSpecial())
		    {
		        return true;
		    }
        }

	    return false;
	}

	/// <summary>
	/// True only when `moveData.action` equals 14, a block was hit, and that block reports
	/// `isSpecial`.
	/// </summary>
	public bool brokeAnySpecialBlock()
	{
	    return moveData.action == 14 && hitBlock != null && hitBlock.isSpecial();
	}

	/// <summary>
	/// The comparison is strict and starts from 0, so the first of equal values wins and results of
	/// 0 or less are never picked. For results valued 4, 8 and 8 it returns the first 8; an empty
	/// list returns null.
	/// </summary>
	public TileBlock highestMergingBlock()
	{
	    TileBlock highest = null;
	    var highestValue = 0;

	    for (var i = 0; i < mergedBlocks.Count; i++)
	    {
	        var mergeEvent = mergedBlocks[i];

	        if (mergeEvent.mergeResult.value > highestValue)
	        {
	            highestValue = mergeEvent.mergeResult.value;
	            highest = mergeEvent.mergeResult;
	        }
	    }

	    return highest;
	}

    /// <summary>
    /// A merge in this result counts as matched only if `other` has one with the same `block1` and
    /// `block2` ids in the same order. Extra merges that appear only in `other` are not looked for.
    /// On the first unmatched merge it prints both lists and returns true.
    /// </summary>
    public bool debugFindInconsistency(MoveResult other)
    {
        foreach (var thisMergeEvent in this.mergedBlocks)
        {
            bool found = false;

            foreach (var otherMergeEvent in other.mergedBlocks)
            {
                if (otherMergeEvent.block1.id == thisMergeEvent.block1.id &&
                    otherMergeEvent.block2.id == thisMergeEvent.block2.id)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                GD.Print("Inconsistency Detected");

                GD.Print("MoveResult 1:");
                foreach (var mergeEvent in this.mergedBlocks)
                {
                    GD.Print(mergeEvent.block1.id + " + " + mergeEvent.block2.id);
                }
                GD.Print("MoveResult 2:");
                foreach (var mergeEvent in other.mergedBlocks)
                {
                    GD.Print(mergeEvent.block1.id + " + " + mergeEvent.block2.id);
                }

                return true;
            }
        }

        return false;
    }

    public bool isToolAction()
    {
        return MoveAction.isToolAction(this.moveData.action);
    }
}
