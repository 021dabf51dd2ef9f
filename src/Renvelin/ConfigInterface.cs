/*
 * Contract for configuration objects that convert to and from a Godot Dictionary.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;

namespace Renvelin
{
    public interface ConfigInterface
    {
        Dictionary toDict();

        void fromDict(Dictionary dict);
    }
}
