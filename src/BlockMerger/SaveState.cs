/*
 * Holds one run of the game as a list of board snapshots plus its start parameters, seed, status
 * and move log, and drives undo and replay over them. pushNewState appends a snapshot and its
 * move, popLatestStateDueToUndo and forceUndoAll take them back off, and current() reads the last
 * snapshot, so most calls need at least one state to exist. applyMoveData runs a logged move
 * against the current snapshot, and deepCopy with copyStartParameters clones a run. The save hooks
 * trim history before saving and recreate the tool-skip flags after loading when they are missing.
 */
using Godot;
using System;
using System.Collections.Generic;
using Renvelin;

namespace BlockMerger {
	public class SaveState : Saveable {
		[Storage(Optional = true)]
		public string name = null;
		/// <summary>
		/// Upper bound on the snapshots kept when saving; doBeforeSave trims to it.
		/// </summary>
		public static readonly int MAX_UNDO_STATES_KEPT = 20;
		/// <summary>
		/// Static, so one cap is shared by every run; new instances start with this many undos, and
		/// pushNewState never raises the counter above it.
		/// </summary>
		public static int maxAvailableUndos = 8;

		[Storage(Optional = true, DefaultValue = CURRENT_LOGIC_VERSION)]
		public int version = CURRENT_LOGIC_VERSION;

		[Storage(Optional = true, DefaultValue = 0)]
		public ulong startTime = 0; // unix time

		[Storage(Optional = true, DefaultValue = 0)]
		public ulong endTime = 0; // unix time

		[Storage(Optional = true, DefaultValue = null)]
		public string flavour = null;

		[Storage(Optional = true, DefaultValue = 0)]
		public int status = STATUS_PLAYING;
		public const int STATUS_PLAYING = 0;
		public const int STATUS_SCORED = 2;
		public const int STATUS_SCORE_SAVED = 3;
		public const int STATUS_SCORE_SAVED_AND_SUBMITTED = 4;
		public const int STATUS_SCORE_SAVED_AND_CONFIRMED = 5;
		public const int STATUS_SCORE_SAVED_AND_REJECTED = 6;

		[Storage(Optional = true)]
		public bool[] skipToolScore;

		[Storage(Optional = true, DefaultValue = 0)]
		public int startSizeBonus = 0;
		
		[Storage(Optional = true, DefaultValue = 0)]
		public int startAnchor = 0;

		[Storage(Optional = true, DefaultValue = 0)]
		public int growMode = GROW_STRICT;
		public const int GROW_STRICT = 0;
		public const int GROW_LOOSEY = 1;

		[Storage(Optional = true, DefaultValue = 0)]
		public int startGold = 0;

		[Storage(Optional = true, DefaultValue = 0)]
		public int startModifier = 0;

		public const int REGULAR_START = 0;
		public const int TUTORIAL_START = 1;
		public const int DEMO_SKIP_START = 2; // a mix of tutorial + tool start but different per tool.

		/// <summary>
		/// Private; it is set by reset or copied by copyStartParameters, and the leaderboard
		/// equality check compares it through getRngSeed.
		/// </summary>
		[Storage]
		private ulong rngSeed = 0;
		
		[Storage]
		public List<GameState> gameStates = new List<GameState>();

		[Storage]
		public int availableUndos = maxAvailableUndos;

		[Storage(LegacyName="moves")]
		public List<MoveData> moveHistory = new List<MoveData>();

		/// <summary>
		/// Reseeds the shared meta generator on every construction and sizes the skip flags to one
		/// per tool.
		/// </summary>
		public SaveState() {
			metaRng.Randomize();
			skipToolScore = new bool[GameState.TOOL_LIST.Length];
		}

		/// <summary>
		/// The newest snapshot is the live board; an empty list throws rather than returning null.
		/// </summary>
		public GameState current() {
			if(gameStates.Count <= 0) {
				throw new Exception("Can't retrieve current state, empty game history");
			}
			return gameStates[gameStates.Count - 1];
		}

		/// <summary>
		/// Copies the run's grow mode into the snapshot before storing it, and logs a move only
		/// when lastMove.action is non-zero. Each push earns one undo back, capped at
		/// maxAvailableUndos: with the cap at 8, a counter of 8 stays 8 and a counter of 5 becomes
		/// 6.
		/// </summary>
		public void pushNewState(GameState gameState) {
			gameState.growMode = growMode;
			gameStates.Add(gameState);
			if(gameState.lastMove.action != 0) {
				moveHistory.Add(gameState.lastMove);
			}
			availableUndos = Math.Min(maxAvailableUndos, availableUndos + 1);
		}

