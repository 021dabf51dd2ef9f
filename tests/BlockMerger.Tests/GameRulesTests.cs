/*
 * Checks the game rules on GameState, SaveState and their helpers directly, with no scene. The
 * tests cover sliding, merging and spawning; walls, anchors and ice; merge priority; board growth;
 * undo; saving, loading and replay; the tools; the leaderboard; and key parsing. board builds an
 * empty centred state with one token and zero uses for each of three tools. newRun builds a seeded
 * SaveState. play mirrors Main's order (copy, move, checkTwist, push), so the history and the undo
 * stack stay in step, and playSome repeats play. Several tests compare boardToDebugString output
 * to prove that two paths end on the same board.
 */
using System;
using System.Collections.Generic;
using BlockMerger;
using Godot;
using Merge;
using Renvelin;
using Xunit;

namespace BlockMerger.Tests
{
    public class GameRulesTests
    {
        private static GameState board(int size, int growMode = 0)
        {
            var state = new GameState();
            state.growMode = growMode;
            // The tool lists are filled by hand because the tool calls and unusedToolTokens index
            // them by tool.
            state.setCenteredGridSize(size);
            state.toolTokens.AddRange(new[] { 1, 1, 1 });
            state.toolsUsed.AddRange(new[] { 0, 0, 0 });
            return state;
        }

        private static SaveState newRun(ulong seed, int growMode = SaveState.GROW_STRICT)
        {
            var save = new SaveState();
            save.growMode = growMode;
            // An empty state is pushed first so that reset has a current state to work from;
            // growMode defaults to GROW_STRICT.
            save.pushNewState(new GameState());
            save.reset(false, true, seed);
            return save;
        }

        /// <summary>Plays as Main does: a copy moves, is checked for growth and is pushed.</summary>
        private static bool play(SaveState save, Point direction)
        {
            // The move runs on a copy, so a rejected move leaves save.current() and the history
            // untouched.
            var next = GameState.gameplayDeepCopy(save.current(), false);
            var result = next.movePlayer(direction, false, default(Point), false);
            if (!result.isValidMove()) return false;
            // The growth check runs before the push, so a grown board is stored as part of the
            // same step.
            next.checkTwist(result);
            save.pushNewState(next);
            return true;
        }

        private static void playSome(SaveState save, int moves)
        {
            int played = 0;
            // The loop cycles through the four directions by i % 4 and stops after the wanted
            // number of valid moves or after moves * 4 attempts, whichever comes first. For
            // example, moves = 6 tries at most 24 directions, so a stuck board cannot loop
            // forever.
            for (int i = 0; played < moves && i < moves * 4; i++)
                if (play(save, Point.DIRS[i % 4])) played++;
        }

        [Fact]
        public void SwipeSlidesMergesAndSpawnsOneBlock()
        {
            var state = board(4);
            // A 4x4 centred board spans -2..1, so these blocks start at the left and right edges
            // of the same row.
            state.spawnCompositeBlock(-2, 0, 1, false, false);
            state.spawnCompositeBlock(1, 0, 1, false, false);

            var result = state.movePlayer(Point.LEFT, false, default(Point), false);

            Assert.True(result.moveHappened && result.mergeHappened);
            var merged = state.getObjectAt(-2, 0);
            Assert.Equal(2, merged.value);
            // The merged block of value 2 covers two cells, so both cells return the same object.
            Assert.Same(merged, state.getObjectAt(-1, 0));
            Assert.Single(result.spawnedTiles);
            // Two blocks remain: the merged one and the single spawn.
            Assert.Equal(2, state.getBlocks().Count);
            Assert.Equal(1, state.moveCounter);
            Assert.Equal(MoveAction.swipeAction(Point.LEFT, false), state.lastMove.action);

            // 48 free cells in rows of gold with no free cell above or below: the spawned pair lies side by side, whatever the random bit.
            for (ulong seed = 1; seed <= 4; seed++)
            {
                // A 10x10 board spans -5..4. Gold rows at y = -5, -3, -1, 1 and 3 fill 50 cells.
                // The two extra blocks in row -4 leave 48 free cells, and no free cell has a free
                // neighbour above or below it.
                var stripes = board(10);
                for (int y = -5; y < 5; y += 2)
                    for (int x = -5; x < 5; x++) stripes.spawnCompositeBlock(x, y, 1, true, false);
                stripes.spawnCompositeBlock(3, -4, 1, true, false);
                stripes.spawnCompositeBlock(4, -4, 1, true, false);
                stripes.rng.Seed = seed;
                // Assert.Single fails unless exactly one spawn happened; that spawn must be two
                // tiles in one row.
                var pair = Assert.Single(stripes.movePlayer(Point.LEFT, false, default(Point), false).spawnedTiles).tiles;
                Assert.Equal(2, pair.Count);
                Assert.Equal(pair[0].y, pair[1].y);
            }
        }

