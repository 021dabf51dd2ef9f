/*
 * Drives the pause panel of a running game through a GameHost, whose Run takes text commands such
 * as "click %Name", "key", "touch" or "wait". For a click, the first entry of Run's answer says
 * whether it landed ("clicked: ...") or was refused. Each test starts its own game, most from the
 * board() autosave, and opens the panel with %PauseBtn. It then checks the settings toggles, the
 * score list and its filters, the debug and reset buttons, the external links and the replay
 * upload. Effects that only reach the console, such as shell opens and HTTP answers, are caught
 * with printed.
 */
using System;
using System.IO;
using System.Linq;
using BlockMerger;
using BlockMerger.tutorial;
using Godot;
using Host;
using Merge;
using Renvelin;
using Xunit;

namespace BlockMerger.Tests
{
    public class PauseMenuTests
    {
        /// <summary>
        /// An autosave with a 4-by-5 grid and two blocks, so the game resumes straight onto the
        /// board instead of the title screen.
        /// </summary>
        private static SaveState board() => Game.Board(1, new Point(4, 5), (-2, -2, 1, true), (1, 2, 1, false));

        /// <summary>
        /// Runs the action with Console.Out swapped for a StringWriter and returns all it wrote.
        /// The finally puts the old writer back even when the action throws, so a failing assertion
        /// inside cannot leave later tests writing into this buffer.
        /// </summary>
        private static string printed(Action action)
        {
            var old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(old); }
            return writer.ToString();
        }

        [Fact]
        public void PauseShowsTheMenuAndRunsTheGlossaryTutorials()
        {
            var host = Game.Start(autosave: board());
            // A glossary tutorial added under the panel by hand, so its tween shows whether
            // pausing starts and stops the panel's animations.
            var glossary = GD.Load<PackedScene>("res://tutorial/tut_swipe.tscn").Instance<TutBase>();
            host.Node("PausePanel").AddChild(glossary);
            Assert.False(((Control)host.Node("PausePanel")).Visible);

            host.Run("click %PauseBtn");
            Assert.True(((Control)host.Node("PausePanel")).Visible);
            Assert.True(glossary.tween.IsActive());
            // A second click on the same button closes the panel, and the tutorial's tween must
            // stop with it.
            host.Run("click %PauseBtn");
            Assert.False(glossary.tween.IsActive());
        }

        [Fact]
        public void SettingsToggleAndStaySetAfterARestart()
        {
            var host = Game.Start(autosave: board());
            host.Run("click %PauseBtn");
            // Each of the four toggles is clicked once from its starting state: both mute buttons
            // end pressed, while vibration ends unpressed.
            foreach (string button in new[] { "%MuteBtn", "%MuteSfxBtn", "%VibrateBtn", "%FullscreenBtn" })
                Assert.Equal("clicked: " + button, host.Run("click " + button)[0]);
            Assert.True(((BaseButton)host.Node("%MuteBtn")).Pressed);
            Assert.False(((BaseButton)host.Node("%VibrateBtn")).Pressed);
            Assert.True(AudioServer.IsBusMute(AudioServer.GetBusIndex("Music")));
            Assert.True(AudioServer.IsBusMute(AudioServer.GetBusIndex("SFX")));
            Assert.True(OS.WindowFullscreen);

            // Two of the effects are undone by hand, so the new host below must apply the saved
            // settings itself rather than find them still in place.
            AudioServer.SetBusMute(AudioServer.GetBusIndex("Music"), false);
            OS.WindowFullscreen = false;
            // A second host reads the same user folder, so it acts as a restart; two frames give
            // it time to load the config and apply it.
            var again = new GameHost();
            again.Frames(2);
            Assert.True(((BaseButton)again.Node("%MuteBtn")).Pressed && ((BaseButton)again.Node("%FullscreenBtn")).Pressed);
            Assert.True(again.Main().configData.muted && again.Main().configData.sfxMuted && again.Main().configData.fullscreen);
            Assert.False(again.Main().configData.vibrationEnabled);
            Assert.True(AudioServer.IsBusMute(AudioServer.GetBusIndex("Music")) && OS.WindowFullscreen);
            // Toggling back must both unpress the buttons and undo the audio and window effects.
            again.Run("click %PauseBtn");
            again.Run("click %MuteBtn");
            again.Run("click %FullscreenBtn");
            Assert.False(((BaseButton)again.Node("%MuteBtn")).Pressed);
            Assert.False(AudioServer.IsBusMute(AudioServer.GetBusIndex("Music")) || OS.WindowFullscreen);
        }

