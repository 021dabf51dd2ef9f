/*
 * An integer grid coordinate that works both as a value and as a saved key. Arithmetic stays in
 * integers unless a Vector2 takes part, equality is by coordinates, and toKey and fromKey
 * round-trip it.
 */
using System;
using Godot;

namespace Renvelin
{
    /// <summary>
    /// A grid cell on Godot's axes (UP is (0,-1)). Saved as its key "x,y", so it can also key a
    /// saved dictionary. Mixed with a Vector2 the result is a Vector2, so fractions stay.
    /// </summary>
    public struct Point : StoreKey, IEquatable<Point>
    {
        public int x;
        public int y;

        public static Point UP => new Point(0, -1);
        public static Point DOWN => new Point(0, 1);
        public static Point LEFT => new Point(-1, 0);
        public static Point RIGHT => new Point(1, 0);
        /// <summary>
        /// Each access builds a new array in the order UP, DOWN, LEFT, RIGHT.
        /// MoveAction.swipeAction numbers swipes by this order (UP 1 to RIGHT 4, and 5 to 8 with a
        /// priority point), so reordering it changes saved moves.
        /// </summary>
        public static Point[] DIRS => new[] { UP, DOWN, LEFT, RIGHT };

        public Point(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public string toKey()
        {
            return x + "," + y;
        }

        public void fromKey(string key)
        {
            var splits = key.Split(',');
            // Both parts must parse before either is stored, so a malformed key such as "3" or
            // "a,2" throws and leaves the point unchanged; "3,-2" gives (3, -2).
            if (splits.Length != 2 || !int.TryParse(splits[0], out int a) || !int.TryParse(splits[1], out int b))
            {
                throw new Exception("Point in wrong format: " + key);
            }
            x = a;
            y = b;
        }

        public static Point operator +(Point a, Point b) { return new Point(a.x + b.x, a.y + b.y); }
        public static Point operator -(Point a, Point b) { return new Point(a.x - b.x, a.y - b.y); }
        public static Point operator *(Point a, int factor) { return new Point(a.x * factor, a.y * factor); }
        public static Vector2 operator +(Point a, Vector2 b) { return (Vector2)a + b; }
        public static Vector2 operator +(Vector2 a, Point b) { return a + (Vector2)b; }
        public static Vector2 operator -(Point a, Vector2 b) { return (Vector2)a - b; }
        public static Vector2 operator -(Vector2 a, Point b) { return a - (Vector2)b; }
        public static bool operator ==(Point a, Point b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Point a, Point b) { return !(a == b); }

        public static implicit operator Vector2(Point p) { return new Vector2(p.x, p.y); }
        /// <summary>
        /// Rounds each axis to the nearest integer, so (1.4, -0.6) becomes (1, -1); because this
        /// conversion is implicit, a Vector2 assigned to a Point silently loses its fraction.
        /// </summary>
        public static implicit operator Point(Vector2 v) { return new Point(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y)); }

        public bool Equals(Point other) { return this == other; }
        public override bool Equals(object obj) { return obj is Point other && this == other; }
        public override int GetHashCode() { unchecked { return x * 397 ^ y; } }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }
}