        [Fact]
        public void WallsAnchorsAndIceStopASlide()
        {
            var state = board(4);
            state.spawnCompositeBlock(-2, -2, 1, false, false);
            // A lone block in the top-left corner has nothing to its left, so the swipe is not
            // valid.
            Assert.False(state.movePlayer(Point.LEFT, false, default(Point), true).isValidMove());

            state = board(4);
            state.spawnCompositeBlock(-1, 0, 1, false, true);
            state.spawnCompositeBlock(1, 0, 2 - 1, false, false, null, false);
            state.spawnCompositeBlock(-1, 1, 1, false, false, null, true);
            state.spawnCompositeBlock(1, 1, 1, false, false);
            // Values 2 and 3 differ from the value-1 blocks in column -1, so nothing merges. The
            // right-hand blocks slide to column 0 and stop there, while the anchored and frozen
            // blocks keep their cells.
            state.getObjectAt(1, 0).value = 2;
            state.getObjectAt(1, 1).value = 3;
            state.movePlayer(Point.LEFT, false, default(Point), false);
            Assert.Equal(2, state.getObjectAt(0, 0).value);
            Assert.Equal(3, state.getObjectAt(0, 1).value);
            Assert.True(state.getObjectAt(-1, 0).immovable);
            Assert.True(state.getObjectAt(-1, 1).frozen);
        }

        [Fact]
        public void MergePriorityDecidesWhichPairMerges()
        {
            GameState three()
            {
                var s = board(4);
                s.spawnCompositeBlock(-2, 0, 1, false, false);
                s.spawnCompositeBlock(-1, 0, 1, false, false);
                s.spawnCompositeBlock(0, 0, 1, false, false);
                return s;
            }
            var plain = three();
            plain.movePlayer(Point.LEFT, false, default(Point), false);
            // Without priority, the leftmost pair merges and the block at (0, 0) is left over.
            Assert.Same(plain.getObjectAt(-2, 0), plain.getObjectAt(-1, 0));

            var prioritised = three();
            // With priority at (0, 0), the pair that includes that cell merges instead, so (-2, 0)
            // keeps value 1.
            prioritised.movePlayer(Point.LEFT, true, new Point(0, 0), false);
            Assert.Equal(1, prioritised.getObjectAt(-2, 0).value);
            Assert.Same(prioritised.getObjectAt(-1, 0), prioritised.getObjectAt(0, 0));
            Assert.Equal(MoveAction.swipeAction(Point.LEFT, true), prioritised.lastMove.action);

            var pairs = new BlockPairList(new TileBlockDirectionalComp(Point.LEFT));
            var blocks = three();
            pairs.addPair(blocks.getObjectAt(-2, 0), blocks.getObjectAt(-1, 0));
            pairs.addPair(blocks.getObjectAt(-1, 0), blocks.getObjectAt(-2, 0));
            // The same two blocks added in both orders count as a single pair.
            Assert.Single(pairs.pairs);
        }

        [Fact]
        public void CheckTwistGrowsTheBoardAndAwardsTokens()
        {
            var state = board(4, 1);
            state.gridSize = new Point(2, 3);
            state.gridPos = new Point(-1, -1);
            // A 2x2 gold block on the 2x3 grid at (-1, -1) lets checkTwist grow the grid to 4x5,
            // and the new target is 16 tiles.
            state.spawnCompositeBlock(-1, -1, 2, true, false);
            var result = new MoveResult();

            Assert.Equal(GameState.GROWN, state.checkTwist(result));
            Assert.Equal(new Point(4, 5), state.gridSize);
            Assert.Equal(16, state.targetTiles());

            var tooSmall = board(4, 1);
            tooSmall.gridSize = new Point(2, 3);
            tooSmall.spawnCompositeBlock(0, 0, 1, true, false);
            // A single 1x1 gold block is not enough, so checkTwist reports NOTHING.
            Assert.Equal(GameState.NOTHING, tooSmall.checkTwist(new MoveResult()));
        }

        [Fact]
        public void LargestBoardFinishesInsteadOfGrowing()
        {
            var state = board(16, 0);
            // Sixty-four 2x2 gold blocks (8 by 8) tile the whole 16x16 board. The grid keeps its
            // size, the game finishes, and one LINK token is awarded.
            for (int x = -8; x < 8; x += 2)
                for (int y = -8; y < 8; y += 2)
                    state.spawnCompositeBlock(x, y, 2, true, false);
            var result = new MoveResult();
            Assert.Equal(GameState.GAME_FINISHED, state.checkTwist(result));
            Assert.Equal(16, state.gridSize.x);
            Assert.Equal(1, result.toolTokenChange[Main.Tool.LINK]);
        }

