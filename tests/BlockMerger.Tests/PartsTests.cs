/*
 * Checks single UI and data parts outside Main. inTree adds each node under the root of a new
 * SceneTree, and the test then drives it with tree.Iteration or direct calls. The tests cover how
 * long DebugDrawer keeps a request, which digit textures and colours ScoreCounter and ScorePopup
 * show, the generic Grid with its callbacks and a storage round trip, and copying saves to
 * external storage.
 */
using System.Collections.Generic;
using BlockMerger;
using Godot;
using Merge;
using Renvelin;
using Xunit;

namespace BlockMerger.Tests
{
    public class PartsTests
    {
        private static T inTree<T>(T node) where T : Node
        {
            var tree = new SceneTree();
            tree.Root.AddChild(node);
            return node;
        }

        [Fact]
        public void DebugDrawerKeepsARequestUntilDrawnAndExpired()
        {
            var drawer = inTree(new DebugDrawer());
            drawer.DrawLine(Vector2.Zero, Vector2.One, Colors.White, 1, 0.05f);
            drawer.DrawCircle(Vector2.Zero, 2, Colors.White, 0);
            var tree = drawer.GetTree();
            tree.Iteration(0.01f);
            // After one 0.01 step both requests are drawn. After the next step the circle, given a
            // lifetime of 0, is gone. After a further 0.05 step the line, whose lifetime was 0.05,
            // is gone too.
            Assert.Equal(2, drawer.drawRequests.Count);
            Assert.True(drawer.drawRequests.TrueForAll(r => r.drawn));
            tree.Iteration(0.01f);
            Assert.Single(drawer.drawRequests);
            tree.Iteration(0.05f);
            Assert.Empty(drawer.drawRequests);
        }

        [Fact]
        public void ScoreCounterShowsEachLevelAndTheHammers()
        {
            var counter = inTree(new ScoreCounter());
            var state = new GameState();
            state.setCenteredGridSize(4);
            // Tool 0 has been used twice; the tool row is expected to show that 2.
            state.toolsUsed.AddRange(new[] { 2, 0, 0 });
            state.toolTokens.AddRange(new[] { 0, 1, 1 });
            state.spawnCompositeBlock(-2, -2, 2, false, false);
            state.spawnCompositeBlock(0, 0, 1, true, false);
            var vector = new ScoreGameList.ScoreVector(state, new bool[3]);
            counter.setScore(vector);

            TextureRect face(int i) => counter.GetNode<TextureRect>("FaceRow/TextureRect" + i);
            TextureRect number(int i) => counter.GetNode<TextureRect>("ScoreRow/TextureRect" + i);
            // Face 3 shows in white and face 4 stays hidden, while score digit 1 is tinted gold.
            Assert.True(face(3).Visible && face(3).Modulate == Colors.White);
            Assert.False(face(4).Visible);
            Assert.Equal(Colors.Gold, number(1).Modulate);
            Assert.Same(ScoreCounter.numTex(1), number(3).Texture);
            Assert.True(counter.GetNode<Control>("ToolRow").Visible);
            Assert.Same(ScoreCounter.numTex(2), counter.GetNode<TextureRect>("ToolRow/TextureRect2").Texture);
        }

