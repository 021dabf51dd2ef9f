/*
 * Small extension helpers for rotating a Vector2 by a quarter turn and for randomly removing items
 * from and shuffling lists.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Renvelin {
	public static class MyExtensions
	{
		public static Vector2 rotate90(this Vector2 vector2, int rotationDir)
		{
            if (rotationDir > 0)
            {
                // A positive direction turns (x,y) into (-y,x), so (1,0) becomes (0,1). A negative
                // direction gives (y,-x), and zero returns the vector unchanged.
                return new Vector2(-vector2.y, vector2.x);

            }
            else if (rotationDir < 0)
            {
                return new Vector2(vector2.y, -vector2.x);
            }
            return vector2;
		}

        public static T popRandomFromList<T>(this List<T> list, RandomNumberGenerator rng)
        {
            var toPopIndex = rng.RandiRange(0, list.Count - 1);
            var toPop = list[toPopIndex];
            list.RemoveAt(toPopIndex);
            return toPop;
        }

        public static T popRandomFromList<T>(this List<T> list)
        {
            // Expects a non-empty list, since the index is Randi modulo Count.
            var toPopIndex = (int)(GD.Randi() % list.Count);
            var toPop = list[toPopIndex];
            list.RemoveAt(toPopIndex);
            return toPop;
        }

        public static void Shuffle<T>(this List<T> list) 
        {
            if (list.Count <= 0)
            {
                return;
            }
            // Draws from a copy so the list can be refilled in random order. The early return
            // keeps src[0] from being read on an empty list.
            var src = new List<T>(list);
            list.Clear();

            while (src.Count > 1)
            {
                list.Add(src.popRandomFromList());
            }
            list.Add(src[0]);
        }
    }
}