        [Fact]
        public void UndoGoesBackAndSpendsAnUndo()
        {
            // maxAvailableUndos is static, so this setting holds for every SaveState in the test
            // run.
            SaveState.maxAvailableUndos = 8;
            var save = newRun(7);
            string start = save.current().boardToDebugString();
            // Right is tried only if left does not move on this seeded board.
            Assert.True(play(save, Point.LEFT) || play(save, Point.RIGHT));
            Assert.True(save.canUndo());
            int undos = save.availableUndos;

            save.popLatestStateDueToUndo();

            Assert.Equal(start, save.current().boardToDebugString());
            Assert.Empty(save.moveHistory);
            // Undoing drops the move from the history and costs one available undo;
            // preventUndoingBeyondThisPoint then blocks any further undo.
            Assert.Equal(undos - 1, save.availableUndos);
            save.preventUndoingBeyondThisPoint();
            Assert.False(save.canUndo());
        }

        [Fact]
        public void SavedRunLoadsBackWithTheSameBoardAndNextSpawn()
        {
            var save = newRun(12345);
            playSome(save, 6);
            Storage.saveToFile("rules-save", save);

            var loaded = Storage.loadFromFileRaw<SaveState>("rules-save");
            // restoreTransientFields must run after loading and before playing, so the loaded run
            // can take moves.
            loaded.restoreTransientFields();

            Assert.Equal(save.current().boardToDebugString(), loaded.current().boardToDebugString());
            Assert.Equal(save.moveHistory.Count, loaded.moveHistory.Count);
            Assert.Equal(save.moveHistory[2].serialized(), loaded.moveHistory[2].serialized());
            // The first direction that is valid on the original must also be valid on the loaded
            // copy, and both boards must match afterwards, so the next spawn is the same after the
            // load.
            foreach (var dir in Point.DIRS)
            {
                if (play(save, dir))
                {
                    Assert.True(play(loaded, dir));
                    break;
                }
            }
            Assert.Equal(save.current().boardToDebugString(), loaded.current().boardToDebugString());
        }

        [Fact]
        public void ReplayingTheMoveHistoryGivesTheSameBoard()
        {
            var save = newRun(99, SaveState.GROW_LOOSEY);
            playSome(save, 25);

            var replay = newRun(99, SaveState.GROW_LOOSEY);
            // Applying each recorded move to a new run with the same seed and grow mode must
            // rebuild the same board.
            foreach (var move in save.moveHistory)
                replay.applyMoveData(move, true);

            Assert.Equal(save.current().boardToDebugString(), replay.current().boardToDebugString());
        }

        [Fact]
        public void IllegalReplayedMovesThrow()
        {
            var save = new SaveState();
            var state = board(4);
            state.spawnCompositeBlock(-2, 0, 1, false, false);
            save.pushNewState(state);

            // A lone block already at the left edge cannot move left, so a replayed left swipe
            // throws.
            var e = Assert.Throws<Exception>(() => save.applyMoveData(new MoveData(Point.LEFT), true));
            Assert.Contains("illegal move", e.Message);

            // With token 1 emptied, both tool moves built from numeric codes must also throw.
            state.toolTokens[1] = 0;
            Assert.Throws<Exception>(() => save.applyMoveData(new MoveData(10, new Point(0, 0)), false));
            Assert.Throws<Exception>(() => save.applyMoveData(new MoveData(15, new Point(0, 0), new Point(1, 0)), false));
        }

        [Fact]
        public void ToolsSpendTokensAndChangeTheBoard()
        {
            var state = board(4);
            state.spawnCompositeBlock(-2, -2, 2, false, false);
            // Hitting one cell of the 2x2 block removes that cell. The three cells left split into
            // pieces, so the block at (-2, -2) keeps two tiles, and the pickaxe token is spent.
            var pick = state.pickAxeBlockAt(new Point(-1, -1));
            Assert.True(pick.actionSuccessful);
            Assert.Null(state.getObjectAt(-1, -1));
            Assert.Equal(2, state.getObjectAt(-2, -2).tiles.Count);
            Assert.Equal(0, state.unusedToolTokens(Main.Tool.PICKAXE));

            var freeze = state.freezeBlockAt(new Point(1, 1));
            Assert.True(freeze.actionSuccessful && state.getObjectAt(1, 1).frozen);
            Assert.True(state.unfreezeBlockAt(new Point(1, 1)).actionSuccessful);
            Assert.False(state.getObjectAt(1, 1).frozen);

            var link = state.linkBlocksAt(new Point(0, 0), new Point(1, -2));
            Assert.True(link.actionSuccessful);
            // The new block's connections keep both points in the order they were given; a point
            // cannot be linked to itself.
            Assert.Equal(new List<Point> { new Point(0, 0), new Point(1, -2) }, link.newBlock.connections);
            Assert.False(state.validLinkPoints(new Point(0, 0), new Point(0, 0)));
        }

