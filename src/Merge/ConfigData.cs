/*
 * Keeps the player's saved settings, unlock flags, usage counters and tutorial progress, and turns
 * them into and out of a Godot Dictionary through toDict and fromDict, which use the same key
 * names. fromDict reads each key with a fallback value, then runs actionsAfterLoad to prune
 * pending tutorials. The unlock ladder ties a points threshold to each LadderUnlock value, and
 * isLadderStepUnlocked and unlockLadderStep map those values onto the flag fields. Undo unlocks
 * are pushed into SaveState through updateGameplayConstants, and titleScreenData packs the mode
 * flags into a Dictionary for the title screen.
 */
using System;
using System.Collections.Generic;
using BlockMerger;
using Renvelin;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;

namespace Merge
{
    public class ConfigData : ConfigInterface
    {
        /// <summary>
        /// muted silences the music bus and sfxMuted the effects bus, but only once updateAudioBus
        /// applies them.
        /// </summary>
        public bool muted = false;
        public bool sfxMuted = false;
        public bool vibrationEnabled = true;
        public bool rated = false;
        public int sizeBonus = 0;
        public int goldCount = 0;
        public int anchorCount = 0;
        /// <summary>
        /// growMode 1 selects the Standard entry in titleScreenData and any other value selects
        /// Precision; setLooseyMode sets 1 and setRegularMode sets 0.
        /// </summary>
        public int growMode = 1;
        public int unlockedSize = 0;
        public int sizeNew = 0;
        public bool unlockedTutorialMode = true;
        public bool unlockedGoldMode = false;
        public bool unlockedAnchorMode = false;
        public bool unlockedStrictMode = false;
        public bool strictModeNew = false;
        public bool goldModeNew = false;
        public bool anchorModeNew = false;
        public bool unlockedPickaxe = false;
        public bool unlockedFreeze = false;
        public bool unlockedLink = false;
        public bool unlockedMergePriority = false;
        /// <summary>
        /// Undo allowance from the ladder, set to 1, 4 or 8 by unlockLadderStep and copied into
        /// SaveState.maxAvailableUndos by updateGameplayConstants.
        /// </summary>
        public int unlockedUndos = 0;
        public int pickaxesUsed = 0;
        public int freezesUsed = 0;
        public int linksUsed = 0;
        public int undosUsed = 0;
        public int gamesStarted = 0;
        public bool optIntoTutorial;
        /// <summary>
        /// Bitmask of TUT_ flags marked as shown by setTutorialShown; tutorialShouldBeShown also
        /// holds back any id listed in tutorialsPending.
        /// </summary>
        public int tutorials = 0;
        public Array<int> tutorialsPending = new Array<int>();
        public int highestMerge = 0;
        public bool autoFillSignature = false;
        public string lastUsedName;
        public int totalscore = 0;
        public int scoreLeftToAdd = 0;
        public bool fullscreen = false;
        
        /// <summary>
        /// Each TUT_ value is a distinct power of two, so several can be combined in the tutorials
        /// bitmask; for example SWIPE, MERGE and GROWS together give 1 + 2 + 8 = 11.
        /// </summary>
        public const int TUT_SWIPE = 1 ;
        public const int TUT_MERGE = 2 ;
        public const int TUT_MERG2 =  4 ;
        public const int TUT_GROWS = 8 ;
        public const int TUT_HAMER = 16;
        public const int TUT_FREZE = 32 ;
        public const int TUT_BREAK = 64 ;
        public const int TUT_PEEEK =  128 ;
        public const int TUT_PRIO1 =  256 ;
        public const int TUT_PRIO2 =  512 ;
        public const int TUT_UNDOS =  1024 ;
        public const int TUT_ANCHO =  2048 ;
        public const int TUT_STRIC =  4096 ;
        public const int TUT_LINKS = 8192;
        public const int TUT_LINK2 = 16384;
        
