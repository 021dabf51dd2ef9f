/*
 * Holds the board of a sliding, merging tile game and the rules that change it: sliding and
 * merging on a move, spawning new tiles, growing the grid once gold and anchor blocks cover enough
 * tiles, and tool actions that delete, freeze, goop, split, pulverize or link blocks. Blocks live
 * in two structures that must agree: the theBlocks list and quickLookup, which maps each occupied
 * grid point to the block covering it. Every method that adds, moves, replaces or removes a block
 * updates both. Each successful player action bumps moveCounter, records lastMove and fills a
 * MoveResult for the caller. Saving flattens blocks into parallel Storage lists and loading
 * rebuilds them, with the random generator's state kept alongside.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Renvelin;

public class GameState : Saveable
{
	/// <summary>
	/// Owns every block on the board; quickLookup indexes the same blocks by each tile point, so a
	/// block with four tiles appears under four keys.
	/// </summary>
	private List<TileBlock> theBlocks = new List<TileBlock>();
	private Dictionary<Point, TileBlock> quickLookup = new Dictionary<Point, TileBlock>();
	
	/// <summary>
	/// Parallel save lists: index i of blockIdData, blockData and blockConnectionData describes the
	/// same block; serializeGridData fills them and deserializeGridData reads them back.
	/// </summary>
	[Storage] public List<int> blockIdData;
	[Storage] public List<List<Point>> blockData;
	[Storage] public List<List<Point>> blockConnectionData;
	/// <summary>
	/// Running base for new ids; nextFreeId advances it and incrementId wraps it from 999 back to
	/// 2.
	/// </summary>
	[Storage] public int idCounter = 0;
	[Storage] public int moveCounter = 0;
	
	/// <summary>
	/// Replaced after every successful action; it is not a Storage field, so it is not written to
	/// saves.
	/// </summary>
	public BlockMerger.MoveData lastMove = new BlockMerger.MoveData();
	
	/// <summary>
	/// Selects the grow table: 1 uses looseySizes, anything else strictSizes. Not a Storage field;
	/// reset copies it from the SaveState on a new game.
	/// </summary>
	public int growMode = 0;
	/// <summary>
	/// Top-left grid point (inclusive) and size of the playing area; gridEndX and gridEndY are
	/// exclusive, so position (-2,-2) with size (4,4) covers -2 through 1 on each axis.
	/// </summary>
	[Storage] public Point gridPos;
	[Storage] public Point gridSize;
	
	[Storage (Optional = true, DefaultValue=0)] public int prestige = 0;
	
	/// <summary>
	/// Both lists run parallel to TOOL_LIST: entry i counts uses of, and remaining tokens for,
	/// TOOL_LIST[i]. reset fills one entry per tool.
	/// </summary>
	[Storage] public List<int> toolsUsed = new List<int>();
	[Storage] public List<int> toolTokens = new List<int>();
	[Storage (Optional = true, DefaultValue=0)] public int undosUsed = 0;
	
	private static int TUTORIAL_GRID_SIZE = 2;
	private static int DEFAULT_GRID_SIZE = 4;
	private static int MEDIUM_GRID_SIZE = 8;
	private static int LARGE_GRID_SIZE = 16;
	
	private const bool EASY_MODE = false;
	
	/// <summary>
	/// Same values checkTwist returns as plain numbers.
	/// </summary>
	public const int NOTHING = 0;
	public const int GROWN = 1;
	public const int GAME_FINISHED = 2;
	
	/// <summary>
	/// TOOL_LIST, TOOL_COLORS and TOOL_MAX share indexes; a tool absent from TOOL_LIST cannot gain
	/// or spend tokens.
	/// </summary>
	public static Main.Tool[] TOOL_LIST = new Main.Tool[] { Main.HAMMER_BUTTON_TOOL, Main.Tool.FREEZE, Main.Tool.LINK };
	public static Color[] TOOL_COLORS = new Color[] { Colors.GreenYellow, Colors.Aqua, Colors.Orange };
	public static int[] TOOL_MAX = new int[] { 12, 12, 3 };
	// growMode = Strict
	public static int[][] strictSizes = new int[][] { new int[] { 4, 4, 16, 0, 0, 0 },
													new int[] { 8, 8, 64, 1, 1, 0 },
													new int[] { 16, 16, 256, 1, 1, 1 } };

	// growMode = Loosey
	public static int[][] looseySizes = new int[][] { new int[] { 2, 3, 4, 0, 0, 0 },
													new int[] { 4, 5, 16, 0, 1, 0 },
													new int[] { 6, 6, 32, 1, 0, 0 },
													new int[] { 8, 9, 64, 0, 1, 0 },
													new int[] { 12, 12, 128, 1, 0, 0 },
													new int[] { 16, 17, 256, 1, 1, 1 },
												};
	
	/// <summary>
	/// All spawn choices draw from this generator; its State is stored in rngState on save and
	/// copied by gameplayDeepCopy, so the same state reproduces the same spawns.
	/// </summary>
	public RandomNumberGenerator rng = new RandomNumberGenerator();
	
	[Storage]
	private ulong rngState;
	
	public delegate void deleteBlock(TileBlock block);
	/// <summary>
	/// Called when a tool action takes a block off the board; it stays null until init runs, and
	/// every call site uses ?.Invoke, so nothing is called before that.
	/// </summary>
	public deleteBlock deleteBlockEvent;
	
	public void init(Main main)
	{
		deleteBlockEvent = new deleteBlock(main.deleteBlock);
	}
	
	//prestigeLoop false = new game, true = reset at higher level
	public void reset(bool prestigeLoop, BlockMerger.SaveState state)
	{
		// The id counter restarts on both paths; the board is cleared further down, so no
		// surviving block can share an id with new ones.
		idCounter = 0;
		
		// A prestige loop keeps seed, move count, tools and undos and only raises prestige; a new
		// game reseeds and resets them all.
		if (prestigeLoop)
		{
			prestige += 1; //first prestige level is 1
		}
		else
		{
			rng.Seed = state.getRngSeed();
			moveCounter = 0;
			lastMove = new BlockMerger.MoveData();
			prestige = 0;
			toolsUsed.Clear();
			toolTokens.Clear();
			// One slot per tool, each starting with one token and zero uses.
			for (int i = 0; i < TOOL_LIST.Length; i++)
			{
				toolsUsed.Add(0);
				toolTokens.Add(1);
			}
			undosUsed = 0;
			growMode = state.growMode;
		}
		
		// The start bonus picks a grow-table row, clamped to the table: in strict mode a bonus of
		// 5 becomes row 2, a 16 by 16 grid placed at (-8,-8).
		int startSizeBonus = state.startSizeBonus;
		int[] startSize = growTableToUse()[Mathf.Clamp(startSizeBonus, 0, growTableToUse().Length-1)];
		gridSize = new Point(startSize[0], startSize[1]);
		gridPos = new Point(-gridSize.x / 2, -gridSize.y / 2);
		
		// Clearing must come before setupStartingBoard, because its spawn scans treat any block
		// still in quickLookup as occupied.
		clearBoard();
		
		int startBlockSize = 1;
		// Only a bonus of exactly 2 spawns 2 by 2 starting blocks; every other bonus keeps single
		// tiles.
		if (startSizeBonus == 2)
		{
			startBlockSize = 2;
		}
		
		setupStartingBoard(startBlockSize, state);
	}

	/// <summary>
	/// For size 5 the position is (-2,-2), so cells -2 through 2 are covered; odd sizes put the
	/// extra column and row on the positive side.
	/// </summary>
	public void setCenteredGridSize(int size) {
		gridPos = new Point(-size/2, -size/2);
		gridSize = new Point(size, size);
	}
	
	/// <summary>
	/// Nodes are hidden before the lists are emptied, since afterwards the blocks are no longer
	/// reachable from here.
	/// </summary>
	private void clearBoard()
	{
		hideAllGodotNodes();
		theBlocks.Clear();
		quickLookup.Clear();
	}
	
	public void hideAllGodotNodes()
	{
		foreach (TileBlock block in theBlocks)
		{
			block.hideGodotNode();
		}
	}
	
	public void freeNodesIfLast()
	{
		foreach (TileBlock block in theBlocks)
		{
			block.freeNodeIfLastOne();
		}
	}

	public void reallyFreeGodotNodes()
	{
		foreach (TileBlock block in theBlocks)
		{
			block.reallyFreeGodotNode();
		}
	}
	
	/// <summary>
	/// Places the opening blocks: one plain or gold block, in anchor mode with no start gold a
	/// second plain block, then further gold blocks, growing the board whenever the area they cover
	/// reaches targetTiles.
	/// </summary>
	private void setupStartingBoard(int startBlockSize, BlockMerger.SaveState state)
	{
		int startGold = state.startGold + (state.isAnchorMode() ? 0 : 1) + prestige; //first gold already set aside when prestiging
		int goldBlocksSpawned = 0;
		
		List<Point> validSpawnPoints = new List<Point>();
		// First choice is any interior cell, skipping the outer ring, whose x and y are multiples
		// of the block size.
		for (int x = gridStartX()+1; x < gridEndX()-1; x++) {
			for (int y = gridStartY()+1; y < gridEndY()-1; y++) {
				if (x % startBlockSize == 0 && y % startBlockSize == 0)
				{
					validSpawnPoints.Add(new Point(x, y));
				}
			}
		}
		
		List<Point> validBlockSpawnPoints = determineValidSpawnPositions(startBlockSize, startBlockSize);
		// Small boards have no interior: the loosey 2 by 3 start sits at (-1,-1), so the x loop
		// runs from 0 while x < 0 and the list stays empty; then any empty, aligned position is
		// used.
		if (validSpawnPoints.Count <= 0)
		{
			validSpawnPoints.AddRange(validBlockSpawnPoints);
		}
		
		// Only the chosen point itself is dropped from validBlockSpawnPoints; later gold spawns
		// pop from that list.
		Point spawnPos = validSpawnPoints.popRandomFromList(rng);
		validBlockSpawnPoints.Remove(spawnPos);
		if (startGold >= 1 && !state.isAnchorMode()) //as a special case, if startGold is requested as zero, we still spawn 1
		{
			spawnCompositeBlock(spawnPos.x, spawnPos.y, startBlockSize, true, state.isAnchorMode());
			goldBlocksSpawned = 1;
		}
		else
		{
			spawnCompositeBlock(spawnPos.x, spawnPos.y, startBlockSize, false, state.isAnchorMode());
		}
		if (state.isAnchorMode() && startGold == 0) //anchorMode:true & startGold:0, means spawn a second regular TileBlock
		{
			Point spawnPos2 = validSpawnPoints.popRandomFromList(rng);
			validBlockSpawnPoints.Remove(spawnPos2);
			spawnCompositeBlock(spawnPos2.x, spawnPos2.y, startBlockSize, false, false);
		}
		
		int areaSpawned = startBlockSize * startBlockSize;
		// Each extra gold block first grows the board if the area already spawned meets the
		// target, and then takes a fresh list of empty positions for the larger grid.
		if (startGold > goldBlocksSpawned) //only first gold is "free", rest grow the board
		{
			int tilesNeeded = targetTiles();

			for (int i = goldBlocksSpawned; i < startGold; i++) //possible starting prestige
			{
				if (areaSpawned >= tilesNeeded && canGrowMore()) {
					grow();
					tilesNeeded = targetTiles();
					validBlockSpawnPoints = determineValidSpawnPositions(startBlockSize, startBlockSize);
				}

				// When no empty position remains the gold block is skipped without notice, so
				// fewer gold blocks than startGold can end up on the board.
				if (validBlockSpawnPoints.Count > 0)
				{
					Point newSpawnPos = validBlockSpawnPoints.popRandomFromList(rng);
					// Removing every anchor within blockSize-1 of the chosen one in each direction
					// keeps later blocks from overlapping it: for size 2 this clears the 3 by 3
					// neighbourhood, for size 1 just the point.
					for (int x = 1-startBlockSize; x < startBlockSize; x++)
					{
						for (int y = 1-startBlockSize; y < startBlockSize; y++)
						{
							Point newPoint = newSpawnPos + new Point(x, y);
							validBlockSpawnPoints.Remove(newPoint);
						}
					}
					
					spawnCompositeBlock(newSpawnPos, startBlockSize, true, false);
					areaSpawned += startBlockSize*startBlockSize;
				}
			}
			// A final check grows once more, awarding the tokens for the size just completed, if
			// the spawned gold already meets the target; when the table has no larger row only an
			// error is printed.
			if (areaSpawned >= tilesNeeded)
			{
				if (canGrowMore())
				{
					awardTokensForCurrentSize();
					grow();
				}
				else
				{
					GD.PrintErr("Prestige is higher than possible board size, this is either an error or the most incredible human achievement.");
				}
			}
		}
	}
	
	public TileBlock getObjectAt(int x, int y)
	{
		return getObjectAt(new Point(x, y));
	}
	
	/// <summary>
	/// Returns null for empty or out-of-bounds points, since only occupied points are keys.
	/// </summary>
	public TileBlock getObjectAt(Point point)
	{
		TileBlock block;
		if (quickLookup.TryGetValue(point, out block))
		{
			return block;
		}
		return null;
	}
	
	/// <summary>
	/// Returns the live list, not a copy; adding or removing through it bypasses quickLookup.
	/// </summary>
	public List<TileBlock> getBlocks()
	{
		return theBlocks;
	}
	
	/// <summary>
	/// Start values are inclusive and end values exclusive.
	/// </summary>
	public int gridStartX() { return gridPos.x; }
	public int gridStartY() { return gridPos.y; }
	public int gridEndX() { return gridPos.x + gridSize.x; }
	public int gridEndY() { return gridPos.y + gridSize.y; }
	
	/// <summary>
	/// Slides every movable block as far as it can in direction, merges touching blocks once each,
	/// spawns new tiles when anything slid, and records the move. With justCheckIfPossible it
	/// returns as soon as a slide or merge is found, before moving or merging any block.
	/// </summary>
	public MoveResult movePlayer(Point direction, bool usePriorityPoint, Point priorityPoint, bool justCheckIfPossible) {
		TileBlock priorityBlock = null;
		// The priority block is flagged for the length of this call so merge ordering can take it
		// into account; every return path clears the flag. A priority point on an empty cell is
		// ignored and not recorded in lastMove.
		if (usePriorityPoint)
		{
			priorityBlock = getObjectAt(priorityPoint);
			if (priorityBlock != null)
			{
				priorityBlock.mergePriority = true;
			}
			else
			{
				usePriorityPoint = false;
			}
		}
		
		MoveResult moveResult = new MoveResult();
		moveResult.direction = (Vector2)direction;
		// Special-tile area before the move, so callers can compare it with the area afterwards.
		moveResult.oldSpecialTiles = specialTiles();
		
		bool movementPossible = false;
		bool mergeHappened = false;
		
		// A snapshot: blocks created by merges during this call are not in it, so a merged block
		// cannot merge again in the same move.
		List<TileBlock> blocksToProcess = new List<TileBlock>(theBlocks);
		
		foreach (TileBlock tileBlock in theBlocks)
		{
			moveResult.startPositions.Add(tileBlock.id, tileBlock.getFaceCenterPosition());
		}
		
		TileBlockDirectionalComp directionComp = new TileBlockDirectionalComp(direction);
		var immediateNeighbors = new List<TileBlock>();
		// Frozen, immovable and goop blocks never start a slide, but goop is not treated as a
		// wall, so a goop block can still be pushed along by others.
		foreach (TileBlock tileBlock in blocksToProcess)
		{
			bool legalMovePossible = !tileBlock.immovable && !tileBlock.frozen && !tileBlock.goop;
			// Repeats one-step pushes until blocked, so each block ends against the boundary, a
			// wall or a blocked group.
			while (legalMovePossible)
			{
				immediateNeighbors.Clear();
				immediateNeighbors.Add(tileBlock);
				
				//breadth-first search with 1 depth to find neighbors
				//each time a neighbor is discovered, we need to examine it's neighbors
				for (int i = 0; i < immediateNeighbors.Count; i++)
				{
					var neighbor = immediateNeighbors[i];
					foreach (Point childPoint in neighbor.tiles)
					{
						Point newPoint = childPoint + direction;
						TileBlock newBlock = getObjectAt(newPoint);
						// Tiles of the same block are skipped, so a block's own shape never blocks
						// it.
						if (newBlock == neighbor)
						{
							continue;
						}

						var potentialWallTile = newBlock != null && (newBlock.immovable || newBlock.frozen);
						if (!insideBounds(newPoint) || potentialWallTile)
						{
							legalMovePossible = false;
							break;
						}

						if (newBlock != null && !immediateNeighbors.Contains(newBlock))
						{
							immediateNeighbors.Add(newBlock);
						}
					}
				}
				
				if (legalMovePossible)	//no neighbors were walls or out of bounds, must be ok
				{
					moveResult.moveHappened = true;
					
					if (justCheckIfPossible)
					{
						if (priorityBlock != null)
						{
							priorityBlock.mergePriority = false;
						}
						
						return moveResult;
					}

					// Two passes are needed: all old points are removed and each block moved
					// first, then the new points are written. Inserting in the first pass would
					// let a later block's removal of its old points erase a point just written for
					// a block pushed into that cell.
					foreach (var immediateNeighbor in immediateNeighbors)
					{
						foreach (Point point in immediateNeighbor.tiles)
						{
							quickLookup.Remove(point);
						}

						immediateNeighbor.moveBlock(direction);
						moveResult.movingBlocks[immediateNeighbor.id] = immediateNeighbor;
					}

					foreach (var immediateNeighbor in immediateNeighbors)
					{
						foreach (Point point in immediateNeighbor.tiles)
						{
							quickLookup.Remove(point);
							quickLookup[point] = immediateNeighbor;
						}
					}
					
					movementPossible = true;
				}
			}
		}
		
		//perform merges
		
		BlockPairList preferredMerges = new BlockPairList(directionComp);
		// Collects every ordered pair where some tile of blockA, stepped once in direction, lands
		// in blockB and the two may merge; the break keeps a pair from being added once per
		// touching tile.
		foreach (TileBlock blockA in blocksToProcess)
		{
			foreach (TileBlock blockB in blocksToProcess)
			{
				foreach (Point point in blockA.tiles)
				{
					Point newPoint = point + direction;
					if (blockA.canBeMerged(blockB) && blockB.contains(newPoint))
					{
						preferredMerges.addPair(blockA, blockB);
						break;
					}
				}
			}
		}
		
		//resort highest to lowest
		preferredMerges.sortPairsReverse(directionComp);
		var specialMergeHappened = false;
		// Pairs are taken in sorted order; once a block has merged it leaves blocksToProcess, so
		// later pairs containing it are skipped and each block merges at most once per move.
		foreach (BlockPairList.BlockPair mergingPair in preferredMerges.pairs)
		{
			if (blocksToProcess.Contains(mergingPair.a) && blocksToProcess.Contains(mergingPair.b))
			{
				moveResult.mergeHappened = true;

				if (justCheckIfPossible)
				{
					if (priorityBlock != null)
					{
						priorityBlock.mergePriority = false;
					}
					
					return moveResult;
				}
				
				TileBlock newBlock = doAMerge(moveResult, direction, mergingPair.a, mergingPair.b);
				blocksToProcess.Remove(mergingPair.a);
				blocksToProcess.Remove(mergingPair.b);

				specialMergeHappened = newBlock.isSpecial();

				mergeHappened = true;
			}
			else if (mergingPair.a.value > 1)
			{
				// A pair skipped because a block in it already merged, with a first block above
				// value 1, sets mergePriorityImportant; specialMergeHappened reflects the most
				// recent merge only.
				moveResult.mergePriorityImportant = true;

				if (specialMergeHappened)
				{
					if ((mergingPair.a.isSpecial() || mergingPair.b.isSpecial()))
					{
						moveResult.mergePrioritySpecialImportant = true;
					}
				}
			}
		}

		// A check that found neither a slide nor a merge ends here without spawning.
		if (justCheckIfPossible)
		{
			if (priorityBlock != null)
			{
				priorityBlock.mergePriority = false;
			}
			return moveResult;
		}

		//spawn new random pair
		//stay in squares: for every two spaces, move two down or right, then move diagonally
		if (movementPossible)
		{
			// New tiles appear only after a slide; a move that only merged spawns nothing. The
			// scan collects every empty cell, empty cells with an empty right or lower neighbour,
			// and empty 2 by 2 patches whose corner has x%2 and y%2 equal to the alignment, 0 in
			// strict mode and 1 in loosey mode.
			var validSpawnPositions = new List<Point>();
			var missingRightHalfSpawn = new List<Point>();
			var missingBottomHalfSpawn = new List<Point>();
			var fullEmptyPatches = new List<Point>();

			for (int x = gridStartX(); x < gridEndX(); x++) {
				for (int y = gridStartY(); y < gridEndY(); y++) {
					if (getObjectAt(x, y) == null) {
						bool hasBottomHalf = false;
						bool hasRightHalf = false;
						
						validSpawnPositions.Add(new Point(x, y));
						if (insideBounds(x+1, y) && getObjectAt(x+1, y) == null) {
							missingRightHalfSpawn.Add(new Point(x, y));
							hasRightHalf = true;
						}
						if (insideBounds(x, y+1) && getObjectAt(x, y+1) == null) {
							missingBottomHalfSpawn.Add(new Point(x, y));
							hasBottomHalf = true;
						}
						int alignment = 0;
						if (growMode == 1)
						{
							alignment = 1;
						}
						if (x%2 == alignment && y%2 == alignment && hasBottomHalf && hasRightHalf && insideBounds(x+1, y+1) && getObjectAt(x+1, y+1) == null) {
							fullEmptyPatches.Add(new Point(x, y));
						}
					}
				}
			}

			List<Point> spawnList = new List<Point>();
			// Strict mode with more than 64 empty cells, a multiple of 4, spawns a whole 2 by 2
			// patch as one block; otherwise more than 32 empty cells, a multiple of 4, spawns a
			// domino; anything else spawns one tile. Example: 36 empty cells in loosey mode gives
			// a domino.
			if ((growMode != 1 && validSpawnPositions.Count > 64 && validSpawnPositions.Count % 4 == 0) && fullEmptyPatches.Count > 0) {
				var chosenPatch = randomFromArray(fullEmptyPatches);
				spawnList.Add(chosenPatch);

				// The two middle tiles are added in an order set by the parity of the empty count
				// divided by 4: 68 empty cells gives 17, odd, so the lower tile comes before the
				// right one, and the block's tiles keep that order.
				if (validSpawnPositions.Count/4 % 2 == 0) {
					spawnList.Add(chosenPatch + new Point(1, 0));
					spawnList.Add(chosenPatch + new Point(0, 1));
				} else {
					spawnList.Add(chosenPatch + new Point(0, 1));
					spawnList.Add(chosenPatch + new Point(1, 0));
				}

				spawnList.Add(chosenPatch + new Point(1, 1));
			} else if (validSpawnPositions.Count > 32 && validSpawnPositions.Count % 4 == 0 && (missingRightHalfSpawn.Count > 0 || missingBottomHalfSpawn.Count > 0)) {
				// A coin flip picks horizontal, falling back to vertical when no horizontal pair
				// exists and the other way round.
				if ((rng.Randi()%2 == 0 || missingBottomHalfSpawn.Count == 0) && missingRightHalfSpawn.Count > 0) {
					var chosenPoint = randomFromArray(missingRightHalfSpawn);
					spawnList.Add(chosenPoint);
					spawnList.Add(chosenPoint + new Point(1, 0));
				} else {
					var chosenPoint = randomFromArray(missingBottomHalfSpawn);
					spawnList.Add(chosenPoint);
					spawnList.Add(chosenPoint + new Point(0, 1));
				}
			} else {
				if (validSpawnPositions.Count > 0) {
					spawnList.Add(randomFromArray(validSpawnPositions));
				}
			}

			if (spawnList.Count > 0) {
				// All chosen cells become one block, so its value follows the tile count: 4 tiles
				// give value 3, 2 tiles value 2.
				spawnAsOneBlock(spawnList, false, false, moveResult);
			}
		}
		
		// Overwrites the flags set earlier in the call with what actually happened.
		moveResult.moveHappened = movementPossible;
		moveResult.mergeHappened = mergeHappened;
		
		// Only a move that slid or merged counts; a blocked move leaves moveCounter and lastMove
		// unchanged and moveData unset.
		if (movementPossible || mergeHappened)
		{
			moveCounter++;
			if (usePriorityPoint)
			{
				lastMove = new BlockMerger.MoveData(direction, priorityPoint);
			}
			else
			{
				lastMove = new BlockMerger.MoveData(direction);
			}
			
			moveResult.moveData = lastMove;
		}
		
		if (priorityBlock != null)
		{
			priorityBlock.mergePriority = false;
		}
		
		return moveResult;
	}
	
	/// <summary>
	/// Replaces two blocks with their merged block in both theBlocks and quickLookup. The merged id
	/// keeps the smaller base id (id modulo 1000), e.g. 7 from 7 and 12, re-encoded with the merged
	/// block's flags. direction is used only to order the pair in the MergeEvent.
	/// </summary>
	public TileBlock doAMerge(MoveResult moveResult, Point direction, TileBlock block1, TileBlock block2)
	{
		TileBlock mergeResult = TileBlock.merge(block1, block2);
		var mergeId = Math.Min(block1.id % 1000, block2.id % 1000);
		
		mergeResult.id = encodeDataInId(mergeId, mergeResult.gold, mergeResult.immovable, mergeResult.frozen, mergeResult.goop);
		theBlocks.Remove(block1);
		theBlocks.Remove(block2);
		
		// don't clean up godot node, since it is moving to the new TileBlock
		block1.freeNodeIfLastOne();
		block2.freeNodeIfLastOne();
		
		theBlocks.Add(mergeResult);
		// Writing every merged tile re-points the cells of both old blocks, so no separate removal
		// is needed.
		foreach (Point point in mergeResult.tiles)
		{
			quickLookup[point] = mergeResult;
		}

		var mergeEvent = new MoveResult.MergeEvent()
		{
			block1 = block1,
			block2 = block2,
			mergeResult = mergeResult
		};

		// A negative result swaps the two blocks in the event record only; the merge itself is
		// unaffected.
		if (block1.dramaticMergePriority(block2, direction) < 0)
		{
			mergeEvent.block1 = block2;
			mergeEvent.block2 = block1;
		}

		moveResult.mergedBlocks.Add(mergeEvent);
		
		return mergeResult;
	}
	
	/// <summary>
	/// Rows go by y, columns by x; empty cells print as 00 and occupied ones as the full encoded
	/// id, so columns need not line up.
	/// </summary>
	public string boardToDebugString()
	{
		StringBuilder debugString = new StringBuilder();
		for (int y = gridStartY(); y < gridEndY(); y++) {
			for (int x = gridStartX(); x < gridEndX(); x++) {
				TileBlock block = getObjectAt(x, y);
				if (block != null) {
					debugString.Append(block.id + ",");
				} else {
					debugString.Append("00,");
				}
			}
			debugString.AppendLine();
		}
		return debugString.ToString();
	}
	
	public void debugPrintQuickLookupBoard()
	{
		GD.Print(boardToDebugString());
	}
	
	/// <summary>
	/// Wrapping past 999 keeps the counter within the three digits that id % 1000 reads back.
	/// </summary>
	private static int incrementId(int id)
	{
		id++;
		if (id > 999) {
			id = 2;	//single digit ids are special (id = 1 is a given to the bottom left corner empty point)
		}
		return id;
	}
	
	/// <summary>
	/// Advances the counter until no block's base id (id % 1000) equals it. After any collision the
	/// whole list is scanned again, because a block earlier in the list may match the new value.
	/// Example: counter 4 with blocks based 5 and 6 yields 7.
	/// </summary>
	private int nextFreeId(bool golden, bool anchor, bool frozen, bool goop)
	{
		idCounter = incrementId(idCounter);
		bool preexistingId;
		do
		{
			preexistingId = false;
			foreach (TileBlock block in theBlocks)
			{
				if (block.id % 1000 == idCounter)
				{
					preexistingId = true;
					idCounter = incrementId(idCounter);
				}
			}
		}
		while (preexistingId);
		
		return encodeDataInId(idCounter, golden, anchor, frozen, goop);
	}
	
	/// <summary>
	/// Adds TileBlock's constant for each set flag to the base id, so the one number carries both
	/// the base id and the flags.
	/// </summary>
	public static int encodeDataInId(int actualId, bool golden, bool anchor, bool frozen, bool goop)
	{
		if (golden)
		{
			actualId += TileBlock.GOLD_ID;
		}
		if (anchor)
		{
			actualId += TileBlock.ANCHOR_ID;
		}
		if (frozen)
		{
			actualId += TileBlock.FROZEN_ID;
		}
		if (goop)
		{
			actualId += TileBlock.GOOP_ID;
		}
		return actualId;
	}
	
	public TileBlock spawnCompositeBlock(int x, int y, int size, bool gold, bool anchor, MoveResult moveResult = null, bool frozen = false, bool goop = false)
	{
		return spawnCompositeBlock(new Point(x, y), size, gold, anchor, moveResult, frozen, goop);
	}
	
	/// <summary>
	/// Size 1 spawns one tile; any size of 2 or more spawns a 2 by 2 block, corner first, then
	/// right, below and diagonal.
	/// </summary>
	public TileBlock spawnCompositeBlock(Point upperLeftCorner, int size, bool gold, bool anchor, MoveResult moveResult = null, bool frozen = false, bool goop = false)
	{
		var blockSpawnPoints = new List<Point>();
		blockSpawnPoints.Add(upperLeftCorner);
		if (size >= 2)
		{
			blockSpawnPoints.Add(upperLeftCorner + new Point(1, 0));
			blockSpawnPoints.Add(upperLeftCorner + new Point(0, 1));
			blockSpawnPoints.Add(upperLeftCorner + new Point(1, 1));
		}
		return spawnAsOneBlock(blockSpawnPoints, gold, anchor, moveResult, frozen, goop);
	}
	
	/// <summary>
	/// Creates one block over all given points, registers it in both collections and, when a
	/// MoveResult is given, lists it as spawned. The points are not checked here; callers choose
	/// empty in-bounds cells.
	/// </summary>
	public TileBlock spawnAsOneBlock(List<Point> spawnPoints, bool gold, bool anchor, MoveResult moveResult = null, bool frozen = false, bool goop = false)
	{
		TileBlock block = createTileWithId(spawnPoints, gold, anchor, frozen, goop);
		block.gold = gold;
		block.immovable = anchor;
		block.frozen = frozen;
		block.goop = goop;
		theBlocks.Add(block);
		foreach (Point point in block.tiles)
		{
			quickLookup[point] = block;
		}

		moveResult?.spawnedTiles.Add(block);

		return block;
	}
	
	/// <summary>
	/// Adds an existing block as it is, without assigning an id.
	/// </summary>
	public void addBlockDebug(TileBlock block)
	{
		theBlocks.Add(block);
		foreach (Point point in block.tiles)
		{
			quickLookup[point] = block;
		}
	}
	
	public TileBlock createTileWithId(Point point, bool gold, bool anchor, bool frozen)
	{
		return createTileWithId(new List<Point>(new [] {point}), gold, anchor, frozen, false);
	}

	/// <summary>
	/// value is the level from the tile count via logValueFromSize and the id comes from nextFreeId
	/// with flags encoded; the flag fields themselves are set by callers such as spawnAsOneBlock.
	/// </summary>
	public TileBlock createTileWithId(List<Point> points, bool gold, bool anchor, bool frozen, bool goop = false)
	{
		var block = new TileBlock(points, null);
		block.id = nextFreeId(gold, anchor, frozen, goop); //encode data in id
		block.value = logValueFromSize(points.Count);
		return block;
	}
	
	//0 is normal turn, 1 is twist, 2 is win
	public int checkTwist(MoveResult moveResult)
	{
		// Only gold and immovable blocks count toward the covered area. Example: strict 4 by 4
		// needs 16 tiles, so 16 gold tiles on that board grow it to 8 by 8 and return 1.
		int tilesNeeded = targetTiles();

		// Starts true and turns false as soon as any non-immovable block exists, so it is true
		// only when every block is immovable or the board is empty.
		bool anyPiecesLeft = true;
		int bigBlockArea = 0;
		foreach (TileBlock block in theBlocks) {
			if (block.gold || block.immovable) {
				bigBlockArea += block.tiles.Count;
			}
			
			if (!block.immovable) {
				anyPiecesLeft = false;
			}
		}
		
		// Tokens for the size just completed are awarded before grow, because currentGrowRewards
		// reads the row for the current gridSize.
		if (bigBlockArea >= tilesNeeded)
		{
			if (!canGrowMore())
			{
				awardTokensForCurrentSize(moveResult);
				moveResult.twistResult = 2;
				return 2;
			}
			else
			{
				awardTokensForCurrentSize(moveResult);
				grow();

				if (anyPiecesLeft && growMode == 0)
				{
					// In strict mode, when only immovable blocks remain, one plain block is added
					// after growing: 2 by 2 once the grid is 16 wide, a single tile before that.
					int growthTileSize = gridSize.x >= 16 ? 2 : 1;
					var spawnPoint = determineValidSpawnPositions(growthTileSize, growthTileSize).popRandomFromList(rng);
					var spawnedTiles = spawnCompositeBlock(spawnPoint, growthTileSize, false, false, moveResult);
					moveResult.spawnedExtraTiles.Add(spawnedTiles);
				}

				moveResult.twistResult = 1;
				return 1;
			}
		}
		else
		{
			moveResult.twistResult = 0;
			return 0;
		}
	}
	
	/// <summary>
	/// Counts tiles, not blocks: a 4-tile special block adds 4.
	/// </summary>
	public int specialTiles()
	{
		int total = 0;
		foreach (TileBlock block in theBlocks)
		{
			if (block.isSpecial())
			{
				total += block.tiles.Count;
			}
		}
		return total;
	}
	
	private void awardTokensForCurrentSize(MoveResult moveResult = null)
	{
		foreach (var kvp in currentGrowRewards())
		{
			gainToolTokens(kvp.Key, kvp.Value);
			if (moveResult != null)
			{
				moveResult.toolTokenChange.Add(kvp.Key, kvp.Value);
			}
		}
	}

	/// <summary>
	/// Reads columns 3, 4 and 5 of the current grow-table row as pickaxe, freeze and link rewards,
	/// leaving out zeros. Example: the strict 8 by 8 row gives one pickaxe and one freeze token.
	/// </summary>
	public Dictionary<Main.Tool, int> currentGrowRewards()
	{
		Dictionary<Main.Tool, int> rewards = new Dictionary<Main.Tool, int>();

		int i = growTableIndex();
		var pickaxeReward = growTableToUse()[i][3];
		var freezeReward = growTableToUse()[i][4];
		var linkReward = growTableToUse()[i][5];

		if (pickaxeReward > 0)
		{
			rewards.Add(Main.Tool.PICKAXE, pickaxeReward);
		}
		if (freezeReward > 0)
		{
			rewards.Add(Main.Tool.FREEZE, freezeReward);
		}
		if (linkReward > 0)
		{
			rewards.Add(Main.Tool.LINK, linkReward);
		}

		return rewards;
	}
	
	/// <summary>
	/// Loosey mode jumps to the next table row and recenters; strict mode doubles both position and
	/// size, which keeps the board centred: (-2,-2) size 4 becomes (-4,-4) size 8. Callers check
	/// canGrowMore first, since loosey mode reads the next row.
	/// </summary>
	private void grow()
	{
		if (growMode == 1)// growMode == loosey
		{
			int index = growTableIndex();
			index++;
			gridSize = new Point(looseySizes[index][0], looseySizes[index][1]);
			gridPos = new Point(-gridSize.x / 2, -gridSize.y / 2);
		}
		else
		{
			gridPos *= 2;
			gridSize *= 2;
		}
	}
	
	/// <summary>
	/// Scale relative to a 4-cell board, by height: 8 rows give 2.0.
	/// </summary>
	public float calcGridScale() {
		return ((float)gridSize.y / (float)DEFAULT_GRID_SIZE);
	}
	
	public bool insideBounds(Point pos) {
		return insideBounds(pos.x, pos.y);
	}
	public bool insideBounds(int x, int y) {
		return x >= gridStartX() && x < gridEndX() && y >= gridStartY() && y < gridEndY();
	}
	
	/// <summary>
	/// Randi modulo the count picks the index; the list must be non-empty, since a count of zero
	/// makes the modulo throw.
	/// </summary>
	public Point randomFromArray(List<Point> points)
	{
		uint random = rng.Randi();
		int index = (int)(random % points.Count);
		return points[index];
	}
	
	/// <summary>
	/// Matches the full encoded id, flags included; returns null if no block has it.
	/// </summary>
	public TileBlock getTileBlockOfId(int id)
	{
		foreach (TileBlock block in theBlocks)
		{
			if (block.id == id)
			{
				return block;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Adds a plain single tile only on an empty in-bounds cell, else returns null; it spends no
	/// token and does not count as a move.
	/// </summary>
	public TileBlock spawnTileAt(Point gridPoint)
	{
		if (!insideBounds(gridPoint))
		{
			return null;
		}
		else if (getObjectAt(gridPoint) == null)
		{
			var block = createTileWithId(gridPoint, false, false, false);
			
			theBlocks.Add(block);
			foreach (Point point in block.tiles)
			{
				quickLookup[point] = block;
			}
			return block;
		}
		return null;
	}
	
	/// <summary>
	/// With dontDeleteSpecialBlocks false any block is removed and no move or token is counted;
	/// with it true only blocks passing canBeDestroyed go, and the action costs a hammer token and
	/// counts as a move.
	/// </summary>
	public MoveResult deleteBlockAt(Point gridPoint, bool dontDeleteSpecialBlocks) {
		MoveResult moveResult = new MoveResult();
		moveResult.moveData = new BlockMerger.MoveData(9, gridPoint);
		TileBlock block = getObjectAt(gridPoint);
		if (block != null && (!dontDeleteSpecialBlocks || block.canBeDestroyed()))
		{
			// The block leaves the list and each of its points leaves quickLookup before the
			// delete event is raised.
			theBlocks.Remove(block);
			foreach (Point point in block.tiles)
			{
				quickLookup.Remove(point);
			}

			deleteBlockEvent?.Invoke(block);
			block.freeNodeIfLastOne();

			if (dontDeleteSpecialBlocks)
			{
				moveCounter++;
				useOneToolToken(Main.Tool.HAMMER);
				lastMove = moveResult.moveData;
			}

			moveResult.hitBlock = block;
			moveResult.actionSuccessful = true;
		}
		return moveResult;
	}
	
	/// <summary>
	/// Freezing replaces the block with a copy whose id gains FROZEN_ID, re-points its tiles and
	/// raises the delete event for the old block. On an empty in-bounds cell a new one-tile frozen
	/// block is made instead. Both cases spend a freeze token; an occupied cell failing canBeFrozen
	/// does nothing.
	/// </summary>
	public MoveResult freezeBlockAt(Point gridPoint) {
		MoveResult moveResult = new MoveResult();
		moveResult.moveData = new BlockMerger.MoveData(10, gridPoint);
		TileBlock block = getObjectAt(gridPoint);
		if (block != null && block.canBeFrozen())
		{
			TileBlock frozenBlock = block.copy();
			frozenBlock.id += TileBlock.FROZEN_ID;
			frozenBlock.frozen = true;
			theBlocks.Remove(block);
			theBlocks.Add(frozenBlock);
			
			foreach (Point point in block.tiles)
			{
				quickLookup[point] = frozenBlock;
			}
			
			deleteBlockEvent?.Invoke(block);
			block.freeNodeIfLastOne();

			moveCounter++;
			useOneToolToken(Main.Tool.FREEZE);
			lastMove = moveResult.moveData;

			moveResult.hitBlock = block;
			moveResult.newBlock = frozenBlock;
			moveResult.actionSuccessful = true;
		}
		else if (block == null && insideBounds(gridPoint))
		{
			List<Point> newBlockPoint = new List<Point>{gridPoint};
			TileBlock newBlock = spawnAsOneBlock(newBlockPoint, false, false, moveResult, true, false);

			moveCounter++;
			useOneToolToken(Main.Tool.FREEZE);
			lastMove = moveResult.moveData;

			moveResult.newBlock = newBlock;
			moveResult.actionSuccessful = true;
		}
		return moveResult;
	}
	
	/// <summary>
	/// Reverses freezeBlockAt by subtracting FROZEN_ID; an id that drops to zero or below throws.
	/// Unlike freezing, no token is spent.
	/// </summary>
	public MoveResult unfreezeBlockAt(Point gridPoint) {
		MoveResult moveResult = new MoveResult();
		moveResult.moveData = new BlockMerger.MoveData(11, gridPoint);
		TileBlock block = getObjectAt(gridPoint);
		if (block != null && block.frozen)
		{
			TileBlock frozenBlock = block.copy();
			frozenBlock.id -= TileBlock.FROZEN_ID;
			if (frozenBlock.id <= 0)
			{
				throw new Exception("Frozen block has wrong id.");
			}
			frozenBlock.frozen = false;
			theBlocks.Remove(block);
			theBlocks.Add(frozenBlock);
			
			foreach (Point point in block.tiles)
			{
				quickLookup[point] = frozenBlock;
			}
			
			deleteBlockEvent?.Invoke(block);
			block.freeNodeIfLastOne();

			moveCounter++;
			lastMove = moveResult.moveData;

			moveResult.hitBlock = block;
			moveResult.newBlock = frozenBlock;
			moveResult.actionSuccessful = true;
		}
		return moveResult;
	}

	/// <summary>
	/// Breaks the block into one-tile blocks that keep frozen and goop but not gold or immovable;
	/// quickLookup needs no removal because each new tile re-points its own cell. Costs a saw
	/// token.
	/// </summary>
	public MoveResult pulverizeBlockAt(Point gridPoint) {
		MoveResult moveResult = new MoveResult();
		moveResult.moveData = new BlockMerger.MoveData(12, gridPoint);
		TileBlock block = getObjectAt(gridPoint);
		if (block != null && block.canBeCut())
		{
			foreach (var point in block.tiles)
			{
				spawnCompositeBlock(point, 1, false, false, moveResult, block.frozen, block.goop);
			}
			
			theBlocks.Remove(block);
			deleteBlockEvent?.Invoke(block);
			block.freeNodeIfLastOne();

			moveCounter++;
			useOneToolToken(Main.Tool.SAW);
			lastMove = moveResult.moveData;

			moveResult.hitBlock = block;
			moveResult.actionSuccessful = true;
		}
		return moveResult;
	}

	/// <summary>
	/// Either merges two existing linkable blocks or turns two distinct empty cells into one
	/// two-tile block. When the two points are not contiguous in the result, they are appended to
	/// connections, which hold consecutive point pairs. The merge direction is LEFT when the first
	/// point lies left of the second, otherwise RIGHT.
	/// </summary>
	public MoveResult linkBlocksAt(Point gridPoint, Point secondPoint)
	{
		MoveResult moveResult = new MoveResult();
		moveResult.moveData = new BlockMerger.MoveData(15, gridPoint, secondPoint);
		
		TileBlock point1Block = getObjectAt(gridPoint);
		TileBlock point2Block = getObjectAt(secondPoint);

		var mergeDirection = gridPoint.x < secondPoint.x ? Point.LEFT : Point.RIGHT;
		if (point1Block != null
		    && point2Block != null
		    && point1Block.canBeTooled(Main.Tool.LINK)
		    && point2Block.canBeTooled(Main.Tool.LINK)
		    && point1Block.canBeMerged(point2Block))
		{
			TileBlock merge = doAMerge(moveResult, mergeDirection, point1Block, point2Block);
			if (!merge.areContiguous(gridPoint, secondPoint))
			{
				merge.connections.Add(gridPoint);
				merge.connections.Add(secondPoint);
			}
			
			moveCounter++;
			useOneToolToken(Main.Tool.LINK);
			lastMove = moveResult.moveData;
			
			moveResult.hitBlock = point1Block;
			moveResult.newBlock = merge;
			moveResult.actionSuccessful = true;
		}
		else if (point1Block == null
		         && point2Block == null
		         && gridPoint != secondPoint
		         && insideBounds(gridPoint)
		         && insideBounds(secondPoint))
		{
			List<Point> newBlock = new List<Point>{gridPoint, secondPoint};
			TileBlock spawned = spawnAsOneBlock(newBlock, false, false, moveResult, false, false);
			if (!spawned.areContiguous(gridPoint, secondPoint))
			{
				spawned.connections.Add(gridPoint);
				spawned.connections.Add(secondPoint);
			}

			moveCounter++;
			useOneToolToken(Main.Tool.LINK);
			lastMove = moveResult.moveData;

			moveResult.newBlock = spawned;
			moveResult.actionSuccessful = true;
		}
		
		return moveResult;
	}
	
	/// <summary>
	/// Same conditions as linkBlocksAt without changing anything, so a pair can be tested before
	/// linkBlocksAt is called.
	/// </summary>
	public bool validLinkPoints(Point a, Point b)
	{
		TileBlock point1Block = getObjectAt(a);
		TileBlock point2Block = getObjectAt(b);
		if (point1Block != null
			&& point2Block != null
			&& point1Block.canBeTooled(Main.Tool.LINK)
			&& point2Block.canBeTooled(Main.Tool.LINK)
			&& point1Block.canBeMerged(point2Block))
		{
			return true;
		}
		else if (point1Block == null
			&& point2Block == null
			&& a != b
			&& insideBounds(a)
			&& insideBounds(b))
		{
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Cuts the struck block with createSplits; the struck tile ends up in no piece and is removed
	/// from quickLookup. The first piece keeps the old id, gold and immovable; all pieces keep
	/// frozen and goop. A connection pair survives only in a piece holding both its points.
	/// </summary>
	public MoveResult pickAxeBlockAt(Point gridPoint) {
		MoveResult moveResult = new MoveResult();
		moveResult.oldSpecialTiles = specialTiles();
		moveResult.moveData = new BlockMerger.MoveData(14, gridPoint);
		TileBlock block = getObjectAt(gridPoint);
		if (block != null && block.canBeTooled(Main.Tool.PICKAXE))
		{
			var splitLists = createSplits(block, gridPoint);

			var splitNum = 0;
			foreach (var blockSplit in splitLists)
			{
				var newBlock = spawnAsOneBlock(blockSplit, splitNum == 0 ? block.gold : false, splitNum == 0 ? block.immovable : false, moveResult, block.frozen, block.goop);
				
				if (splitNum == 0)
				{
					newBlock.id = block.id;
				}
				
				for (int i = 0; i < block.connections.Count; i += 2)
				{
					Point p1 = block.connections[i];
					Point p2 = block.connections[i + 1];
					if (blockSplit.Contains(p1) && blockSplit.Contains(p2))
					{
						newBlock.connections.Add(p1);
						newBlock.connections.Add(p2);
					}
				}

				splitNum++;
			}
			
			quickLookup.Remove(gridPoint);
			theBlocks.Remove(block);
			deleteBlockEvent?.Invoke(block);
			block.freeNodeIfLastOne();

			moveCounter++;
			useOneToolToken(Main.Tool.PICKAXE);
			lastMove = moveResult.moveData;

			moveResult.hitBlock = block;
			moveResult.actionSuccessful=true;
		}
		return moveResult;
	}
	
	/// <summary>
	/// Repeatedly halves the index range of tileBlock.tiles, outputting the half without gridPoint
	/// as a piece and keeping the half with it, until one index remains; that last tile is not
	/// output. Example: 8 tiles with gridPoint at index 5 gives pieces 0-3, 6-7 and 4, leaving 5. A
	/// one-tile block gives no pieces.
	/// </summary>
	public static List<List<Point>> createSplits(TileBlock tileBlock, Point gridPoint) {
		var splitPoints = new List<List<Point>>(); 
		var leftCut = 0;
		var rightCut = tileBlock.tiles.Count - 1;
		while (leftCut != rightCut) {
			int index = 0;
			for (int i = leftCut; i <= rightCut; i++) {
				if (tileBlock.tiles[i] == gridPoint) {
					index = i;
					break;
				}
			}
			
			// Midpoint of the range from leftCut to rightCut; the lower half ends just before it.
			int outStart = (rightCut + 1 + leftCut)/2;
			int outEnd = rightCut;
			
			int inStart = leftCut;
			int inEnd = (rightCut + 1 + leftCut)/2 - 1;

			if (index >= (rightCut + 1 + leftCut)/2) {
				outStart = leftCut;
				outEnd = (rightCut + 1 + leftCut)/2 - 1;
			
				inStart = (rightCut + 1 + leftCut)/2;
				inEnd = rightCut;
			}
			
			leftCut = inStart;
			rightCut = inEnd;
			
			//output block
			List<Point> blockSplit = new List<Point>();
			for (int i = outStart; i <= outEnd; i++) {
				blockSplit.Add(tileBlock.tiles[i]);
			}
			splitPoints.Add(blockSplit);
		}

		return splitPoints;
	}

	/// <summary>
	/// Works like freezeBlockAt on an occupied cell, with GOOP_ID and the goop flag; it also tests
	/// canBeFrozen and spends a goop token. Empty cells do nothing.
	/// </summary>
	public MoveResult goopifyBlockAt(Point gridPoint) {
		MoveResult moveResult = new MoveResult();
		moveResult.moveData = new BlockMerger.MoveData(13, gridPoint);
		TileBlock block = getObjectAt(gridPoint);
		if (block != null && block.canBeFrozen())
		{
			TileBlock goopBlock = block.copy();
			goopBlock.id += TileBlock.GOOP_ID;
			goopBlock.goop = true;
			theBlocks.Remove(block);
			theBlocks.Add(goopBlock);
			
			foreach (Point point in block.tiles)
			{
				quickLookup[point] = goopBlock;
			}
			
			deleteBlockEvent?.Invoke(block);
			block.freeNodeIfLastOne();

			moveCounter++;
			useOneToolToken(Main.Tool.GOOP);
			lastMove = moveResult.moveData;

			moveResult.hitBlock = block;
			moveResult.newBlock = goopBlock;
			moveResult.actionSuccessful = true;
		}
		return moveResult;
	}
	
	public int countBlocksOfValue(int valueToCount)
	{
		int count = 0;
		foreach (TileBlock block in theBlocks)
		{
			if (block.value == valueToCount)
			{
				count++;
			}
		}
		return count;
	}
	
	/// <summary>
	/// Returns each corner point with x and y multiples of alignment whose blockSize square lies
	/// fully inside the grid and is empty; with size 1 and alignment 1 every empty cell qualifies.
	/// </summary>
	public List<Point> determineValidSpawnPositions(int blockSize, int alignment) {
		List<Point> result = new List<Point>();

		for (int x = gridStartX(); x < gridEndX(); x++) {
			for (int y = gridStartY(); y < gridEndY(); y++) {
				//alignment
				if (x % alignment == 0 && y % alignment == 0) {
					bool anyNonEmpty = false;
					for (int xOff = 0; xOff < blockSize; xOff++) {
						for (int yOff = 0; yOff < blockSize; yOff++) {
							if (getObjectAt(x+xOff, y+yOff) != null || !insideBounds(x+xOff, y+yOff)) {
								anyNonEmpty = true;
								break;
							}
						}
					}
					if (!anyNonEmpty) {
						result.Add(new Point(x, y));
					}
				}
			}
		}
		return result;
	}
	
	/// <summary>
	/// Copies live state into the Storage fields, so it must run before the object is written, as
	/// doAfterLoad must run after it is read.
	/// </summary>
	public void doBeforeSave()
	{
		rngState = rng.State;
		serializeGridData();
	}
	
	public Saveable doAfterLoad()
	{
		rng.State = rngState;
		deserializeGridData();
		return this;
	}
	
	/// <summary>
	/// Stores each block's own tiles and connections lists, not copies. When no block has
	/// connections the connection list is emptied, and deserializeGridData then gives every block
	/// null connections.
	/// </summary>
	public void serializeGridData()
	{
		blockIdData = new List<int>();
		blockData = new List<List<Point>>();
		blockConnectionData = new List<List<Point>>();
		
		bool anyConnected = false;

		foreach (TileBlock tileBlock in theBlocks)
		{
			blockData.Add(tileBlock.tiles);
			blockConnectionData.Add(tileBlock.connections);

			if (tileBlock.connections.Count > 0)
			{
				anyConnected = true;
			}
			
			blockIdData.Add(tileBlock.id);
		}
		
		if (!anyConnected)
		{
			blockConnectionData.Clear();
		}
	}
	
	/// <summary>
	/// Adds to the current collections, so it expects an empty board; entries with id 0 are
	/// skipped. value is derived from tile count rather than read.
	/// </summary>
	private void deserializeGridData()
	{
		for (int i = 0; i < blockIdData.Count; i++)
		{
			int thisId = blockIdData[i];
			List<Point> thisPos = blockData[i];

			List<Point> connections = null;
			if (blockConnectionData.Count > i)
			{
				connections = blockConnectionData[i];
			}
			
			if (thisId != 0)
			{
				TileBlock block = new TileBlock(thisPos, connections);
				block.id = thisId;
				block.value = logValueFromSize(thisPos.Count); //because if you don't save a block as value:128 in an editor, it's going to be tricky to get highestValue right
				block.setPropertiesFromId();
				theBlocks.Add(block);
				foreach (Point point in block.tiles)
				{
					quickLookup[point] = block;
				}
			}
		}
	}
	
	/// <summary>
	/// Level of a power-of-two size: 1 gives 1, 2 gives 2, 4 gives 3, 16 gives 5. An odd size above
	/// 1 prints an error but still returns a value by integer halving: 3 gives 2.
	/// </summary>
	public static int logValueFromSize(int size) {
		int initSize = size;
		int value = 1;
		while (size > 1) {
			if (size % 2 != 0) {
				GD.PrintErr("ERROR: invalid size: " + initSize);
			}
			size /= 2;
			value++;
		}
		return value;
	}
	
	/// <summary>
	/// Row columns are width, height, tiles needed to grow, then pickaxe, freeze and link rewards.
	/// </summary>
	public int[][] growTableToUse()
	{
		if (growMode == 1)
		{
			return looseySizes;
		}
		return strictSizes;
	}
	
	/// <summary>
	/// Returns the last row whose width and height both fit the current grid, stopping at the first
	/// that does not. Example loosey 4 by 5: rows (2,3) and (4,5) fit, (6,6) does not, so 1. A grid
	/// smaller than row 0 still gets 0.
	/// </summary>
	public int growTableIndex()
	{
		var growTable = growTableToUse();
		
		int returnIndex = 0;
		for (int i = 0; i < growTable.Length; i++)
		{
			if (gridSize.y < growTable[i][1] || gridSize.x < growTable[i][0])
			{
				break;
			}
			returnIndex = i;
		}
		return returnIndex;
	}
	
	/// <summary>
	/// In loosey mode the last two rows need one extra tile per threshold in the list that prestige
	/// has reached: prestige 18 reaches 16, 17 and 18, adding 3; below 16 nothing is added.
	/// </summary>
	public int targetTiles()
	{
		int i = growTableIndex();
		int tilesNeeded = growTableToUse()[i][2];

		// extra points needed starting at even board sizes
		if (growMode == 1 && i >= growTableToUse().Length - 2)
		{
			int[] specialExtraByPrestige = new int[]{16, 17, 18, 19, 20, 21, 22, 23, 32, 33, 34, 35, 64, 65, 128, 129};
			int prestigeIndex = 0;
			for (int p = specialExtraByPrestige.Length-1; p >= 0; p--)
			{
				if (prestige >= specialExtraByPrestige[p])
				{
					prestigeIndex = p + 1;
					break;
				}
			}
			tilesNeeded += prestigeIndex;
		}

		return tilesNeeded;
	}
	
	/// <summary>
	/// False on the last row, which is when checkTwist reports the game finished.
	/// </summary>
	public bool canGrowMore()
	{
		var growTable = growTableToUse();
		return growTableIndex() < growTable.Length - 1;
	}
	
	/// <summary>
	/// Strict boards count 4, 8 and 16 wide as stages 1 to 3 and add 3 per prestige; loosey adds
	/// the row index and 6 per prestige. Example: strict 8 by 8 at prestige 1 is stage 5.
	/// </summary>
	public int stageLevel()
	{
		int stage = 1;
		if (growMode == 1)
		{
			int index = growTableIndex();
			stage += index;
			stage += prestige * looseySizes.Length;
		}
		else
		{
			if (gridSize.x > DEFAULT_GRID_SIZE)
			{
				stage += 1;
			}
			if (gridSize.x > MEDIUM_GRID_SIZE)
			{
				stage += 1;
			}
			stage += prestige * 3;
		}
		
		return stage;
	}

	/// <summary>
	/// Finds the tool's slot in TOOL_LIST, counts a use and removes a token; a tool missing from
	/// the list only prints an error.
	/// </summary>
	private void useOneToolToken(Main.Tool tool)
	{
		for (int i = 0; i < TOOL_LIST.Length; i++)
		{
			if (TOOL_LIST[i] == tool)
			{
				toolsUsed[i]++;
				toolTokens[i]--;
				return;
			}
		}
		GD.PrintErr("Tool hasn't been added to list of available tools yet: " + tool);
	}

	/// <summary>
	/// A tool not in TOOL_LIST is ignored without a message.
	/// </summary>
	private void gainToolTokens(Main.Tool tool, int amount)
	{
		for (int i = 0; i < TOOL_LIST.Length; i++)
		{
			if (TOOL_LIST[i] == tool)
			{
				toolTokens[i] += amount;
				return;
			}
		}
	}

	public bool hasUsedTools()
	{
		var usedTools = 0;
		foreach (var useCount in toolsUsed)
		{
			usedTools += useCount;
		}

		return usedTools > 0;
	}

	public bool hasUsedUndos()
	{
		return undosUsed > 0;
	}

	/// <summary>
	/// Returns 0 for a tool not in TOOL_LIST.
	/// </summary>
	public int unusedToolTokens(Main.Tool tool)
	{
		for (int i = 0; i < GameState.TOOL_LIST.Length; i++)
		{
			if (GameState.TOOL_LIST[i] == tool)
			{
				return toolTokens[i];
			}
		}
		return 0;
	}

	public int unusedTotalToolTokens()
	{
		var remaining = 0;
		foreach (var remainingTokens in toolTokens)
		{
			remaining += remainingTokens;
		}

		return remaining;
	}

	public int totalToolUsages()
	{
		var total = 0;
		foreach (var useCount in toolsUsed)
		{
			total += useCount;
		}

		return total;
	}

	public int toolUsedCount(Main.Tool tool)
	{
		for (int i = 0; i < GameState.TOOL_LIST.Length; i++)
		{
			if (GameState.TOOL_LIST[i] == tool)
			{
				return toolsUsed[i];
			}
		}
		return 0;
	}
	
	//don't use when searching for stuff during the game. This is a deep copy since we do a lot of snapshots for the undo stuff that don't need to be complete.
	public static GameState gameplayDeepCopy(GameState gameStateToCopy, bool copyGodotNodes)
	{
		// Scalars and tool lists are copied; blocks are copied one by one and quickLookup is
		// rebuilt to point at the copies by id, so ids must be unique. A lookup entry whose block
		// id is missing from theBlocks throws. deleteBlockEvent is not copied, so the copy raises
		// no delete callbacks until init is called.
		GameState newState = new GameState();
		newState.idCounter = gameStateToCopy.idCounter;
		newState.moveCounter = gameStateToCopy.moveCounter;
		newState.lastMove = gameStateToCopy.lastMove;
		newState.growMode = gameStateToCopy.growMode;
		newState.gridPos = gameStateToCopy.gridPos;
		newState.gridSize = gameStateToCopy.gridSize;
		newState.prestige = gameStateToCopy.prestige;
		newState.toolsUsed = new List<int>(gameStateToCopy.toolsUsed);
		newState.toolTokens = new List<int>(gameStateToCopy.toolTokens);
		newState.undosUsed = gameStateToCopy.undosUsed;
		
		Dictionary<int, TileBlock> idsToCopy = new Dictionary<int, TileBlock>();
		foreach (TileBlock block in gameStateToCopy.theBlocks)
		{
			TileBlock copy = block.copy(copyGodotNodes);
			idsToCopy[copy.id] = copy;
			newState.theBlocks.Add(copy);
		}
		
		foreach (KeyValuePair<Point, TileBlock> entry in gameStateToCopy.quickLookup)
		{
			TileBlock copiedBlock;
			if (!idsToCopy.TryGetValue(entry.Value.id, out copiedBlock))
			{
				throw new Exception("quickLookup table out of sync");
			}
			newState.quickLookup[entry.Key] = copiedBlock;
		}
		
		// Copying the generator state lets the copy draw the same future spawns as the original.
		newState.rng.State = gameStateToCopy.rng.State;
		
		return newState;
	}
	
	public bool anyFrozen()
	{
		foreach (TileBlock block in theBlocks)
		{
			if (block.frozen)
			{
				return true;
			}
		}
		return false;
	}
}
