/*
 * Covers a game from launch to quit: the title screen and its locked modes, starting a game,
 * keyboard moves and the autosave after them, and board growth. It also covers undo, resuming a
 * saved or finished game, quicksave and quickload, the quit prompt and a regression-test run. Each
 * test gets a fresh host from Game.Start, given a config callback, an autosave, both or neither;
 * without an autosave the title screen comes first. The first entry returned by Run tells whether
 * a click landed, was refused as disabled, or missed a hidden control.
 */
using System.Linq;
using BlockMerger;
using Godot;
using Host;
using Renvelin;
using Xunit;

namespace BlockMerger.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartShowsTheTitleScreenAndPlaysMusic()
        {
            // No config changes and no save: the first launch.
            var host = Game.Start();
            var shown = host.Show();
            Assert.Contains("TitleScreenPanel/ModeLabel0: STANDARD", shown);
            Assert.Contains("TitleScreenPanel/ModeLabel1: PRECISION (LOCKED)", shown);
            Assert.Equal(1, host.Main().configData.growMode);
            // Some player under sfx, one or two levels down, must be playing.
            Assert.Contains(host.Node("sfx").GetChildren().Cast<Node>().SelectMany(n => n.GetChildren().Cast<Node>().Prepend(n)),
                n => n is AudioStreamPlayer p && p.Playing);

            // A pooled loop started and stopped again and again: stop reaches the player just started, also when the pool wraps.
            var loop = host.Main().soundFx.soundEffectPlayers[SoundFX.PRE_MERGE_LOOP].audioStreamPlayers;
            for (int i = 0; i < 40; i++)
            {
                host.Main().playSound(SoundFX.PRE_MERGE_LOOP);
                host.Main().stopSound(SoundFX.PRE_MERGE_LOOP);
                Assert.DoesNotContain(loop, p => p.Playing);
            }
        }

        [Fact]
        public void TitleScreenStartsAGameOfTheChosenMode()
        {
            var host = Game.Start(c => { c.unlockedStrictMode = true; c.unlockedAnchorMode = true; });
            // Strict and anchor modes are unlocked, so the second mode button and the anchor
            // toggle both accept clicks.
            Assert.Equal("clicked: %ModeBtn1", host.Run("click %ModeBtn1")[0]);
            Assert.Equal(SaveState.GROW_STRICT, host.Main().configData.growMode);
            Assert.Contains("TitleScreenPanel/ChosenModeLabel: Mode: PRECISION", host.Show());
            // The chosen mode's preview sits in the placeholder as exactly one TileNode.
            Assert.Single(host.Node("%PlaceholderForBoard").GetChildren().Cast<Node>(), n => n is TileNode);
            host.Run("click %AnchorToggle");
            Assert.Equal(1, host.Main().configData.anchorCount);

            // Starting writes the chosen mode and anchor count to the autosave, and the Precision
            // board opens at 4 by 4.
            host.Run("click %StartBtn");
            Assert.False(((Control)host.Node("%TitleScreenPanel")).Visible);
            Assert.Equal(new Point(4, 4), host.State().gridSize);
            Assert.Equal(SaveState.GROW_STRICT, Game.SavedGame().growMode);
            Assert.Equal(1, Game.SavedGame().startAnchor);

            // Without the unlocks the same clicks are refused, and the Standard start gives a
            // 2-by-3 grid.
            var locked = Game.Start();
            Assert.Equal("disabled: %ModeBtn1", locked.Run("click %ModeBtn1")[0]);
            Assert.Equal("not visible: %AnchorToggle", locked.Run("click %AnchorToggle")[0]);
            locked.Run("click %StartBtn");
            Assert.Equal(new Point(2, 3), locked.State().gridSize);
        }

        [Fact]
        public void KeysMoveTheBoardAndTheAutosaveFollows()
        {
            var host = Game.Start();
            host.Run("click %StartBtn");
            // Thirty frames let the start settle before Game.ValidKey picks a key that moves this
            // board.
            host.Frames(30);
            string key = Game.ValidKey(host.State());
            int blocks = host.State().getBlocks().Count;

            // One key makes one move. After the one-second wait the tween is done, and the
            // autosave holds exactly that move and the same board.
            host.Run("key " + key);
            Assert.Equal(1, host.State().moveCounter);
            host.Run("wait 1");
            Assert.False(host.Main().tween.IsActive());
            Assert.Single(Game.SavedGame().moveHistory);
            Assert.Equal(host.State().boardToDebugString(), Game.SavedGame().current().boardToDebugString());
            // The block count is only checked not to fall after the move.
            Assert.True(host.State().getBlocks().Count >= blocks);
        }

        [Fact]
        public void AKeyThatMovesNothingChangesNothing()
        {
            // A single block at (-1, -1): left and up move nothing, so no move is counted and no
            // new game state is pushed.
            var host = Game.Start(autosave: Game.Board(1, new Point(2, 3), (-1, -1, 1, true)));
            host.Run("key ui_left");
            host.Run("key ui_up");
            Assert.Equal(0, host.State().moveCounter);
            Assert.Single(host.Main().saveState.gameStates);
        }

        [Fact]
        public void ReachingTheTargetGrowsTheBoard()
        {
            // Two two-cell blocks on the 2-by-3 grid. The progress reads 2/4 before; after ui_up
            // and three seconds of animation, the grid is 4 by 5 and the progress reads 4/16.
            var host = Game.Start(autosave: Game.Board(1, new Point(2, 3),
                (new[] { new Point(-1, -1), new Point(0, -1) }, 1, true),
                (new[] { new Point(-1, 1), new Point(0, 1) }, 1, false)));
            Assert.Equal("2/4", ((Label)host.Node("ProgressScreen/MarginContainer/ProgressBar/Progress/Label")).Text);
            host.Run("key ui_up");
            host.Run("wait 3");
            Assert.Equal(new Point(4, 5), host.State().gridSize);
            Assert.Equal("4/16", ((Label)host.Node("ProgressScreen/MarginContainer/ProgressBar/Progress/Label")).Text);
            Assert.False(host.Main().tween.IsActive());
        }

        [Fact]
        public void UndoByKeyAndButton()
        {
            // Four undos and the same two-block 4-by-5 board used elsewhere.
            var host = Game.Start(c => c.unlockedUndos = 4, Game.Board(1, new Point(4, 5), (-2, -2, 1, true), (1, 2, 1, false)));
            string before = host.State().boardToDebugString();
            // Undo with no move made does nothing and spends nothing.
            host.Run("key undo");
            Assert.Equal(0, host.State().undosUsed);

            host.Run("key ui_left");
            host.Run("wait 1");
            // Read after the move, so the check below sees exactly one undo spent.
            int undos = host.Main().saveState.availableUndos;
            host.Run("key undo");
            Assert.Equal(before, host.State().boardToDebugString());
            Assert.Equal(1, host.State().undosUsed);
            Assert.Equal(undos - 1, host.Main().saveState.availableUndos);

            host.Run("key ui_left");
            host.Run("wait 1");
            // The HUD button undoes the same way, raising undosUsed to 2.
            Assert.Equal("clicked: HUD/UndoBtn", host.Run("click HUD/UndoBtn")[0]);
            Assert.Equal(before, host.State().boardToDebugString());
            Assert.Equal(2, host.State().undosUsed);
        }

        [Fact]
        public void AnAutosavedGameComesBackAndAFinishedOneShowsItsResult()
        {
            var save = Game.Board(1, new Point(4, 5), (-2, -2, 1, true), (1, 2, 1, false));
            var host = Game.Start(autosave: save);
            Assert.Equal(save.current().boardToDebugString(), host.State().boardToDebugString());
            Assert.False(((Control)host.Node("%TitleScreenPanel")).Visible);

            // The same save object is marked as scored, and a restart on it opens the death
            // screen.
            save.status = SaveState.STATUS_SCORED;
            host = Game.Start(autosave: save);
            Assert.True(host.Main().deathScreen.Visible);
        }

        [Fact]
        public void QuicksaveQuickloadAndQuit()
        {
            var host = Game.Start(autosave: Game.Board(1, new Point(4, 5), (-2, -2, 1, true), (1, 2, 1, false)));
            string before = host.State().boardToDebugString();
            // Quicksave writes its own file, and quickload after one move brings the saved board
            // back.
            host.Run("key quicksave");
            Assert.True(Game.Exists("blockmerger-quicksave"));
            host.Run("key ui_left");
            host.Run("wait 1");
            Assert.NotEqual(before, host.State().boardToDebugString());
            host.Run("key quickload");
            Assert.Equal(before, host.State().boardToDebugString());

            // The quit key opens a confirmation: No hides it, while Yes sets Quitting.
            host.Run("key ui_quit");
            Assert.True(host.Main().quitConfirmationPopup.Visible);
            host.Run("click %QuitConfirmPopup/NoQuitBtn");
            Assert.False(host.Main().quitConfirmationPopup.Visible);
            host.Run("key ui_quit");
            host.Run("click %QuitConfirmPopup/YesQuitBtn");
            Assert.True(host.Quitting);
        }

        [Fact]
        public void RegTestPlaysSixHundredFrames()
        {
            // A host built directly in regression-test mode, with no Game.Start setup, must run
            // all 600 frames.
            var host = new GameHost(regTest: true);
            host.Frames(600);
            Assert.Equal(600, host.Tree.FrameCount);
        }
    }
}
