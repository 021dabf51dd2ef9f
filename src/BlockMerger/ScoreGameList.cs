/*
 * Keeps finished runs grouped by game category, ranks them for local leaderboards and keeps a
 * short log of recent runs. ScoreVector turns a run's live board into a score plus tie-break data,
 * and ScoreComparer uses it to sort runs best-first. findListForHighscoreOfCategory merges a
 * candidate into its category's stored runs and splits the sorted result into four variant lists.
 * determinePlaceInLeaderboard reads the candidate's rank from those lists, and
 * confirmAddingHighscore stores it and drops runs that fell out of every top ten. checkIfEqualTo
 * compares two runs board by board to reject duplicates.
 */
using Godot;
using System;
using System.Collections.Generic;

using Renvelin;

namespace BlockMerger {
	public class ScoreGameList : Saveable {
		public const int MAX_GAMES_PER_CATEGORY_OF_LOCAL_LEADERBOARD = 10;
		public const int MAX_HISTORY = 10;

		/// <summary>
		/// Tallies the board in one pass: total score, a count per block value, and separate
		/// tallies for gold and immovable blocks.
		/// </summary>
		public class ScoreVector {
			public int highestValue;
			
			public int highestGoldBlock;
			public int goldCount;

			public int highestAnchorBlock;
			public int anchorCount;

			public int rawScore;
			public int finalScore;
			public int[] toolScores;

			/// <summary>
			/// Keys are block values. The negative keys below store tool usage counts in the same
			/// dictionary, but the per-value loops in Compare only visit keys of 1 and up, so they
			/// never read them.
			/// </summary>
			public Dictionary<int, int> values = new Dictionary<int, int>();
			public Dictionary<int, int> goldValues = new Dictionary<int, int>();
			public Dictionary<int, int> anchorValues = new Dictionary<int, int>();

			public const int TOOLS_INDEX = -1;
			public const int HAMMER_INDEX = -2;
			public const int FREEZES_INDEX = -3;
			public const int LINK_INDEX = -4;

			public const int UNUSED_TOOL_SCORE = 100;

			/// <summary>
			/// ignoreToolScore needs one flag per entry of TOOL_LIST. highestValue starts at 1,
			/// while the gold and anchor highs start at 0.
			/// </summary>
			public ScoreVector(GameState gameState, bool[] ignoreToolScore) {
				highestValue = 1;
				rawScore = 0;
				toolScores = new int[3];
				foreach(var block in gameState.getBlocks()) {
					rawScore += block.score();
					int value = block.value;

					highestValue = Math.Max(value, highestValue);
					if(!values.ContainsKey(value)) {
						values[value] = 1;
					} else {
						values[value] += 1;
					}
					
					if(block.gold) {
						goldCount++;
						highestGoldBlock = Math.Max(value, highestGoldBlock);
						if(!goldValues.ContainsKey(value)) {
							goldValues[value] = 1;
						} else {
							goldValues[value] += 1;
						}
					}
					if(block.immovable) {
						anchorCount++;
						highestAnchorBlock = Math.Max(value, highestAnchorBlock);
						if(!anchorValues.ContainsKey(value)) {
							anchorValues[value] = 1;
						} else {
							anchorValues[value] += 1;
						}
					}
				}
				values[TOOLS_INDEX] = gameState.totalToolUsages();
				values[HAMMER_INDEX] = gameState.toolUsedCount(Main.HAMMER_BUTTON_TOOL);
				values[FREEZES_INDEX] = gameState.toolUsedCount(Main.Tool.FREEZE);
				values[LINK_INDEX] = gameState.toolUsedCount(Main.Tool.LINK);

				// Each tool not skipped adds 100 per unused token: a raw score of 500 with two
				// spare tokens of one tool gives 700.
				finalScore = rawScore;
				for(int i = 0 ; i < GameState.TOOL_LIST.Length ; i++) {
					toolScores[i] = 0;
					if(!ignoreToolScore[i]) {
						this.toolScores[i] = gameState.unusedToolTokens(GameState.TOOL_LIST[i]) * UNUSED_TOOL_SCORE;
					}
					finalScore += toolScores[i];
				}
			}

			public int toolsBonus(int index) {
				return toolScores[index];
			}

