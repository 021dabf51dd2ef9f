/*
 * Exercises the pickaxe, freeze and link tools on one four-block 4-by-5 board, with all three
 * tools and four undos unlocked. A tool is used by clicking its HUD button and touching and
 * releasing a cell, or dragging to a second cell for link. The test then clicks the shared
 * HammerConfirmBtn and waits out the animation. The tests check the board, the token labels, the
 * saved move and the buttons, plus undo, cancelling, empty tokens and locked tools.
 */
using System.Linq;
using BlockMerger;
using Godot;
using Host;
using Merge;
using Renvelin;
using Xunit;

namespace BlockMerger.Tests
{
    public class ToolTests
    {
        private static SaveState board() =>
            Game.Board(1, new Point(4, 5), (-2, -2, 2, false), (1, 1, 1, false), (1, -2, 1, false), (-2, 2, 1, true));

        private static GameHost start() => Game.Start(c =>
        {
            c.unlockedPickaxe = true;
            c.unlockedFreeze = true;
            c.unlockedLink = true;
            c.unlockedUndos = 4;
        }, board());

        /// <summary>
        /// The text of the %ToolLabel counter with the given number, which reads "0" once its token
        /// is spent.
        /// </summary>
        private static string label(GameHost host, int tool) => ((RichTextLabel)host.Node("%ToolLabel" + tool)).Text;

        [Fact]
        public void PickaxeSplitsABlockAndSpendsItsToken()
        {
            var host = start();
            host.Run("click HUD/HammerBtn");
            host.Run("touch " + host.Cell(-1, -1));
            host.Run("release " + host.Cell(-1, -1));
            // Releasing on this block shows the confirm button.
            Assert.True(host.Main().hammerConfirmBtn.Visible);
            host.Run("click HUD/HammerConfirmBtn");
            host.Run("wait 3");

            // The hit cell is empty and the block at (-2, -2) is left with two tiles. The label,
            // the config count and the save's tool counter each record one use.
            Assert.Null(host.State().getObjectAt(-1, -1));
            Assert.Equal(2, host.State().getObjectAt(-2, -2).tiles.Count);
            Assert.Equal("0", label(host, 1));
            Assert.Equal(1, host.Main().configData.pickaxesUsed);
            Assert.Equal(1, Game.SavedGame().current().toolsUsed[0]);
            Assert.False(host.Main().wasHammering);
            // The hammer button stays shown but is disabled, and no hammer node is left.
            Assert.True(host.Main().hammerBtn.Visible && host.Main().hammerBtn.Disabled);
            Assert.Null(host.Main().hammerNode);
        }

        [Fact]
        public void FreezeMakesIceThatNeitherMovesNorMerges()
        {
            var host = start();
            host.Run("click HUD/FreezeBtn");
            host.Run("touch " + host.Cell(0, 1));
            host.Run("release " + host.Cell(0, 1));
            host.Run("click HUD/HammerConfirmBtn");
            host.Run("wait 3");
            Assert.True(host.State().getObjectAt(0, 1).frozen);
            Assert.Equal("0", label(host, 2));

            // After a left move the iced block is still frozen, and the block at (1, 1) still has
            // value 1.
            host.Run("key ui_left");
            host.Run("wait 1");
            Assert.True(host.State().getObjectAt(0, 1).frozen);
            Assert.Equal(1, host.State().getObjectAt(1, 1).value);
        }

        [Fact]
        public void LinkMergesTwoEqualBlocksAnywhere()
        {
            var host = start();
            host.Run("click HUD/LinkBtn");
            host.Run("touch " + host.Cell(1, 1));
            host.Run("drag " + host.Cell(1, -2));
            host.Run("release " + host.Cell(1, -2));
            host.Run("click HUD/HammerConfirmBtn");
            host.Run("wait 3");
            // One object with value 2 now fills both touched cells, and the last saved move is a
            // LINK.
            var linked = host.State().getObjectAt(1, 1);
            Assert.Equal(2, linked.value);
            Assert.Same(linked, host.State().getObjectAt(1, -2));
            Assert.Equal(MoveAction.LINK, Game.SavedGame().moveHistory.Last().action);
        }

        [Fact]
        public void UndoTakesAToolMoveBackWithItsToken()
        {
            var host = start();
            string before = host.State().boardToDebugString();
            host.Run("click HUD/FreezeBtn");
            host.Run("touch " + host.Cell(1, 1));
            host.Run("release " + host.Cell(1, 1));
            host.Run("click HUD/HammerConfirmBtn");
            host.Run("wait 3");
            // Undo brings back the board, the freeze token and the enabled button.
            host.Run("click HUD/UndoBtn");
            Assert.Equal(before, host.State().boardToDebugString());
            Assert.Equal("1", label(host, 2));
            Assert.False(host.Main().freezeBtn.Disabled);
        }

        [Fact]
        public void ToolButtonsCancelRefuseAndHide()
        {
            var host = start();
            host.Run("click HUD/HammerBtn");
            // Released on (-2, 2), the pickaxe offers no confirm. Clicking the pickaxe again
            // cancels the tool without changing the board.
            host.Run("touch " + host.Cell(-2, 2));
            host.Run("release " + host.Cell(-2, 2));
            Assert.False(host.Main().hammerConfirmBtn.Visible);
            host.Run("click HUD/HammerBtn");
            Assert.Equal(Main.Tool.NONE, host.Main().toolTime);
            Assert.Equal(board().current().boardToDebugString(), host.State().boardToDebugString());

            // Tokens changed directly in the state need updateToolBtnVisibility before the button
            // reflects them.
            host.State().toolTokens[2] = 0;
            host.Main().updateToolBtnVisibility();
            Assert.Equal("disabled: HUD/LinkBtn", host.Run("click HUD/LinkBtn")[0]);

            // Without the unlocks the freeze button is hidden.
            var locked = Game.Start(autosave: board());
            Assert.Equal("not visible: HUD/FreezeBtn", locked.Run("click HUD/FreezeBtn")[0]);
        }

        [Fact]
        public void AStuckBoardWithIceAsksToFreeIt()
        {
            // A full 2-by-3 board with one block iced. It counts as stuck, yet Main leaves the
            // stuck screen hidden and sets promptToCleanupFrozenBlocks instead.
            var save = Game.Board(1, new Point(2, 3), (-1, -1, 1, true), (0, -1, 1, true), (-1, 0, 1, false), (0, 0, 1, true), (-1, 1, 1, true), (0, 1, 1, true));
            save.current().freezeBlockAt(new Point(-1, 0));
            var host = Game.Start(autosave: save);
            Assert.True(Main.isStuck(host.State()));
            Assert.False(host.Main().stuckScreen.Visible);
            Assert.True((bool)host.Main().Get("promptToCleanupFrozenBlocks"));
        }
    }
}