        //for score summaries, tutorial messages
        public const int UNLOCK_SOMETHING = -1;
        /// <summary>
        /// These codes are negative, so they can never collide with a TUT_ bit; the tutorial query
        /// methods return true for them, and setTutorialShown leaves the bitmask untouched for
        /// them.
        /// </summary>
        public const int UNLOCK_PICKAXE = -2;
        public const int UNLOCK_FREEZE = -3;
        public const int UNLOCK_ANCHOR = -4;
        public const int UNLOCK_GOLD = -5;
        public const int UNLOCK_SIZE8 = -6;
        public const int UNLOCK_SIZE16 = -7;
        public const int UNLOCK_UNDO = -8;
        public const int UNLOCK_LINK = -9;
        public const int UNLOCK_STRICT = -10;
        public const int UNLOCK_MERGE_PRIO = -11;

        /// <summary>
        /// Looks up each bus by name on every call and applies the current flags, so a change to
        /// either flag is heard only after this runs again.
        /// </summary>
        public void updateAudioBus()
        {
            AudioServer.SetBusMute(AudioServer.GetBusIndex(SoundFX.SFX_BUS), sfxMuted);
            AudioServer.SetBusMute(AudioServer.GetBusIndex(SoundFX.MUSIC_BUS), muted);
        }

        /// <summary>
        /// Changing fullscreen alone does nothing visible until this pushes the stored flag to the
        /// window.
        /// </summary>
        public void refreshFullscreen()
        {
            OS.WindowFullscreen = fullscreen;
        }

        /// <summary>
        /// unlockLadderStep calls this after each undo unlock so the new allowance takes effect
        /// without a reload.
        /// </summary>
        public void updateGameplayConstants()
        {
            SaveState.maxAvailableUndos = unlockedUndos;
        }

        /// <summary>
        /// Each key is the field's own name and matches the key fromDict reads, so a field added
        /// here needs a matching load line there.
        /// </summary>
        public Dictionary toDict()
        {
            Dictionary savedict = new Dictionary
            {
                { "muted", muted },
                { "sfxMuted", sfxMuted },
                { "vibrationEnabled", vibrationEnabled },
                { "rated", rated },
                { "sizeBonus", sizeBonus },
                { "goldCount", goldCount },
                { "anchorCount", anchorCount },
                { "growMode", growMode },
                { "unlockedSize", unlockedSize },
                { "sizeNew", sizeNew },
                { "unlockedTutorialMode", unlockedTutorialMode },
                { "unlockedGoldMode", unlockedGoldMode },
                { "unlockedAnchorMode", unlockedAnchorMode },
                { "unlockedStrictMode", unlockedStrictMode},
                { "strictModeNew", strictModeNew},
                { "goldModeNew", goldModeNew },
                { "anchorModeNew", anchorModeNew },
                { "unlockedPickaxe", unlockedPickaxe },
                { "unlockedFreeze", unlockedFreeze },
                { "unlockedLink", unlockedLink },
                { "unlockedUndos", unlockedUndos },
                { "unlockedMergePriority", unlockedMergePriority },
                { "pickaxesUsed", pickaxesUsed },
                { "freezesUsed", freezesUsed },
                { "linksUsed", linksUsed },
                { "undosUsed", undosUsed },
                { "gamesStarted", gamesStarted },
                { "optIntoTutorial", optIntoTutorial },
                { "tutorials", tutorials },
                { "tutorialsPending", tutorialsPending },
                { "highestMerge", highestMerge },
                { "autoFillSignature", autoFillSignature},
                { "lastUsedName", lastUsedName},
                { "totalscore", totalscore},
                { "scoreLeftToAdd", scoreLeftToAdd},
                { "fullscreen", fullscreen},
            };
            return savedict;
        }