			/// <summary>
			/// Orders by final score, then gold count, anchor count, highest gold block, gold
			/// counts per value from the highest gold block down, highest value, counts per value
			/// from the highest down, and finally fewer tool usages. The result is positive when x
			/// ranks above y.
			/// </summary>
			public static int Compare(ScoreVector x, ScoreVector y) {
				int result = x.finalScore.CompareTo(y.finalScore);
				if(result != 0) return result;
				
				// we could jump to comparing highest value if all equal
				// BUT we want PRESTIGE to be important.
				// so we prefer comparing golds first
				result = x.goldCount.CompareTo(y.goldCount);
				if(result != 0) return result;
				
				result = x.anchorCount.CompareTo(y.anchorCount);
				if(result != 0) return result;
				
				// check highest golds, and if those are equal their golds, proceed step by step
				// see loop if unclear, checks equality of the same value and proceeds to the next lowest value on equality
				result = x.highestGoldBlock.CompareTo(y.highestGoldBlock);
				if(result != 0) return result;
				if(result == 0 && x.goldCount > 0) {
					// Starts at the shared highest gold block and walks down, with a missing value
					// read as count 0. Example: both runs top out at gold 8; if x has two gold 8s
					// and y has one, x wins.
					for(var i = x.highestGoldBlock ; i >= 1 ; i--) {
						x.goldValues.TryGetValue(i, out var xCount);
						y.goldValues.TryGetValue(i, out var yCount);

						result = xCount.CompareTo(yCount);
						if(result != 0) return result;
					}
				}

				// A differing highest value decides at once; only equal highs fall through to the
				// per-value walk.
				result = x.highestValue.CompareTo(y.highestValue);
				if(result == 0) {
					for(var i = x.highestValue ; i >= 1 ; i--) {
						x.values.TryGetValue(i, out var xCount);
						y.values.TryGetValue(i, out var yCount);

						result = xCount.CompareTo(yCount);
						if(result != 0) return result;
					}
					// the less tools used before reaching this very point, prioritizes early tool discovery moves.
					// also prioritized swiping (non-tool actions!) at undo-status-quo (no-tools configurations)
					result = -x.values[ScoreVector.TOOLS_INDEX].CompareTo(y.values[ScoreVector.TOOLS_INDEX]);
				}
				return result;
			}
			
		}
		
		/// <summary>
		/// Builds x's vector from y and y's from x, which reverses the order so List.Sort puts the
		/// best run first.
		/// </summary>
		public class ScoreComparer : IComparer<SaveState> {
			public int Compare(SaveState x, SaveState y)
			{
				var xScoreVector = new ScoreVector(y.current(), y.skipToolScore);
				var yScoreVector = new ScoreVector(x.current(), x.skipToolScore);
				return ScoreVector.Compare(xScoreVector, yScoreVector);
			}
		}

		[Storage]
		public Dictionary<GameCategory, List<SaveState>> gamesPerCategory = new Dictionary<GameCategory, List<SaveState>>();

		/// <summary>
		/// Seed and grow mode are not compared here.
		/// </summary>
		public static bool sameStartParameters(SaveState one, SaveState two) {
			if(
				one.startSizeBonus == two.startSizeBonus &&
				one.startAnchor == two.startAnchor &&
				one.startGold == two.startGold &&
				one.startModifier == two.startModifier
				) {
					return true;
				}
			return false;
		}

		/// <summary>
		/// Checks only the size bonus and anchor count against the config.
		/// </summary>
		public static bool sameMode(SaveState one, Merge.ConfigData configData) {
			if(
				one.startSizeBonus == configData.sizeBonus &&
				one.startAnchor == configData.anchorCount
				) {
					return true;
				}
			return false;
		}

		/// <summary>
		/// Returns a new list, so callers can add a candidate and sort without touching the stored
		/// list; an unknown category yields an empty list.
		/// </summary>
		public List<SaveState> findAllOfSameMode(GameCategory gameCategory) {
			var sameParametersGameStates = new List<SaveState>();
			List<SaveState> list;
			if(gamesPerCategory.TryGetValue(gameCategory, out list)) {
				sameParametersGameStates.AddRange(list);
			}
			return sameParametersGameStates;
		}

