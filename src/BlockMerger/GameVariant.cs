/*
 * Pairs a game category with two restrictions, no undo and no tools, and checks whether a save
 * state meets that variant. The state has to match the category's anchor count, size bonus and
 * grow mode, and the state's current entry must not break a restriction that is switched on.
 */
using System;

namespace BlockMerger
{
public struct GameVariant : IEquatable<GameVariant> {
    public GameCategory gameCategory;
    public bool noUndo;
    public bool noTool;

    /// <summary>
    /// Calling this() zeroes every field first, so noUndo and noTool both start false.
    /// </summary>
    public GameVariant(GameCategory gameCategory) : this() {
        this.gameCategory = gameCategory;
    }

    public string getName() {
        return gameCategory.getName();
    }

    /// <summary>
    /// Only three category fields are compared here; inverseCount and stepperCount play no part in
    /// the check.
    /// </summary>
    public bool isValid(SaveState state) { 
        if (state.startAnchor == gameCategory.anchorCount && state.startSizeBonus == gameCategory.sizeBonus && state.growMode == gameCategory.growMode) {
            if (noUndo && state.current().undosUsed > 0) {
                return false;
            }

            if (noTool && state.current().hasUsedTools()) {
                return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks only the restrictions, so the caller must already know the state belongs to this
    /// category.
    /// </summary>
    public bool isValidAssumeSameCategory(SaveState state) { 
        if (noUndo && state.current().undosUsed > 0) {
                return false;
            }

            if (noTool && state.current().hasUsedTools()) {
                return false;
            }

            return true;
    }

    public bool Equals(GameVariant other) {
        return gameCategory.Equals(other.gameCategory) && noUndo == other.noUndo && noTool == other.noTool;
    }

    public override bool Equals(object obj) {
        return obj is GameVariant other && Equals(other);
    }

    public override int GetHashCode() {
        unchecked {
            var hashCode = gameCategory.GetHashCode();
            hashCode = (hashCode * 397) ^ noUndo.GetHashCode();
            hashCode = (hashCode * 397) ^ noTool.GetHashCode();
            return hashCode;
        }
    }

    public static bool operator ==(GameVariant left, GameVariant right) {
        return left.Equals(right);
    }

    public static bool operator !=(GameVariant left, GameVariant right) {
        return !left.Equals(right);
    }
}
}