		/// <summary>
		/// Frees the snapshot's nodes before dropping it, then removes the last logged move with it
		/// so the two lists unwind together.
		/// </summary>
		public void popLatestStateDueToUndo() {
			if(gameStates.Count <= 0) {
				throw new Exception("Can't undo, empty game history");
			}
			gameStates[gameStates.Count-1].freeNodesIfLast();
			gameStates.RemoveAt(gameStates.Count-1);
			moveHistory.RemoveAt(moveHistory.Count-1);
			availableUndos--;
		}

		/// <summary>
		/// Zeroing the counter makes canUndo false until later pushes earn undos back.
		/// </summary>
		public void preventUndoingBeyondThisPoint() {
			availableUndos = 0;
		}

		public bool validState() {
			return gameStates.Count > 0;
		}

		/// <summary>
		/// Two states are needed because the oldest snapshot is never undone away; the counter must
		/// also be positive.
		/// </summary>
		public bool canUndo() {
			return gameStates.Count > 1 && availableUndos > 0;
		}

		public void clearHistory() {
			trimHistory(1);
		}

		/// <summary>
		/// Removes from the front, so the oldest snapshots go and the newest statesToKeep remain:
		/// with 25 states and 20 to keep, five are dropped. Passing 0 empties the list, after which
		/// current() throws.
		/// </summary>
		public void trimHistory(int statesToKeep) {
			while(gameStates.Count > statesToKeep){
				var state = gameStates[0];
				state.freeNodesIfLast();
				gameStates.Remove(state);
			}
		}

		/// <summary>
		/// Counts the live board's prestige plus the starting gold, and anchor mode lowers the bar
		/// to one. Example: prestige 1, startGold 0 and startAnchor 1 give true; without the anchor
		/// the same numbers give false.
		/// </summary>
		public bool atLeastTwoSpecialBlocks() {
			int originalCount = current().prestige + startGold;
			return originalCount >= 2 || (originalCount >= 1 && isAnchorMode());
		}

		public bool isAnchorMode() {
			return startAnchor > 0;
		}

		/// <summary>
		/// A prestige reset keeps the seed, move log, status, version and start time and only
		/// resets the live board. Otherwise a fresh seed is drawn unless seededRun supplies one.
		/// current() must exist in both cases.
		/// </summary>
		public void reset(bool prestige, bool seededRun = false, ulong givenSeed = 0) {
			if(!prestige) { // generate a new seed only if not prestige
				rngSeed = seededRun ? givenSeed : generateNewSeed();
				moveHistory.Clear();
				status = STATUS_PLAYING;
				version = CURRENT_LOGIC_VERSION;
				startTime = OS.GetUnixTime();
			}
			current().reset(prestige, this);
		}

		public ulong getRngSeed() {
			return rngSeed;
		}

		public const int CURRENT_LOGIC_VERSION = 0;

		public void doBeforeSave() {
			trimHistory(MAX_UNDO_STATES_KEPT);
		}

		public Saveable doAfterLoad() {
			if(skipToolScore == null) {
				skipToolScore = new bool[GameState.TOOL_LIST.Length];
			}

			return this;
		}

		public void reallyFreeAllGodotNodes() {
			foreach(var gameState in gameStates) {
				gameState.reallyFreeGodotNodes();
			}
		}

		public void freeNodesIfLast() {
			foreach(var gameState in gameStates) {
				gameState.freeNodesIfLast();
			}
		}

		/// <summary>
		/// Shared by all instances and reseeded by each constructor.
		/// </summary>
		static RandomNumberGenerator metaRng = new RandomNumberGenerator();
		public static ulong generateNewSeed() {
			ulong rng1 = metaRng.Randi(); // 32 bit
			ulong rng2 = metaRng.Randi(); // 32 bit
			// Addition binds tighter than XOR, so the time is XORed with rng1 plus rng2 shifted
			// into the upper 32 bits.
			return (OS.GetUnixTime() ^ rng1 + (rng2 << 32));
		}

		/// <summary>
		/// Runs one logged move against the current snapshot and returns its result; it neither
		/// pushes a snapshot nor logs the move. Swipe actions go through movePlayer; action codes
		/// 9, 10 and 11 take the hammer, freeze and unfreeze paths; any other code throws.
		/// </summary>
		public MoveResult applyMoveData(MoveData moveData, bool checkForTwist) {
			GameState gameState = current();
			if(MoveAction.isSwipeAction(moveData.action)) {
				var executedMove = gameState.movePlayer(
					MoveAction.moveDirection(moveData.action), 
					MoveAction.needsPoint(moveData.action), 
					moveData.point,
					false
					);

				// twist only occurs after a new block has been added on the board
				if(checkForTwist){
					executedMove.twistResult = gameState.checkTwist(executedMove);
					// A twist result of 2 triggers a prestige reset of the live board, which keeps
					// the seed and move log, before the validity check.
					if(executedMove.twistResult == 2) {
						reset(true);
					}
				}
				// This check comes after the twist step, so an invalid move can already have run
				// that reset before the exception is thrown.
				if(!executedMove.isValidMove()) {
					throw new Exception($"illegal move ({moveData.serialized()})");
				}
				return executedMove;
			} else if(moveData.action == 9) {
				// The hammer and freeze paths each need a spare token of that tool; without one
				// the move is rejected with an exception.
				if(gameState.unusedToolTokens(Main.Tool.HAMMER) > 0) {
					return gameState.deleteBlockAt(moveData.point, true);
				} else {
					throw new Exception($"Cannot use hammer, no remaining tool token. ({moveData.serialized()})");
				}
			} else if(moveData.action == 10) {
				if(gameState.unusedToolTokens(Main.Tool.FREEZE) > 0) {
					return gameState.freezeBlockAt(moveData.point);
				} else {
					throw new Exception($"Cannot use freeze, no remaining tool token. ({moveData.serialized()})");
				}
			} else if(moveData.action == 11) {
				// whatever, allow this hack :)
				return gameState.unfreezeBlockAt(moveData.point);
			} else {
				throw new Exception($"Unknown move data: {moveData.serialized()}");
			}
		}