		/// <summary>
		/// Filters the category's stored runs by the variant's own validity check.
		/// </summary>
		public List<SaveState> findAllOfThisVariant(GameVariant gameVariant) {
			var games = new List<SaveState>();
			List<SaveState> list;
			if(gamesPerCategory.TryGetValue(gameVariant.gameCategory, out list)) {
				foreach(var g in list) {
					if(gameVariant.isValidAssumeSameCategory(g)) {
						games.Add(g);
					}
				}
			}
			return games;
		}

		/// <summary>
		/// The candidate must match the category, or this throws. Each variant list is filled in
		/// the order of the sorted list, so every variant list stays best-first.
		/// </summary>
		public Dictionary<GameVariant, List<SaveState>> findListForHighscoreOfCategory(GameCategory gameCategory, SaveState potential) {
			var gamesPerVariant = new Dictionary<GameVariant, List<SaveState>>();
			var sameParametersGameStates = findAllOfSameMode(gameCategory);
			if(potential != null) {
				// sanity
				if(gameCategory != potential.getCategory()) {
					throw new Exception("SaveState has wrong category");
				}
				sameParametersGameStates.Add(potential);
			}

			var scoreComparer = new ScoreComparer();
			sameParametersGameStates.Sort(scoreComparer);

			var fullList = new GameVariant {
				gameCategory = gameCategory,
				noTool = false,
				noUndo = false
			};
			var noToolList = new GameVariant {
				gameCategory = gameCategory,
				noTool = true,
				noUndo = false
			};
			var noUndoList = new GameVariant {
				gameCategory = gameCategory,
				noTool = false,
				noUndo = true
			};
			var noToolNoUndoList = new GameVariant {
				gameCategory = gameCategory,
				noTool = true,
				noUndo = true
			};
			var fullGames = new List<SaveState>();
			var noToolGames = new List<SaveState>();
			var noUndoGames = new List<SaveState>();
			var noUndoNoToolGames = new List<SaveState>();		
			
			// isValid utilises the category already, we know they are the same.
			for(int i = 0 ; i < sameParametersGameStates.Count ; i++) {
				var itemState = sameParametersGameStates[i];
				if (noToolNoUndoList.isValidAssumeSameCategory(itemState)) { // no tools at all
					noUndoNoToolGames.Add(itemState);

					noUndoGames.Add(itemState);
					noToolGames.Add(itemState);
				} else if (noToolList.isValidAssumeSameCategory(itemState)) { // standard untooled list!
					noToolGames.Add(itemState);
				} else if (noUndoList.isValidAssumeSameCategory(itemState)) { // hit only
					noUndoGames.Add(itemState);
				}
				fullGames.Add(itemState);
			}

			gamesPerVariant.Add(fullList,fullGames);
			gamesPerVariant.Add(noToolList,noToolGames);
			gamesPerVariant.Add(noUndoList, noUndoGames);
			gamesPerVariant.Add(noToolNoUndoList, noUndoNoToolGames);
			return gamesPerVariant;
		}
		
		// returns true if this was a new highscore
		// added: now returns rank, 0 based.
		public bool determinePlaceInLeaderboard(SaveState potentialHighscore, out int rank, out GameVariant variant, out Dictionary<GameVariant, List<SaveState>> leaderboardWithScore) {
			bool newHighscore = false;
			variant = new GameVariant();
			rank = -1;
			leaderboardWithScore = findListForHighscoreOfCategory(potentialHighscore.getCategory(), potentialHighscore);
			foreach(var item in leaderboardWithScore) {
				var index = item.Value.IndexOf(potentialHighscore);
				// if in the 10 best = new highscore. 10 saved games per category.
				if(index >= 0 && index < MAX_GAMES_PER_CATEGORY_OF_LOCAL_LEADERBOARD) {
					variant = item.Key;
					rank = index;
					newHighscore = true;
				}
			}
			return newHighscore;
		}