        /// <summary>
        /// A missing key falls back to its default, so a dictionary saved before a field existed
        /// still loads. Integers are read with a float default, so the stored value is unboxed as a
        /// float and then rounded by Convert.ToInt32: 2.5f becomes 2 and 3.5f becomes 4.
        /// </summary>
        public void fromDict(Dictionary dict)
        {
            muted = load(dict, "muted", false);
            sfxMuted = load(dict, "sfxMuted", false);
            vibrationEnabled = load(dict, "vibrationEnabled", true);
            rated= load(dict, "rated", false);
            sizeBonus= Convert.ToInt32(load(dict, "sizeBonus", 0.0f));
            goldCount= Convert.ToInt32(load(dict, "goldCount", 0.0f));
            anchorCount= Convert.ToInt32(load(dict, "anchorCount", 0.0f));
            growMode= Convert.ToInt32(load(dict, "growMode", 0.0f));
            unlockedSize= Convert.ToInt32(load(dict, "unlockedSize", 0.0f));
            sizeNew= Convert.ToInt32(load(dict, "sizeNew", 0.0f));
            // This field is not read back; it is forced to true on every load, even though toDict
            // writes it.
            unlockedTutorialMode= true;
            unlockedGoldMode= load(dict, "unlockedGoldMode", false);
            unlockedAnchorMode= load(dict, "unlockedAnchorMode", false);
            unlockedStrictMode = load(dict, "unlockedStrictMode", false);
            strictModeNew = load(dict, "strictModeNew", false);
            goldModeNew= load(dict, "goldModeNew", false);
            anchorModeNew= load(dict, "anchorModeNew", false);
            unlockedPickaxe= load(dict, "unlockedPickaxe", false);
            unlockedFreeze= load(dict, "unlockedFreeze", false);
            unlockedLink= load(dict, "unlockedLink", false);
            unlockedUndos= Convert.ToInt32(load(dict, "unlockedUndos", 0.0f));
            unlockedMergePriority= load(dict, "unlockedMergePriority", false);
            pickaxesUsed= Convert.ToInt32(load(dict, "pickaxesUsed", 0.0f));
            freezesUsed= Convert.ToInt32(load(dict, "freezesUsed", 0.0f));
            linksUsed= Convert.ToInt32(load(dict, "linksUsed", 0.0f));
            undosUsed= Convert.ToInt32(load(dict, "undosUsed", 0.0f));
            gamesStarted= Convert.ToInt32(load(dict, "gamesStarted", 1.0f)); //now default to 1 since you can count an unfinished game
            optIntoTutorial = load(dict, "optIntoTutorial", false);
            tutorials = Convert.ToInt32(load(dict, "tutorials", 0.0f));
            tutorialsPending = loadIntArray(dict, "tutorialsPending");
            highestMerge = Convert.ToInt32(load(dict, "highestMerge", 0.0f));
            autoFillSignature= load(dict, "autoFillSignature", false);
            lastUsedName= load(dict, "lastUsedName", (string) null);
            totalscore = Convert.ToInt32(load(dict, "totalscore", 0.0f));
            scoreLeftToAdd = Convert.ToInt32(load(dict, "scoreLeftToAdd", 0.0f));
            fullscreen= load(dict, "fullscreen", false);
            // Runs last so the pruning acts on the freshly loaded pending list.
            actionsAfterLoad();
        }

        /// <summary>
        /// Unboxes the stored object straight to T, so the value must already be exactly that type;
        /// a boxed int read as float throws InvalidCastException. The default is used only when the
        /// key is absent, not when the stored value is null.
        /// </summary>
        public static T load<T> (Dictionary dict, string key, T defaultValue)
        {
            if (dict.Contains(key))
            {
                return (T) dict[key];
            }
            return defaultValue;
        }

        /// <summary>
        /// Converts each element through its string form with int.Parse instead of unboxing, so the
        /// boxed numeric type does not matter as long as the text is a plain integer. A missing key
        /// yields an empty array.
        /// </summary>
        public static Array<int> loadIntArray (Dictionary dict, string key)
        {
            Array<int> values = new Array<int>();
            if (dict.Contains(key))
            {
                var array = (Array) dict[key];
                foreach (object i in array)
                {
                    var item = int.Parse(i.ToString());
                    values.Add(item);
                }
            }
            return values;
        }

        /// <summary>
        /// Runs after every load, so these three ids never stay pending across a save and reload.
        /// </summary>
        public void actionsAfterLoad()
        {
            tutorialsPending.Remove(TUT_MERGE);
            tutorialsPending.Remove(TUT_MERG2);
            tutorialsPending.Remove(TUT_LINK2);
        }
        
        public bool goldModusButtonVisible () {
            return unlockedGoldMode;
        }

