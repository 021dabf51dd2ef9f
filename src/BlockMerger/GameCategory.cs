/*
 * Holds the numeric settings that tell one game category apart, gives it a display name, and turns
 * it into a text key and back so that Storage can save it. When saving, Storage calls toKey on any
 * StoreKey value. When loading, Storage makes a default instance and then calls fromKey on it.
 * Equality and hashing compare all five numbers, so two categories with the same numbers match
 * anywhere.
 */
using System;
using Godot;
using Renvelin;

namespace BlockMerger
{
public struct GameCategory : StoreKey, IEquatable<GameCategory> {
    public int sizeBonus;
    public int anchorCount;
    public int growMode;
    public int inverseCount;
    public int stepperCount;

    public const string MODE_STRICT_NAME = "Precision";
    public const string MODE_LOOSEY_NAME = "Standard";
    public const string MODE_ANCHOR_NAME = "Anchor";

    /// <summary>
    /// The config supplies only three of the values, so inverseCount and stepperCount start at
    /// zero; a struct constructor has to assign every field.
    /// </summary>
    public GameCategory(Merge.ConfigData configData)  {
        sizeBonus = configData.sizeBonus;
        anchorCount = configData.anchorCount;
        growMode = configData.growMode;

        inverseCount = 0;
        stepperCount = 0;
    }

    /// <summary>
    /// A growMode of 0 gives "Precision" and any other value gives "Standard"; a positive
    /// anchorCount then adds " Anchor", so growMode 0 with anchorCount 2 gives "Precision Anchor".
    /// </summary>
    public string getName() {
        var toReturn = MODE_LOOSEY_NAME;

        if (growMode == 0) {
            toReturn = MODE_STRICT_NAME;
        }

        if (anchorCount > 0) {
            toReturn += " Anchor";
        }

        return toReturn; 
    }


    /// <summary>
    /// The fields are joined with "x" in a fixed order that fromKey reads back, e.g. sizeBonus 1,
    /// anchorCount 0, growMode 2 and the rest 0 give "1x0x2x0x0".
    /// </summary>
    public string toKey() {
        return sizeBonus + "x" + anchorCount + "x" + growMode + "x" + inverseCount + "x" + stepperCount;
    }

    /// <summary>
    /// The fields are changed only after all five parts parse, so a bad key throws and leaves the
    /// struct as it was; any parts after the fifth are ignored.
    /// </summary>
    public void fromKey(string key) {
        var splits = key.Split("x");
        if (splits.Length >= 5) {
            var parsed0 = int.TryParse(splits[0], out int a);
            var parsed1 = int.TryParse(splits[1], out int b);
            var parsed2 = int.TryParse(splits[2], out int c);
            var parsed3 = int.TryParse(splits[3], out int d);
            var parsed4 = int.TryParse(splits[4], out int e);

            if (parsed0 && parsed1 && parsed2 && parsed3 && parsed4) {
                sizeBonus = a;
                anchorCount = b;
                growMode = c;
                inverseCount = d;
                stepperCount = e;
            } else {
                throw new Exception("GameCategory in wrong format: " + key);
            }
        } else {
            throw new Exception("GameCategory in wrong format: " + key);
        }
    }

    public bool Equals(GameCategory other) {
        return sizeBonus == other.sizeBonus && anchorCount == other.anchorCount && growMode == other.growMode && inverseCount == other.inverseCount && stepperCount == other.stepperCount;
    }

    public override bool Equals(object obj) {
        return obj is GameCategory other && Equals(other);
    }

    public override int GetHashCode() {
        unchecked {
            // Each step multiplies by 397 and XORs in the next field; unchecked lets the product
            // wrap instead of throwing on overflow.
            var hashCode = sizeBonus;
            hashCode = (hashCode * 397) ^ anchorCount;
            hashCode = (hashCode * 397) ^ growMode;
            hashCode = (hashCode * 397) ^ inverseCount;
            hashCode = (hashCode * 397) ^ stepperCount;
            return hashCode;
        }
    }

    public static bool operator ==(GameCategory left, GameCategory right) {
        return left.Equals(right);
    }

    public static bool operator !=(GameCategory left, GameCategory right) {
        return !left.Equals(right);
    }
}
}
