/*
 * Tests tutorial popups: the queue behind the hint button, every tutorial id opening its class and
 * looping, and an unlock popup leading to its tool's tutorial. It also tests a conditional
 * glossary tutorial in the pause panel. Popups are closed through EndOfGameTests.Close, and
 * LoadedTutorials reads back what was stored.
 */
using System;
using System.Collections.Generic;
using BlockMerger;
using BlockMerger.tutorial;
using Godot;
using Host;
using Merge;
using Renvelin;
using Xunit;

namespace BlockMerger.Tests
{
    public class TutorialTests
    {
        [Fact]
        public void TheHintButtonOpensThePendingTutorialsInTurn()
        {
            var host = Game.Start();
            host.Run("click %StartBtn");
            Assert.True(host.Main().hintBtn.Visible);
            // After the start one tutorial is pending, shown as "!"; queuing TUT_PEEEK makes the
            // count 2.
            Assert.Equal("!", host.Main().hintInfoLabel.Text);
            host.Main().enqueueTutorialPopup(ConfigData.TUT_PEEEK, false);
            Assert.Equal("2", host.Main().hintInfoLabel.Text);

            Assert.Equal("clicked: %HintBtn", host.Run("click %HintBtn")[0]);
            Assert.IsType<TutMove>(host.Main().tutorialSequence);
            Assert.True(host.Main().tutorial.Visible);

            // Closing the first adds TUT_SWIPE to the glossary and opens the next. After the last,
            // the popup and the hint button hide and both flags are saved.
            host.Run("click " + EndOfGameTests.Close(host));
            Assert.True(host.Main().configData.tutorialHasBeenAddedToHintGlossary(ConfigData.TUT_SWIPE));
            Assert.IsType<TutPeek>(host.Main().tutorialSequence);
            host.Run("click " + EndOfGameTests.Close(host));
            Assert.False(host.Main().tutorial.Visible);
            Assert.False(host.Main().hintBtn.Visible);
            Assert.Equal(ConfigData.TUT_SWIPE | ConfigData.TUT_PEEEK, LoadedTutorials());
        }

        /// <summary>
        /// Loads the saved config into a fresh ConfigData, so the check sees what reached storage
        /// rather than Main's copy.
        /// </summary>
        private static int LoadedTutorials()
        {
            var config = new ConfigData();
            ConfigSaver.LoadConfig(config);
            return config.tutorials;
        }

        /// <summary>
        /// Each row pairs an id given to showTutorialPopup with the class it must open.
        /// </summary>
        public static IEnumerable<object[]> Tutorials() => new[]
        {
            new object[] { 1, typeof(TutMove) }, new object[] { 128, typeof(TutPeek) }, new object[] { 256, typeof(TutTapBlock) },
            new object[] { 1024, typeof(TutUndo) }, new object[] { 2, typeof(TutMerge) }, new object[] { 4, typeof(TutMerge2) },
            new object[] { 16, typeof(TutHammer1) }, new object[] { 32, typeof(TutFreeze1) }, new object[] { 64, typeof(TutFreeze2) },
            new object[] { 2048, typeof(TutAnchor) }, new object[] { 4096, typeof(TutStrict) }, new object[] { 8192, typeof(TutLink) },
            new object[] { 16384, typeof(TutLink2) }, new object[] { -2, typeof(TutUnlock) }, new object[] { -6, typeof(TutSize8) },
            new object[] { -7, typeof(TutSize16) },
        };

        [Theory]
        [MemberData(nameof(Tutorials))]
        public void EveryTutorialOpensItsClassAndLoops(int id, Type type)
        {
            var host = Game.Start(autosave: Game.Board(1, new Point(4, 5), (-2, -2, 1, true)));
            host.Main().showTutorialPopup(id, true);
            var tutorial = host.Main().tutorialSequence;
            Assert.IsType(type, tutorial);
            // Whatever its tween state on opening, the tutorial must be in the same state after
            // twenty seconds and must not have been freed.
            bool animated = tutorial.tween.IsActive();
            host.Run("wait 20");
            Assert.Equal(animated, tutorial.tween.IsActive());
            Assert.True(Godot.Object.IsInstanceValid(tutorial));
        }

        [Fact]
        public void ClosingAnUnlockPopupOpensItsToolsTutorial()
        {
            var host = Game.Start(autosave: Game.Board(1, new Point(4, 5), (-2, -2, 1, true)));
            host.Main().showTutorialPopup(ConfigData.UNLOCK_FREEZE, true);
            Assert.IsType<TutUnlock>(host.Main().tutorialSequence);
            // Closing the freeze unlock popup opens TutFreeze1 with index TUT_FREZE.
            host.Run("click " + EndOfGameTests.Close(host));
            Assert.IsType<TutFreeze1>(host.Main().tutorialSequence);
            Assert.Equal(ConfigData.TUT_FREZE, host.Main().tutorialSequence.tutorialIndex);
        }

        [Fact]
        public void AConditionalTutorialHidesWhileItsConditionFails()
        {
            var host = Game.Start(autosave: Game.Board(1, new Point(4, 5), (-2, -2, 1, true)));
            var glossary = GD.Load<PackedScene>("res://tutorial/tut_tap.tscn").Instance<TutBase>();
            // Marked conditional by hand: it stays hidden until DebugUnlockBtn is clicked, and
            // shows once the panel is closed and opened again.
            glossary.conditionalShow = true;
            host.Node("PausePanel").AddChild(glossary);
            host.Run("click %PauseBtn");
            Assert.False(glossary.Visible);
            host.Run("click %DebugUnlockBtn");
            host.Run("click %PauseBtn");
            host.Run("click %PauseBtn");
            Assert.True(glossary.Visible);

            // Once freed, a glossary tutorial is no longer reached by a pause.
            glossary.QueueFree();
            // The short wait lets QueueFree take effect before the next pause.
            host.Run("wait 0.1");
            host.Run("click %PauseBtn");
            Assert.DoesNotContain(glossary, TutBase.conditionalTuts);
            Assert.DoesNotContain(glossary.tween, TutBase.pauseTweens);
        }
    }
}
