/*
 * Runs a randomized self-test that plays one random move per frame. Each frame the state is copied
 * twice, once by `Main.copyGameState` and once by a JSON round trip, and the two copies must match
 * field by field under reflection. The move is tried on the JSON copy first and then on the live
 * state, and their merge pairs are compared. A mismatch saves the state from before the move to
 * files tagged with the RNG seed; a stuck game resets and play continues.
 */
using Godot;
using BlockMerger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public class RegTest : Control
{
    /// <summary>
    /// `_Process` picks one of these four per frame with `Randi() % dirs.Length`.
    /// </summary>
    public static Renvelin.Point[] dirs =
        {
            Vector2.Up,
            Vector2.Down,
            Vector2.Left,
            Vector2.Right
        };



    /// <summary>
    /// Field names that `GetDifferences` skips at every depth, because nested objects are compared
    /// by calling it again.
    /// </summary>
    static string[] ignoreList =
    {
        "deleteBlockEvent",
        "blockIdData",
        "goldenBlocks",
        "anchorBlocks",
        "frozenBlocks",
        "blockData",
        "blockConnectionData",
        "lastMove",
    };

    SaveState saveState;
    GameState gameState;

    /// <summary>
    /// `gameState` is pushed into `saveState` and kept as a field, so `_Process` moves that same
    /// object, and `saveState.reset` is what restarts play.
    /// </summary>
    public override void _Ready()
    {
        GD.Randomize();

        saveState = new SaveState();
        saveState.startSizeBonus = 0;
        gameState = new GameState();
        saveState.pushNewState(gameState);
        saveState.reset(false, false);
    }

    public override void _Process(float delta)
    {
        Renvelin.Point dir = dirs[GD.Randi() % dirs.Length];

        // Taken before any move, so a saved inconsistency holds the state that reproduces the
        // diverging move.
        GameState backup = Main.copyGameState(gameState, false);
        GameState savedState = serializedCopy(gameState);
        // If the reflection copy and the JSON copy disagree, some field is copied by one path but
        // not the other, and the test stops.
        if (!assertObjectsEqual(backup, savedState))
            throw new Exception("Deep Copy needs to be adapted! See log output for details.");

        // The trial runs on the JSON copy, so an invalid direction leaves the live state
        // untouched.
        MoveResult tempMove = savedState.movePlayer(dir, false, default(Renvelin.Point), false);

        if (tempMove.isValidMove())
        {
            MoveResult result = gameState.movePlayer(dir, false, default(Renvelin.Point), false);
            if (result != null)
            {
                // Merges from the round-tripped copy must match the live ones. On a mismatch the
                // frame returns before `checkTwist`, after saving under a fixed name and a
                // seed-suffixed name.
                if (tempMove.debugFindInconsistency(result))
                {
                    GD.Print("Saving inconsistency: " + gameState.rng.Seed);
                    Renvelin.Storage.saveToFile("regtest", backup);
                    Renvelin.Storage.saveToFile("regtest_" + gameState.rng.Seed, backup);
                    return;
                }

                gameState.checkTwist(result);
            }
            else
            {
                throw new Exception("This should never happen");
            }
        }
        else
        {
            // A direction that does nothing triggers only a stuck check, and otherwise the next
            // frame simply tries another random direction.
            if (Main.isStuck(savedState))
            {
                GD.Print("Stuck after " + gameState.moveCounter + " moves.");
                saveState.reset(false, false);
            }
        }
    }

    /// <summary>
    /// The order is `SaveTree`, then JSON text, then `Parse`, then `LoadTree`. `deleteBlockEvent`
    /// is reassigned after loading and is in `ignoreList`, so the comparison never looks at it.
    /// </summary>
    public static GameState serializedCopy(GameState gameStateToCopy)
    {
        string jsonString = Godot.JSON.Print(Renvelin.Storage.SaveTree(gameStateToCopy));

        var jsonResult = Godot.JSON.Parse(jsonString);

        GameState gameState =
                (GameState) Renvelin.Storage.LoadTree((Godot.Collections.Dictionary) jsonResult.Result, typeof(GameState));

        gameState.deleteBlockEvent = block =>
        {
            block.hideGodotNode();
        };

        return gameState;
    }

    /// <summary>
    /// Recurses with `GetDifferences`: two nulls are equal, a single null is unequal, int, bool,
    /// ulong and string use `Equals`, and any other type is compared through its public fields.
    /// </summary>
    public static bool assertObjectsEqual(object thingToCompare1, object thingToCompare2)
    {
        if (thingToCompare1 == null && thingToCompare2 == null)
            return true;
        if (thingToCompare1 == null || thingToCompare2 == null)
            return false;

        if (thingToCompare1 is int || thingToCompare1 is bool || thingToCompare1 is ulong || thingToCompare1 is string)
        {
            return thingToCompare1.Equals(thingToCompare2);
        }

        // Differences are printed, and any of them makes the result false.
        List<FieldInfo> differences = GetDifferences(thingToCompare1, thingToCompare2);
        foreach (FieldInfo field in differences)
        {
            GD.Print("Different (Type: " + thingToCompare1.GetType() + ") Field: " + field);
            // The field is looked up again on each object's own runtime type, and `?.` yields null
            // instead of throwing when that type lacks it.
            GD.Print(thingToCompare1.GetType().GetField(field.Name)?.GetValue(thingToCompare1));
            GD.Print(thingToCompare2.GetType().GetField(field.Name)?.GetValue(thingToCompare2));

        }

        return differences.Count == 0;
    }

    /// <summary>
    /// Reads every public field of `test1`'s runtime type from both objects with the same
    /// `FieldInfo`, so `test2` must be of a compatible type.
    /// </summary>
    public static List<FieldInfo> GetDifferences(object test1, object test2)
    {
        List<FieldInfo> differences = new List<FieldInfo>();

        foreach (FieldInfo field in test1.GetType().GetFields())
        {
            if (ignoreList.Contains(field.Name))
                continue;

            object  object1 = field.GetValue(test1);
            object  object2 = field.GetValue(test2);

            if (!assertObjectsEqual(object1, object2))
            {
                differences.Add(field);
            }
        }

        return differences;
    }
}
