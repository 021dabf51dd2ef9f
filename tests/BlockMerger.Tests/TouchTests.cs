/*
 * Tests touch input through Main's mobileInput. host.Cell turns a grid cell, with an optional
 * offset that is negative for a leftward drag, into a point for the touch, drag and release
 * commands. A swipe is checked against the same move made by key, with its live preview checked
 * mid-drag. Further tests cover short and taken-back swipes, tap-to-focus merging, breaking ice
 * with two taps, aiming a tool with the finger and the tap that continues the final cinematic.
 * FinalMerge builds the board for that last test.
 */
using System.Linq;
using BlockMerger;
using Godot;
using Host;
using Renvelin;
using Xunit;

namespace BlockMerger.Tests
{
    public class TouchTests
    {
        /// <summary>
        /// Three equal blocks in a row at y 0, plus one more at (1, -2).
        /// </summary>
        private static SaveState row() => Game.Board(1, new Point(4, 5), (-2, 0, 1, false), (-1, 0, 1, false), (0, 0, 1, false), (1, -2, 1, true));

        /// <summary>A block that slides left into its equal and merges.</summary>
        private static SaveState slide() => Game.Board(1, new Point(4, 5), (-2, 0, 1, false), (1, 0, 1, false), (1, -2, 1, true));

        [Fact]
        public void ASwipeIsPreviewedAndMakesTheSameMoveAsTheKey()
        {
            // The same board moved by key, to compare with the swipe's result.
            var byKey = Game.Start(autosave: slide());
            byKey.Run("key ui_left");

            var host = Game.Start(autosave: slide());
            var block = host.State().getObjectAt(1, -2);
            Vector2 start = block.tileNode.Position;
            host.Run("touch " + host.Cell(0, 0));
            host.Run("drag " + host.Cell(0, 0, -30));
            // At 90 units left the direction is locked and the swipe reads 0.75 done. One merge is
            // previewed and the block at (1, -2) has already slid left. The preview and the
            // progress bar show and the target tile glows, but no move is counted yet.
            host.Run("drag " + host.Cell(0, 0, -90));
            var input = host.Main().mobileInput;
            Assert.True(input.directionLockedIn());
            Assert.Equal(0.75f, input.progressOfSwipe(), 3);
            Assert.Single(input.lockedResults.mergedBlocks);
            Assert.True(block.tileNode.Position.x < start.x);
            Assert.True(host.Main().getPreview(0).Modulate.a > 0);
            Assert.Equal(1, host.Main().progressBarExtra.Value);
            Assert.True(host.State().getObjectAt(-2, 0).tileNode.tintNode.Modulate.r > 1);
            Assert.Equal(0, host.State().moveCounter);

            // Releasing commits the move, which must leave the same board as the key did, and
            // unlocks the direction.
            host.Run("release " + host.Cell(0, 0, -90));
            host.Run("wait 1");
            Assert.Equal(byKey.State().boardToDebugString(), host.State().boardToDebugString());
            Assert.False(input.directionLockedIn());
        }

        [Fact]
        public void ShortOrTakenBackSwipesMakeNoMove()
        {
            var host = Game.Start(autosave: row());
            host.Run("touch " + host.Cell(0, 0));
            // 40 units lock the direction, but releasing there makes no move.
            host.Run("drag " + host.Cell(0, 0, -40));
            Assert.True(host.Main().mobileInput.directionLockedIn());
            host.Run("release " + host.Cell(0, 0, -40));

            host.Run("touch " + host.Cell(0, 0));
            host.Run("drag " + host.Cell(0, 0, -100));
            // Dragging back to 5 units drops the lock again.
            host.Run("drag " + host.Cell(0, 0, -5));
            Assert.False(host.Main().mobileInput.directionLockedIn());
            host.Run("release " + host.Cell(0, 0, -5));
            host.Run("wait 0.5");

            Assert.Equal(0, host.State().moveCounter);
            Assert.Equal(row().current().boardToDebugString(), host.State().boardToDebugString());
            // The middle tile ends exactly on its grid position.
            Assert.Equal(0, host.State().getObjectAt(0, 0).tileNode.Position.x - host.Main().gridView.gridToTilePos(new Point(0, 0)).x);
        }

        /// <summary>
        /// Swipes 100 units left, starting from cell (1, 1).
        /// </summary>
        private static void swipeLeft(GameHost host)
        {
            host.Run("touch " + host.Cell(1, 1));
            host.Run("drag " + host.Cell(1, 1, -100));
            host.Run("release " + host.Cell(1, 1, -100));
        }

