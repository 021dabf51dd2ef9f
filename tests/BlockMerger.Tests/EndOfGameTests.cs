/*
 * Plays whole game sessions through a GameHost to check what happens when a run ends: the stuck
 * screen, the score tally, name entry, the leaderboard, the unlock ladder, reset and restart, and
 * the final merge. Each test builds a SaveState by hand, and Game.Start writes it as the autosave
 * in a fresh user folder. The test then sends text commands such as wait, click, key, touch and
 * type, and inspects Main's fields, nodes and the files written by Storage and ConfigSaver. The
 * stuck and showResult helpers are used together: stuck builds a full board, and showResult checks
 * the stuck screen and opens the score reveal. The first reply string of a click says whether the
 * button took it ("clicked: ...") or refused it ("disabled: ...").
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
    public class EndOfGameTests
    {
        /// <summary>A full Standard board of gold blocks: no move is left.</summary>
        private static SaveState stuck(ulong seed = 5)
        {
            // Game.Board centres the grid at (-size.x / 2, -size.y / 2), which is (-1, -1) for a
            // 2x3 grid because C# division truncates. The six gold 1x1 blocks at x -1..0 and y
            // -1..1 therefore cover every cell.
            SaveState gold() => Game.Board(1, new Point(2, 3), (-1, -1, 1, true), (0, -1, 1, true), (-1, 0, 1, true),
                (0, 0, 1, true), (-1, 1, 1, true), (0, 1, 1, true));
            var save = gold();
            // reset only gets the seed here; the next line puts a freshly built full board back as
            // the first state, so whatever reset left in gameStates[0] is replaced.
            save.reset(false, true, seed);
            save.gameStates[0] = gold().current();
            return save;
        }

        /// <summary>
        /// The % prefix finds the node by its unique name, so the label is read wherever it sits in
        /// the HUD.
        /// </summary>
        private static string score(GameHost host) => ((Label)host.Node("%MainScoreCounter")).Text;

        private static void showResult(GameHost host)
        {
            Assert.True(host.Main().stuckScreen.Visible);
            host.Run("wait 1");
            // The click must report "clicked", so the button has to be visible and enabled after
            // the wait.
            Assert.Equal("clicked: HUD/StuckScreen/ShowScoreBtn", host.Run("click HUD/StuckScreen/ShowScoreBtn")[0]);
        }

        [Fact]
        public void AStuckGameIsTalliedNamedAndRanked()
        {
            var save = stuck();
            save.current().undosUsed = 1;
            var host = Game.Start(autosave: save);
            showResult(host);
            // A touch while the result plays is expected to raise the tween to six times speed.
            host.Run("touch 10 10");
            Assert.Equal(6, host.Main().tween.PlaybackSpeed);
            host.Run("wait 2");
            Assert.True(((Control)host.Node("HUD/ScoreStuff/HighScorePokal2")).Visible);
            int tally = new ScoreGameList.ScoreVector(host.State(), host.Main().saveState.skipToolScore).rawScore;
            // The text shown on the score counter must match Main.scoreTally once the tally has
            // finished.
            Assert.Equal(host.Main().scoreTally.ToString(), score(host));
            Assert.True(host.Main().scoreTally > 0);
            Assert.True(host.Main().enterNamePopup.Visible);

            // Typing only spaces must leave the save button disabled, and submitting the field
            // must keep the popup open, so a blank name is never stored.
            host.Run("type %EnterNameTextField   ");
            Assert.Equal("disabled: %EnterNamePanel/%SaveScoreBtn", host.Run("click %EnterNamePanel/%SaveScoreBtn")[0]);
            host.Run("submit %EnterNameTextField");
            Assert.True(host.Main().enterNamePopup.Visible);

            host.Run("type %EnterNameTextField Ada");
            host.Run("click %EnterNamePanel/%SaveScoreBtn");
            host.Run("wait 1");
            Assert.True(host.Main().leaderboardPopup.Visible);
            // The rows are the children of the inner VBoxContainer. Game.Start gave this host an
            // empty user folder, so the new run is the only row.
            var lines = host.Main().leaderboardPopup.GetNode("VBoxContainer/ScrollContainer/VBoxContainer").GetChildren().Cast<ScoreLine>().ToList();
            Assert.Single(lines);
            Assert.Contains(host.Show(), l => l.EndsWith("ScoreLine/NameLabel: Ada"));
            Assert.True(((Control)lines[0].GetNode("Highlight")).Visible);
            // The name reaches the highscore file and the history file, and the config remembers
            // it for the next run.
            Assert.Equal("Ada", Storage.loadFromFileRaw<ScoreGameList>("blockmerger-highscore").gamesPerCategory.Values.First()[0].name);
            Assert.Single(Storage.loadFromFileRaw<ScoreGameList>("blockmerger-history").gamesPerCategory.Values.First());
            Assert.Equal("Ada", host.Main().configData.lastUsedName);
        }

        [Fact]
        public void WithASignatureNoNameIsAskedAndAnEqualRunIsNotStoredTwice()
        {
            // Everything is unlocked, but the run was begun while the tools were still locked.
            void signedAndUnlocked(ConfigData c)
            {
                c.autoFillSignature = true;
                c.lastUsedName = "Bo";
                c.unlockedUndos = 8;
                c.unlockedPickaxe = c.unlockedFreeze = c.unlockedLink = true;
                c.unlockedStrictMode = c.unlockedAnchorMode = c.unlockedMergePriority = true;
            }
            SaveState run()
            {
                var save = stuck();
                // All three entries are true, so none of the tools count towards this run's score,
                // as for a run begun before the unlocks.
                save.skipToolScore = new[] { true, true, true };
                return save;
            }
            int scoreOf(SaveState save) => new ScoreGameList.ScoreVector(save.current(), save.skipToolScore).finalScore;

            var host = Game.Start(signedAndUnlocked, run());
            showResult(host);
            // With autoFillSignature set and a stored name, the name popup never appears, and
            // ui_accept stores the score under the stored name.
            host.Run("wait 3");
            Assert.False(host.Main().enterNamePopup.Visible);
            host.Run("key ui_accept");
            var highscores = Storage.loadFromFileRaw<ScoreGameList>("blockmerger-highscore");
            var first = highscores.gamesPerCategory.Values.First()[0];
            Assert.Equal("Bo", first.name);
            for (int i = 0; i < 2; i++)
            {
                host.Run("wait 2");
                host.Run("key ui_accept");
            }
            host.Run("wait 1");
            // A new game is started and then restarted from the pause menu; the restart records
            // that game as well, so the list ends up with two entries.
            Assert.Equal("clicked: %StartBtn", host.Run("click %StartBtn")[0]);
            host.Run("click %PauseBtn");
            host.Run("click %RestartBtn");
            var both = Storage.loadFromFileRaw<ScoreGameList>("blockmerger-highscore").gamesPerCategory.Values.First();
            Assert.Equal(2, both.Count);
            // The top entry must still score the same as the first stored run.
            Assert.Equal(scoreOf(first), scoreOf(both[0]));

            var again = Game.Start(signedAndUnlocked, run());
            // Game.Start switched to a new user folder, so the one-entry list is written there
            // after Start, and loadHighScore is called so Main reads it again.
            Storage.saveToFile("blockmerger-highscore", highscores);
            again.Main().loadHighScore();
            showResult(again);
            again.Run("wait 3");
            // The same run ending again must not add a second equal entry.
            Assert.Single(Storage.loadFromFileRaw<ScoreGameList>("blockmerger-highscore").gamesPerCategory.Values.First());
        }

        [Fact]
        public void TheScoreFillsTheUnlockLadder()
        {
            // A two-cell block and a four-cell block, both plain with value 1, fill the 2x3 grid.
            var save = Game.Board(1, new Point(2, 3), (new[] { new Point(-1, -1), new Point(0, -1) }, 1, false),
                (new[] { new Point(-1, 0), new Point(0, 0), new Point(-1, 1), new Point(0, 1) }, 1, false));
            var host = Game.Start(c => { c.autoFillSignature = true; c.lastUsedName = "Cy"; }, save);
            showResult(host);
            // The waits and accepts step through the score and leaderboard screens until the
            // unlock popup shows.
            host.Run("wait 6");
            host.Run("key ui_accept");
            host.Run("wait 1");
            host.Run("key ui_accept");
            host.Run("wait 2");
            Assert.True(host.Main().unlockPopup.Visible);
            Assert.Equal("clicked: %UnlockPopup/VBoxContainer/Button", host.Run("click %UnlockPopup/VBoxContainer/Button")[0]);
            Assert.Equal(1, host.Main().configData.unlockedUndos);
            // ConfigDataFile reads the config back from disk, so this checks that the unlock was
            // saved and not only held in memory.
            Assert.Equal(1, new ConfigDataFile().unlockedUndos);
            // Each tutorial close moves the sequence on: UNLOCK_UNDO first, then TUT_UNDOS.
            Assert.Equal(ConfigData.UNLOCK_UNDO, host.Main().tutorialSequence.tutorialIndex);
            host.Run("click " + Close(host));
            Assert.Equal(ConfigData.TUT_UNDOS, host.Main().tutorialSequence.tutorialIndex);
            host.Run("click " + Close(host));
            host.Run("wait 2");

            host.Run("click %UnlockPopup/VBoxContainer/Button");
            Assert.True(host.Main().configData.unlockedPickaxe);
            host.Run("click " + Close(host));
            host.Run("click " + Close(host));
            host.Run("wait 2");
            // After the pickaxe the button reads Continue, and strict mode stays locked, so this
            // score reaches only the first two rungs of the ladder.
            Assert.Equal("Continue", ((Button)host.Node("%UnlockPopup/VBoxContainer/Button")).Text);
            host.Run("click %UnlockPopup/VBoxContainer/Button");
            host.Run("wait 1");
            Assert.False(host.Main().configData.unlockedStrictMode);
            Assert.True(((Control)host.Node("%TitleScreenPanel")).Visible);
            // Going back to the title screen removes the autosave of the finished run.
            Assert.False(Game.Exists("blockmerger-autosave"));
        }

        /// <summary>
        /// Host commands take paths relative to Main, so the "/root/Main/" prefix is stripped from
        /// the tutorial container's absolute path before the close button is appended.
        /// </summary>
        internal static string Close(GameHost host) => host.Main().tutorialContainerNode.GetPathString().Replace("/root/Main/", "") + "/CloseTutorial";

        [Fact]
        public void ResetAndRestartRecordTheResult()
        {
            // The board is 4x5 with one gold block and one plain block, so moves are still
            // possible. A reset still brings up the death screen, and the second host checks the
            // same for a restart from the pause menu.
            var host = Game.Start(autosave: Game.Board(1, new Point(4, 5), (-2, -2, 1, true), (1, 2, 1, false)));
            host.Run("key ui_reset");
            Assert.True(host.Main().deathScreen.Visible);

            var paused = Game.Start(autosave: Game.Board(1, new Point(4, 5), (-2, -2, 1, true), (1, 2, 1, false)));
            paused.Run("click %PauseBtn");
            paused.Run("click %RestartBtn");
            Assert.True(paused.Main().deathScreen.Visible);
        }

        [Fact]
        public void TheFinalMergeGoesOnAtTheNextPrestige()
        {
            var host = Game.Start(autosave: FinalMerge.Board());
            host.Run("key ui_up");
            host.Run("wait 2");
            // After the up key the game waits in a cinematic for a press; a touch and release at
            // one screen point ends the wait.
            Assert.True(host.Main().cinematic && host.Main().waitForPress);
            host.Run("touch 540 960");
            host.Run("release 540 960");
            host.Run("wait 6");
            Assert.False(host.Main().cinematic);
            // Prestige rises to 1 both in memory and in the saved autosave, and the grid starts
            // again at its smallest size, 2x3.
            Assert.Equal(1, host.State().prestige);
            Assert.Equal(1, Game.SavedGame().current().prestige);
            Assert.Equal(new Point(2, 3), host.State().gridSize);
        }

        private class ConfigDataFile : ConfigData
        {
            /// <summary>
            /// Loads the config from disk when constructed, so the assertions see what ConfigSaver
            /// wrote.
            /// </summary>
            public ConfigDataFile() { ConfigSaver.LoadConfig(this); }
        }
    }
}