        [Fact]
        public void TheScoreListShowsTheModesTopScoresWithItsFilters()
        {
            var host = Game.Start(c => { c.unlockedUndos = 1; c.unlockedPickaxe = true; });
            var list = new ScoreGameList();
            // Three games with seeds 10, 11 and 12, undosUsed 0, 1 and 2, and names P0 to P2. Each
            // is first placed and then confirmed, the way a finished game enters the list.
            for (int i = 0; i < 3; i++)
            {
                var save = board();
                save.reset(false, true, (ulong)(10 + i));
                save.current().undosUsed = i;
                save.name = "P" + i;
                list.determinePlaceInLeaderboard(save, out _, out _, out var withIt);
                list.confirmAddingHighscore(save, withIt);
            }
            // The list is written to the highscore file and Main reloads it, so the panel is built
            // from storage.
            Storage.saveToFile("blockmerger-highscore", list);
            host.Main().loadHighScore();
            var summaries = ((Control)host.Node("PausePanel").Get("listOfSummaries")).GetChildren().Cast<Node>().OfType<ScoreSummary>().ToList();
            Assert.Equal(3, summaries.Count);
            // P0 heads the list, printed as " 1. P0", and the empty-list label stays hidden.
            Assert.Equal(" 1. P0", ((Label)summaries[0].GetNode("%NameLabel")).Text);
            Assert.False(((Control)host.Node("%ScoreEmptyLabel")).Visible);

            host.Run("click %PauseBtn");
            // Only P0 used no undo, so the filtered list keeps a single row; the short wait lets
            // the list be rebuilt before it is read.
            Assert.Equal("clicked: %NoUndoFilterBtn", host.Run("click %NoUndoFilterBtn")[0]);
            host.Run("wait 0.1");
            summaries = ((Control)host.Node("PausePanel").Get("listOfSummaries")).GetChildren().Cast<Node>().OfType<ScoreSummary>().ToList();
            Assert.Single(summaries);

            // The global view shows only the work-in-progress notice. The second click returns to
            // the local list before all scores are deleted, after which the empty label shows.
            host.Run("click %LocalGlobalFilterBtn");
            Assert.True(((Control)host.Node("%OnlineScoreWIP")).Visible);
            host.Run("click %LocalGlobalFilterBtn");
            host.Main().deleteAllScores();
            Assert.True(((Control)host.Node("%ScoreEmptyLabel")).Visible);
        }

        [Fact]
        public void DebugUnlockAndResetProgress()
        {
            // Four undos are unlocked so the reset below has something to clear.
            var host = Game.Start(c => c.unlockedUndos = 4, board());
            host.Run("click %PauseBtn");
            host.Run("click %DebugUnlockBtn");
            Assert.True(host.Main().configData.unlockedPickaxe && host.Main().configData.unlockedFreeze && host.Main().configData.unlockedLink);

            // Reset zeroes unlocked undos both in the running config and in a new ConfigData,
            // removes the autosave and brings back the title screen.
            host.Run("click %ResetProgressBtn");
            Assert.Equal(0, host.Main().configData.unlockedUndos);
            Assert.Equal(0, new ConfigData().unlockedUndos);
            Assert.False(Game.Exists("blockmerger-autosave"));
            Assert.True(((Control)host.Node("%TitleScreenPanel")).Visible);
        }

        [Fact]
        public void LinksOpenAndTheRatingLinkIsOfferedOnce()
        {
            var host = Game.Start(autosave: board());
            host.Run("click %PauseBtn");
            host.Run("click %HeartBtn");
            // The entry behind the link button is kept in a private field of Main, read here by
            // reflection.
            var cool = (Cool)typeof(Main).GetField("cool", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(host.Main());
            // The entry must be one of the Android hearts or the rating link, and the button must
            // show that entry's image.
            Assert.Contains(cool, Cool.HEARTS_ANDROID.Append(Cool.RATE_THIS));
            Assert.Same(cool.loadImage(), host.Main().coolButton.TextureNormal);
            Assert.Contains("OS.ShellOpen: " + cool.link, printed(() => host.Run("click %CoolBtn")));

            // The rating link is forced and then liked: the config records the rating, and fifty
            // random draws with true never give the rating link again.
            typeof(Main).GetField("cool", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(host.Main(), Cool.RATE_THIS);
            host.Run("click %LikeBtn");
            Assert.True(host.Main().configData.rated);
            for (int i = 0; i < 50; i++) Assert.NotSame(Cool.RATE_THIS, Cool.getRandomCool(true));

            // The mailing button is checked, like the link button, only through the shell open it
            // prints.
            Assert.Contains("OS.ShellOpen: https://newsletter.example", printed(() => host.Run("click %MailingBtn")));
        }

        [Fact]
        public void TheReplayIsPostedToTheReplayServer()
        {
            var host = Game.Start(autosave: board());
            host.Run("click %PauseBtn");
            // With no server running, the upload fails and reports it on the console.
            Assert.Contains("http request failed", printed(() => host.Run("click %ReplayBtn")));

            // A local replay server, disposed when the block ends. Its answer echoes the game's
            // seed and zero moves, since no move was made.
            using (new ReplayServer.Server())
            {
                string answer = printed(() => host.Run("click %ReplayBtn"));
                Assert.Contains("HTTP CODE: 200", answer);
                Assert.Contains("Response: {\"seed\":\"" + host.Main().saveState.getRngSeed() + "\",\"moves\":0}", answer);
            }
        }
    }
}