        [Fact]
        public void ATappedBlockMergesFirst()
        {
            // With merge priority unlocked, a tap on (0, 0) focuses that block and starts its
            // highlight.
            var host = Game.Start(c => c.unlockedMergePriority = true, row());
            host.Run("touch " + host.Cell(0, 0));
            host.Run("release " + host.Cell(0, 0));
            var focused = host.Main().mobileInput.focusedBlock;
            Assert.Same(host.State().getObjectAt(0, 0), focused);
            Assert.True(focused.tileNode.highlightFxNode.Emitting);

            // The tapped block merges with its left neighbour, so (-2, 0) keeps 1 and (-1, 0) gets
            // 2. Without priority the tap focuses nothing, and the leftmost pair merges into (-2,
            // 0).
            swipeLeft(host);
            Assert.Equal(1, host.State().getObjectAt(-2, 0).value);
            Assert.Equal(2, host.State().getObjectAt(-1, 0).value);

            var plain = Game.Start(c => c.unlockedMergePriority = false, row());
            plain.Run("touch " + plain.Cell(0, 0));
            plain.Run("release " + plain.Cell(0, 0));
            Assert.Null(plain.Main().mobileInput.focusedBlock);
            swipeLeft(plain);
            Assert.Equal(2, plain.State().getObjectAt(-2, 0).value);
        }

        [Fact]
        public void TwoTapsBreakTheIceAsAMoveThatUndoTakesBack()
        {
            var save = row();
            save.current().freezeBlockAt(new Point(0, 0));
            var host = Game.Start(c => c.unlockedUndos = 1, save);
            host.Run("touch " + host.Cell(0, 0));
            host.Run("release " + host.Cell(0, 0));
            // The first tap only records the iced block as tapped. The second unfreezes it as an
            // UNFREEZE move, which undo reverts after the animation wait.
            Assert.True(host.State().getObjectAt(0, 0).frozen);
            Assert.Same(host.State().getObjectAt(0, 0), host.Main().tappedBlock);

            host.Run("touch " + host.Cell(0, 0));
            host.Run("release " + host.Cell(0, 0));
            Assert.False(host.State().getObjectAt(0, 0).frozen);
            Assert.Equal(MoveAction.UNFREEZE, host.Main().saveState.moveHistory.Last().action);

            host.Run("wait 1");
            host.Run("key undo");
            Assert.True(host.State().getObjectAt(0, 0).frozen);
        }

        [Fact]
        public void TheFingerAimsATool()
        {
            var host = Game.Start(c => { c.unlockedLink = true; c.unlockedPickaxe = true; }, row());
            Assert.Equal("clicked: HUD/LinkBtn", host.Run("click HUD/LinkBtn")[0]);
            // Touching sets hammeredPoint with no confirm yet; releasing on the second cell sets
            // hammerReleasePoint and shows the confirm.
            host.Run("touch " + host.Cell(-2, 0));
            Assert.Equal(new Point(-2, 0), host.Main().hammeredPoint);
            Assert.False(host.Main().hammerConfirmBtn.Visible);
            host.Run("drag " + host.Cell(0, 0));
            host.Run("release " + host.Cell(0, 0));
            Assert.Equal(new Point(0, 0), host.Main().hammerReleasePoint);
            Assert.True(host.Main().hammerConfirmBtn.Visible);

            // A new touch hides the confirm again.
            host.Run("drag " + host.Cell(1, -2));
            host.Run("touch " + host.Cell(1, -2));
            Assert.False(host.Main().hammerConfirmBtn.Visible);
        }

        [Fact]
        public void ATapContinuesTheFinalCinematic()
        {
            // One up move merges the two halves; after two seconds the game waits for a press, and
            // a touch anywhere clears it.
            var host = Game.Start(autosave: FinalMerge.Board());
            host.Run("key ui_up");
            host.Run("wait 2");
            Assert.True(host.Main().waitForPress);
            host.Run("touch 540 960");
            Assert.False(host.Main().waitForPress);
        }
    }

    internal static class FinalMerge
    {
        /// <summary>The largest Standard board, where one merge of two halves reaches the target.</summary>
        public static SaveState Board()
        {
            // The halves span x from -8 to 7 with eight rows each, y -8 to -1 on top and 0 to 7
            // below, giving 128 cells apiece.
            var top = new System.Collections.Generic.List<Point>();
            var bottom = new System.Collections.Generic.List<Point>();
            for (int x = -8; x < 8; x++)
                for (int y = 0; y < 8; y++)
                {
                    top.Add(new Point(x, y - 8));
                    bottom.Add(new Point(x, y));
                }
            return Game.Board(1, new Point(16, 17), (top.ToArray(), 1, true), (bottom.ToArray(), 1, false));
        }
    }
}