		public void saveMoveData(MoveData moveData) {
			moveHistory.Add(moveData);
		}

		/// <summary>
		/// Keeps only the newest gameStatesToKeep states, in their original order; moveHistory is
		/// copied in full regardless, and skipToolScore is copied into an array of its own.
		/// </summary>
		public static SaveState deepCopy(SaveState saveStateToCopy, int gameStatesToKeep, bool copyGodotNodes) {
			// The constructor's fresh skip flags are replaced below by a clone, so the copy never
			// shares that array.
			var newSaveState = new SaveState();
			// GS
			int kept = 0;
			// Walks from the newest state backwards and inserts at the front to keep the order:
			// with 5 states and 2 to keep, indices 3 and 4 are copied as [3, 4].
			for(int i = saveStateToCopy.gameStates.Count - 1 ; i >= 0 ; i--) {
				if(kept >= gameStatesToKeep) break;
				GameState gameState = saveStateToCopy.gameStates[i];
				newSaveState.gameStates.Insert(0, GameState.gameplayDeepCopy(gameState, copyGodotNodes));
				kept++;
			}
			// The undo counter is copied unchanged even when fewer snapshots are kept.
			newSaveState.availableUndos = saveStateToCopy.availableUndos;
			copyStartParameters(newSaveState, saveStateToCopy);
			newSaveState.name = saveStateToCopy.name;
			newSaveState.version = saveStateToCopy.version;
			newSaveState.startTime = saveStateToCopy.startTime;
			newSaveState.endTime = saveStateToCopy.endTime;
			newSaveState.flavour = saveStateToCopy.flavour;
			newSaveState.status = saveStateToCopy.status;
			newSaveState.skipToolScore = (bool[])saveStateToCopy.skipToolScore.Clone();

			// MD
			newSaveState.moveHistory.AddRange(saveStateToCopy.moveHistory);

			return newSaveState;
		}

		/// <summary>
		/// Copies the seed along with the setup fields; name, status and times are not copied here.
		/// </summary>
		public static void copyStartParameters(SaveState saveStateTarget, SaveState saveStateToCopy) {
			saveStateTarget.startSizeBonus = saveStateToCopy.startSizeBonus;
			saveStateTarget.startAnchor = saveStateToCopy.startAnchor;
			saveStateTarget.startGold = saveStateToCopy.startGold;

			saveStateTarget.rngSeed = saveStateToCopy.rngSeed;
			saveStateTarget.growMode = saveStateToCopy.growMode;
			saveStateTarget.startModifier = saveStateToCopy.startModifier;
		}

		/// <summary>
		/// Inverse and stepper counts are fixed at zero, so runs differ in category only by size
		/// bonus, anchors and grow mode.
		/// </summary>
		public GameCategory getCategory() {
			return new GameCategory(){
				sizeBonus = startSizeBonus,
				anchorCount = startAnchor,
				growMode = growMode,
				inverseCount = 0,
				stepperCount = 0
			};
		}

		/// <summary>
		/// Reads each logged move before popping its snapshot and inserts it at the front, so the
		/// result is in play order: 3 snapshots with moves m1 and m2 return [m1, m2] and leave one
		/// state. The counter is zeroed afterwards because each pop decrements it.
		/// </summary>
		public List<MoveData> forceUndoAll() {
			List<MoveData> uncommitedHistory = new List<MoveData>();
			while(gameStates.Count > 1) {
				uncommitedHistory.Insert(0, moveHistory[moveHistory.Count - 1]);
				popLatestStateDueToUndo();
			}
			availableUndos = 0;
			return uncommitedHistory;
		}

		/// <summary>
		/// Reapplies the run's grow mode to every snapshot, as pushNewState does for each new one.
		/// </summary>
		public void restoreTransientFields() {
			foreach(var gameState in gameStates) {
				gameState.growMode = growMode;
			}
		}
	}
}