		// returns false if there was a collision, else true (i.e. added highscore to list!)
		public bool confirmAddingHighscore(SaveState myHighscore,  Dictionary<GameVariant, List<SaveState>> leaderboardWithScore) {
			var noLongers = new List<SaveState>();
			foreach(var item in leaderboardWithScore) {
				// no longer in the top 10, and not already in the same category
				// since this looks through an aggregated list, not a category list, we need to test
				// for equality here
				foreach(var saveState in item.Value) {
					if(!object.ReferenceEquals(saveState, myHighscore) && checkIfEqualTo(myHighscore, saveState)) {
						return false;
					}
				}
				// Runs past position ten in a variant become removal candidates.
				for(int i = MAX_GAMES_PER_CATEGORY_OF_LOCAL_LEADERBOARD ; i < item.Value.Count ; i++) {
					var saveState = item.Value[i];
					noLongers.Add(saveState);
				}
			}

			// and all the same in the same category (but now a different variant)
			foreach(var item in leaderboardWithScore)
			{
				// A run still inside the top ten of any variant is kept.
				for(int i = 0 ; i < Math.Min(item.Value.Count, MAX_GAMES_PER_CATEGORY_OF_LOCAL_LEADERBOARD); i++) {
					noLongers.Remove(item.Value[i]);
				}
			}

			// Status is set to saved and the end time is stamped only on this success path.
			if(!gamesPerCategory.TryGetValue(myHighscore.getCategory(), out var list)) {
				list = new List<SaveState>();
				gamesPerCategory.Add(myHighscore.getCategory(), list);
			}
			myHighscore.status = SaveState.STATUS_SCORE_SAVED;
			myHighscore.endTime = OS.GetUnixTime();
			// The candidate is added before the removals, so a candidate outside every top ten is
			// stored and then dropped again in the same loop.
			list.Add(myHighscore);
			foreach(var removable in noLongers) {
				list.Remove(removable);
			}

			return true;
		}

		/// <summary>
		/// Keeps a rolling log of at most MAX_HISTORY runs per category, oldest first, so the 11th
		/// distinct run evicts the first. A run equal to the latest entry is not added and false is
		/// returned; an empty list always accepts.
		/// </summary>
		public bool addIfNotEqualToLatest(SaveState runThatHappened) {
			var category = runThatHappened.getCategory();
			if(!gamesPerCategory.TryGetValue(category, out var list)) {
				list = new List<SaveState>();
				gamesPerCategory.Add(category, list);
			}
			if(list.Count > 0) {
				if(!checkIfEqualTo(list[list.Count - 1], runThatHappened)) {
					list.Add(runThatHappened);
					if(list.Count > MAX_HISTORY) {
						list.RemoveAt(0);
					}
					return true;
				}
				return false;
			} else {
				list.Add(runThatHappened);
				return true;
			}
		}

		/// <summary>
		/// Runs must share start parameters, seed, total unused tokens, grid size and grid
		/// position. Then every cell within the first run's grid bounds must hold matching objects,
		/// and two empty cells count as equal.
		/// </summary>
		public static bool checkIfEqualTo(SaveState one, SaveState two) {
			// we do not test tool parity since they don't affect board states!
			bool sameParameters = sameStartParameters(one, two);
			bool sameSeed = one.getRngSeed() == two.getRngSeed();
			bool sameUnusedToken = one.current().unusedTotalToolTokens() == two.current().unusedTotalToolTokens();
			if(sameParameters && sameSeed && sameUnusedToken) {
				// check all blocks
				var upper = one.current();
				var lower = two.current();
				if(upper.gridSize == lower.gridSize && upper.gridPos == lower.gridPos) {
					for(int x = upper.gridStartX() ; x < upper.gridEndX() ; x++) {
						for(int y = upper.gridStartY() ; y < upper.gridEndY() ; y++) {
							var upperObj = upper.getObjectAt(x, y);
							var lowerObj = lower.getObjectAt(x, y);

							if(upperObj == null && lowerObj != null || 
							upperObj != null && lowerObj == null ||
							upperObj != null && !upperObj.isEqualTo(lowerObj)) {
								return false;
							}
						}
						
					}
					return true;
				}
			}
			return false;
		}

		public void Clear() {
			gamesPerCategory.Clear();
		}

		public void doBeforeSave() {
		}

		/// <summary>
		/// Null lists are replaced with empty ones. The keys are collected first because assigning
		/// to a dictionary while enumerating it throws.
		/// </summary>
		public Saveable doAfterLoad() {
			// save json limitation -> a list must be initialised, but an empty dict polutes the output with its keys
			var toRemove = new List<GameCategory>();
			foreach(var pair in gamesPerCategory) {
				if(pair.Value == null) {
					toRemove.Add(pair.Key);
				}
			}
			foreach(var key in toRemove) {
				gamesPerCategory[key] = new List<SaveState>();
			}
			return this;
		}
	}
}