        [Fact]
        public void PickaxeSplitsHalveTowardsTheHitTile()
        {
            var block = new TileBlock(new List<Point>
            {
                new Point(0, 0), new Point(1, 0), new Point(2, 0), new Point(3, 0),
                new Point(0, 1), new Point(1, 1), new Point(2, 1), new Point(3, 1)
            });
            // Of the 4x2 block, 7 cells remain after the hit, and they split into pieces of 4, 2
            // and 1. None of the pieces holds the hit tile.
            var splits = GameState.createSplits(block, new Point(1, 1));
            Assert.Equal(new[] { 4, 2, 1 }, splits.ConvertAll(s => s.Count).ToArray());
            Assert.DoesNotContain(splits, s => s.Contains(new Point(1, 1)));
        }

        [Fact]
        public void ConfigSaverKeepsTheConfig()
        {
            var config = new ConfigData
            {
                muted = true, unlockedLink = true, unlockedUndos = 4, totalscore = 1234, lastUsedName = "Ada", growMode = 0
            };
            config.tutorialsPending.Add(ConfigData.TUT_PEEEK);
            config.tutorialsPending.Add(ConfigData.TUT_MERGE);
            ConfigSaver.SaveConfig(config);

            var loaded = new ConfigData();
            Assert.True(ConfigSaver.LoadConfig(loaded));
            Assert.True(loaded.muted && loaded.unlockedLink);
            Assert.Equal(4, loaded.unlockedUndos);
            Assert.Equal(1234, loaded.totalscore);
            Assert.Equal(0, loaded.growMode);
            Assert.Equal("Ada", loaded.lastUsedName);
            // Only TUT_PEEEK comes back; TUT_MERGE, although added, is not present after loading.
            Assert.Equal(new[] { ConfigData.TUT_PEEEK }, loaded.tutorialsPending);
        }

        [Fact]
        public void ScoreListRanksRunsAndKeepsTenPerVariant()
        {
            var list = new ScoreGameList();
            var runs = new List<SaveState>();
            for (int i = 0; i < 12; i++)
            {
                var save = newRun((ulong)(1000 + i));
                var state = board(4);
                // Each run holds one block worth 1 + i % 9, so the values run 1..9 and then 1, 2,
                // 3.
                state.spawnCompositeBlock(-2, -2, 1, false, false).value = 1 + i % 9;
                save.gameStates[0] = state;
                // The first ten runs must find a place; the last two may fail to place once the
                // list is full.
                Assert.True(list.determinePlaceInLeaderboard(save, out int rank, out _, out var board12) || i >= 10);
                list.confirmAddingHighscore(save, board12);
                runs.Add(save);
            }
            var best = list.findListForHighscoreOfCategory(runs[0].getCategory(), null);
            var full = best[new GameVariant(runs[0].getCategory())];
            Assert.Equal(10, full.Count);
            // The list keeps ten runs for the variant, and the run with the value-9 block ranks
            // first.
            Assert.Equal(9, full[0].current().getBlocks()[0].value);

            var again = SaveState.deepCopy(runs[11], 1, false);
            Assert.True(list.determinePlaceInLeaderboard(again, out _, out _, out var withAgain));
            // A deep copy of a stored run still finds a place, but confirmAddingHighscore refuses
            // to add an equal run a second time.
            Assert.False(list.confirmAddingHighscore(again, withAgain));
        }

        [Fact]
        public void StorageRejectsMissingFieldsAndBadKeys()
        {
            // A missing required field and keys in the wrong format all throw rather than load.
            Assert.Throws<Exception>(() => Storage.loadFromStringRaw<MailingList>("{}"));
            var ok = Storage.loadFromStringRaw<MailingList>("{\"mails\":[\"a@b.c\"]}");
            Assert.Equal(new List<string> { "a@b.c" }, ok.mails);
            Assert.Throws<Exception>(() => new GameCategory().fromKey("1x2"));
            Assert.Throws<Exception>(() => new Point().fromKey("1;2"));
            Assert.Throws<Exception>(() => new MoveData().fromKey("5:1,2"));
        }
    }
}