        /// <summary>
        /// One rung of the unlock ladder: the feature it grants, the total points needed, the
        /// threshold of the rung before it, and an UNLOCK_ code in tutorial. pointsOfPrevious is
        /// not set by the constructor; ladderUnlocks fills it in.
        /// </summary>
        public class LadderStep{
            public LadderUnlock ladderUnlock;
            public int pointsToUnlock;
            public int pointsOfPrevious;
            public string name;
            public string icon;
            public int tutorial;

            public LadderStep(LadderUnlock ladderUnlock, int pointsToUnlock, string name, string icon, int tutorial)
            {
                this.ladderUnlock = ladderUnlock;
                this.pointsToUnlock = pointsToUnlock;
                this.name = name;
                this.icon = icon;
                this.tutorial = tutorial;
            }

            /// <summary>
            /// Throws ArgumentOutOfRangeException for any LadderUnlock value that has no case here.
            /// </summary>
            public string unlockText()
            {
                switch (ladderUnlock)
                {
                    case LadderUnlock.UNDO_1:
                        return "ABILITY UNLOCKED:\nUndo";
                    case LadderUnlock.UNDO_4:
                        return "ABILITY UPGRADED:\nUndo x4";
                    case LadderUnlock.UNDO_8:
                        return "ABILITY UPGRADED:\nUndo x8";
                    case LadderUnlock.PICKAXE:
                        return "TOOL UNLOCKED:\nPickaxe";
                    case LadderUnlock.FREEZE:
                        return "TOOL UNLOCKED:\nFreeze";
                    case LadderUnlock.LINK:
                        return "TOOL UNLOCKED:\nLink";
                    case LadderUnlock.STRICT:
                        return "MODE UNLOCKED:\nPrecision";
                    case LadderUnlock.ANCHOR:
                        return "MODE UNLOCKED:\nAnchor";
                    case LadderUnlock.MERGE_PRIORITY:
                        return "ABILITY UNLOCKED:\nMerge Priority";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        
        /// <summary>
        /// A new value needs a case in unlockText, isLadderStepUnlocked and unlockLadderStep, which
        /// throw otherwise, plus an entry in ladderUnlocks.
        /// </summary>
        public enum LadderUnlock{UNDO_1, UNDO_4, UNDO_8, PICKAXE, FREEZE, LINK, STRICT, ANCHOR, MERGE_PRIORITY}

        /// <summary>
        /// Builds a fresh ladder on every call, in ascending point order. pointsOfPrevious is
        /// linked before filtering, so a locked step keeps its real predecessor's threshold even
        /// when that predecessor is removed. With Undo unlocked, the first step returned is Pickaxe
        /// with pointsOfPrevious 10.
        /// </summary>
        public List<LadderStep> ladderUnlocks(bool onlyLocked)
        {
            List<LadderStep> ladder = new List<LadderStep>();
            ladder.Add(new LadderStep(LadderUnlock.UNDO_1,  10, "Undo", "gfx/menu/Revert", UNLOCK_UNDO));
            ladder.Add(new LadderStep(LadderUnlock.PICKAXE, 200, "Pickaxe", "gfx/menu/Pickaxe", UNLOCK_PICKAXE));
            ladder.Add(new LadderStep(LadderUnlock.STRICT, 500, "Precision Mode", "gfx/menu/Strict", UNLOCK_STRICT));
            ladder.Add(new LadderStep(LadderUnlock.FREEZE, 1000,  "Freeze", "gfx/menu/Freeze", UNLOCK_FREEZE));
            ladder.Add(new LadderStep(LadderUnlock.ANCHOR, 2000,  "Anchor Modifier", "gfx/menu/Anchor", UNLOCK_ANCHOR));
            ladder.Add(new LadderStep(LadderUnlock.UNDO_4,  3000,  "Undo x4", "gfx/menu/Revert", UNLOCK_SOMETHING));
            ladder.Add(new LadderStep(LadderUnlock.LINK,    4000,  "Link", "gfx/menu/numbers20", UNLOCK_LINK));
            ladder.Add(new LadderStep(LadderUnlock.MERGE_PRIORITY, 6000,  "Merge Priority", "gfx/menu/plus", UNLOCK_MERGE_PRIO));
            ladder.Add(new LadderStep(LadderUnlock.UNDO_8,  8000,  "Undo x8", "gfx/menu/Revert", UNLOCK_SOMETHING));
            
            
            // Starting at 1 leaves the first step's pointsOfPrevious at its default of 0.
            for (int i = 1; i < ladder.Count; i++)
            {
                ladder[i].pointsOfPrevious = ladder[i - 1].pointsToUnlock;
            }
            
            if (onlyLocked)
            {
                ladder = ladder.FindAll((LadderStep step) => !isLadderStepUnlocked(step.ladderUnlock));
            }
            return ladder;
        }

        /// <summary>
        /// Undo steps compare against the count, so an allowance of 4 reports UNDO_1 and UNDO_4 as
        /// unlocked but not UNDO_8; every other step reads its own flag.
        /// </summary>
        public bool isLadderStepUnlocked(LadderUnlock ladderUnlock)
        {
            switch (ladderUnlock)
            {
                case LadderUnlock.UNDO_1:
                    return unlockedUndos >= 1;
                case LadderUnlock.UNDO_4:
                    return unlockedUndos >= 4;
                case LadderUnlock.UNDO_8:
                    return unlockedUndos >= 8;
                case LadderUnlock.PICKAXE:
                    return unlockedPickaxe;
                case LadderUnlock.FREEZE:
                    return unlockedFreeze;
                case LadderUnlock.LINK:
                    return unlockedLink;
                case LadderUnlock.STRICT:
                    return unlockedStrictMode;
                case LadderUnlock.ANCHOR:
                    return unlockedAnchorMode;
                case LadderUnlock.MERGE_PRIORITY:
                    return unlockedMergePriority;
                default:
                    throw new Exception("Missing ladder unlock: "+ladderUnlock);
            }
        }

        /// <summary>
        /// Undo steps assign the exact count and refresh SaveState. Precision and Anchor also raise
        /// their "new" flags, which titleScreenData reports. Nothing is written to the save
        /// dictionary here.
        /// </summary>
        public void unlockLadderStep(LadderUnlock ladderUnlock)
        {
            switch (ladderUnlock)
            {
                case LadderUnlock.UNDO_1:
                    unlockedUndos = 1;
                    updateGameplayConstants();
                    break;
                case LadderUnlock.UNDO_4:
                    unlockedUndos = 4;
                    updateGameplayConstants();
                    break;
                case LadderUnlock.UNDO_8:
                    unlockedUndos = 8;
                    updateGameplayConstants();
                    break;
                case LadderUnlock.PICKAXE:
                    unlockedPickaxe = true;
                    break;
                case LadderUnlock.FREEZE:
                    unlockedFreeze = true;
                    break;
                case LadderUnlock.LINK:
                    unlockedLink = true;
                    break;
                case LadderUnlock.STRICT:
                    unlockedStrictMode = true;
                    strictModeNew = true;
                    break;
                case LadderUnlock.ANCHOR:
                    unlockedAnchorMode = true;
                    anchorModeNew = true;
                    break;
                case LadderUnlock.MERGE_PRIORITY:
                    unlockedMergePriority = true;
                    break;
                default:
                    throw new Exception("Missing ladder unlock: "+ladderUnlock);
            }
        }

        /// <summary>
        /// True while at least one ladder step is still locked; the whole ladder is rebuilt on each
        /// call.
        /// </summary>
        public bool anythingLeftToUnlock()
        {
            return ladderUnlocks(true).Count > 0;
        }

        /// <summary>
        /// Main.HAMMER_BUTTON_TOOL maps to the pickaxe flag, Freeze and Link map to their own
        /// flags, and any other tool reports false.
        /// </summary>
        public bool isToolUnlocked(Main.Tool tool)
        {
            if (tool == Main.HAMMER_BUTTON_TOOL)
                return unlockedPickaxe;
            if (tool == Main.Tool.FREEZE)
                return unlockedFreeze;
            return tool == Main.Tool.LINK && unlockedLink;
        }

        /// <summary>
        /// Negative UNLOCK_ codes always pass. A TUT_ id passes only when its bit is clear and it
        /// is not pending. With tutorials = 3 and tut = 4, 3 &amp; 4 = 0, which differs from 4, so
        /// it passes unless 4 is in tutorialsPending.
        /// </summary>
        public bool tutorialShouldBeShown(int tut)
        {
            if (tut < 0)
                return true;
            return (tutorials & tut) != tut && !tutorialsPending.Contains(tut);
        }

        /// <summary>
        /// Unlike tutorialShouldBeShown, this ignores the pending list and checks only the bit.
        /// </summary>
        public bool tutorialHasBeenAddedToHintGlossary(int tut)
        {
            if (tut < 0)
                return true;
            return (tutorials & tut) == tut;
        }

        /// <summary>
        /// The pending entry is removed even for zero or negative ids, which then return before the
        /// bitmask is touched. Clearing uses AND with the complement: tutorials = 5 and tut = 4
        /// give 5 &amp; ~4 = 1.
        /// </summary>
        public void setTutorialShown(int tut, bool shown)
        {
            tutorialsPending.Remove(tut);
            if (tut <= 0)
                return;
            if (shown)
                tutorials = tutorials | tut;
            else
                tutorials = tutorials & ~tut;
        }

        /// <summary>
        /// Only trims surrounding whitespace, and it expects a non-null name.
        /// </summary>
        public static string validifyName(string name)
        {
            return name.Trim();
        }

        public void setLastUsedNameValidified(string name)
        {
            lastUsedName = validifyName(name);
        }

        public string getLastUsedNameValidified()
        {
            return validifyName(lastUsedName);
        }

        /// <summary>
        /// Checks for null before trimming, and treats a whitespace-only name as invalid because
        /// the trimmed text is tested for emptiness.
        /// </summary>
        public bool autoSignatureActiveAndNameValid()
        {
            return autoFillSignature && lastUsedName != null && !lastUsedName.Trim().Empty();
        }

        /// <summary>
        /// Differs from setLooseyMode only in growMode, which is 0 here and 1 there; both turn off
        /// the tutorial opt-in and zero the size bonus and gold count.
        /// </summary>
        public void setRegularMode()
        {
            optIntoTutorial = false;
            sizeBonus = 0;
            goldCount = 0;
            growMode = 0;
        }

        public void setAnchorMode(bool anchorEnabled)
        {
            anchorCount = anchorEnabled ? 1 : 0;
        }

        public void setLooseyMode()
        {
            optIntoTutorial = false;
            sizeBonus = 0;
            goldCount = 0;
            growMode = 1;
        }

        /// <summary>
        /// Clears both the bitmask and the pending list, so every TUT_ tutorial passes
        /// tutorialShouldBeShown again.
        /// </summary>
        public void resetHintsAndChangeToTutorialMode()
        {
            optIntoTutorial = true;
            tutorials = 0;
            tutorialsPending.Clear();
        }

        /// <summary>
        /// Modes are added in a fixed order, Standard at index 0 and Precision at 1, and
        /// currentMode indexes that list: growMode 1 gives 0 and any other value gives 1. Standard
        /// is never locked or new, while Precision follows the strict-mode flags.
        /// </summary>
        public Dictionary titleScreenData()
        {
            var data = new Dictionary();
            
            var modes = new Array();

            int current = 1;

            Dictionary mode0 = new Dictionary();
            mode0["name"] = ("Standard").ToUpperInvariant();
            mode0["locked"] = false;
            mode0["new"] = false;
            mode0["icon"] = ScoreSummary.gamemodeIconPath(GridMode.BASIC);
            modes.Add(mode0);

            Dictionary mode1 = new Dictionary();
            mode1["name"] = "Precision".ToUpperInvariant();
            mode1["locked"] = !unlockedStrictMode;
            mode1["new"] = strictModeNew;
            mode1["icon"] = ScoreSummary.gamemodeIconPath(GridMode.STRICT);
            modes.Add(mode1);

            data["modes"] = modes;
            if (growMode == 1)
            {
                current = 0;
            }
            data["currentMode"] = current;
            
            data["tutorialUnlocked"] = unlockedTutorialMode;
            data["tutorialEnabled"] = optIntoTutorial;
            data["anchorUnlocked"] = unlockedAnchorMode;
            // Any positive anchorCount counts as enabled, which matches the 0 or 1 that
            // setAnchorMode stores.
            data["anchorEnabled"] = anchorCount > 0;
            data["anchorNew"] = anchorModeNew;
            
            return data;
        }


    }
}