        [Fact]
        public void ScorePopupShowsDigitsAndSign()
        {
            var popup = inTree(new ScorePopup());
            TextureRect digit(int i) => popup.GetNode<TextureRect>("ScoreRow/TextureRect" + i);
            // Digits are numbered from the right: for 345, digit 1 shows 5 and digit 3 shows 3,
            // and digit 4 stays hidden.
            popup.showScore(345);
            Assert.True(digit(1).Visible && digit(2).Visible && digit(3).Visible);
            Assert.False(digit(4).Visible);
            Assert.Same(ScoreCounter.numTex(5), digit(1).Texture);
            Assert.Same(ScoreCounter.numTex(3), digit(3).Texture);

            // For 1000, the fourth digit shows 1 and the first digit shows 0.
            popup.showScore(1000);
            Assert.True(digit(4).Visible);
            Assert.Same(ScoreCounter.numTex(1), digit(4).Texture);
            Assert.Same(ScoreCounter.numTex(0), digit(1).Texture);

            popup.showScore(0);
            Assert.True(digit(1).Visible);
            Assert.False(digit(2).Visible);
            // Starting from 0, adding 20 sets the second digit to 2.
            popup.addScore(20);
            Assert.Same(ScoreCounter.numTex(2), digit(2).Texture);

            popup.showSign(-1);
            Assert.True(popup.GetNode<Control>("ScoreRow/MinusRect").Visible);
            Assert.False(popup.GetNode<Control>("ScoreRow/PlusRect").Visible);
            popup.showSign(0);
            Assert.False(popup.GetNode<Control>("ScoreRow/MinusRect").Visible);
        }

        [Fact]
        public void GridKeepsThingsByCellAndSurvivesStorage()
        {
            var grid = new Grid<string>();
            var added = new List<Point>();
            var moved = new List<Point>();
            grid.thingAdded = (thing, p) => added.Add(p);
            grid.thingMoved = (thing, p) => moved.Add(p);

            grid.addObjectAt("a", 1, 2);
            grid.addObjectAt("b", new Vector2(3, 4));
            // Moving "a" onto (3, 4) returns the "b" it displaces, and "b" is then no longer in
            // the grid, so looking it up throws.
            Assert.Equal("b", grid.moveObject(1, 2, 3, 4));
            Assert.Equal("a", grid.getObjectAt(3, 4));
            Assert.Null(grid.getObjectAt(1, 2));
            Assert.Equal(new Point(3, 4), grid.getPositionOfObject("a"));
            Assert.Equal(new List<Point> { new Point(1, 2), new Point(3, 4) }, added);
            // thingAdded fires for both adds; thingMoved fires once, with the destination cell.
            Assert.Equal(new List<Point> { new Point(3, 4) }, moved);
            Assert.Throws<System.Exception>(() => grid.getPositionOfObject("b"));

            // Moving from the empty cell (5, 5) still leaves an entry at (6, 6). That entry
            // survives the save, so once "a" is removed, (6, 6) is the only key.
            grid.moveObject(5, 5, 6, 6);
            Storage.saveToFile("grid", grid);
            var loaded = Storage.loadFromFileRaw<Grid<string>>("grid");
            Assert.Equal("a", loaded.getObjectAt(new Point(3, 4)));
            Assert.Equal("a", loaded.removeObjectAt(3, 4));
            Assert.Equal(new[] { new Point(6, 6) }, loaded.getDict().Keys);

            // A save that can't be written leaves the last one whole.
            var unsaveable = new Grid<Dictionary<int, string>>();
            unsaveable.addObjectAt(new Dictionary<int, string> { { 1, "x" } }, 0, 0);
            // The same file name is reused, so the check reads the earlier grid save.
            Assert.ThrowsAny<System.Exception>(() => Storage.saveToFile("grid", unsaveable));
            Assert.Equal("a", Storage.loadFromFileRaw<Grid<string>>("grid").getObjectAt(3, 4));
        }

        [Fact]
        public void SavesAreCopiedToDownloadsAndReadBack()
        {
            var mails = new MailingList();
            mails.mails.Add("x@y.z");
            Storage.saveToFile("mails-copy", mails);
            // The save is copied out and read back as raw text, which must give the same list.
            Storage.dumpFileIntoUserStorage("mails-copy.save");
            var back = Storage.loadFromStringRaw<MailingList>(Storage.loadFromExternalStorage("mails-copy.save"));
            Assert.Equal(mails.mails, back.mails);

            ConfigSaver.SaveConfig(new ConfigData { totalscore = 77 });
            ConfigSaver.DumpConfig();
            // The dumped config file holds the score as compact JSON.
            Assert.Contains("\"totalscore\":77", Storage.loadFromExternalStorage("blockmerger-config.save"));
        }
    }
}
