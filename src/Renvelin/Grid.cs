/*
 * Maps integer points to objects of type T, returning a configured empty value instead of failing
 * for points with nothing stored. Adds and moves overwrite whatever sits at the target and hand it
 * back, firing thingAdded or thingMoved after the write. A move is a removal followed by an add at
 * the new point. The int and Vector2 overloads convert to Point and forward to the Point versions.
 */
using System;
using System.Collections.Generic;
using Godot;
using static Godot.GD;
using static Godot.Vector2;

namespace Renvelin
{
    // A very basic grid that just does p -> T where only valid points are completely filled
    // and no grouping is done or anything.
    public class Grid<T> : Saveable where T : class
	{
        [Storage]
        private Dictionary<Point, T> grid;
        [Storage]
        private T emptyValue;

        public delegate void thingEvent(T thing, Point point);
        /// <summary>
        /// Either delegate may be left null; addObjectAt uses a null-conditional invoke.
        /// </summary>
        public thingEvent thingAdded;
        public thingEvent thingMoved;

        public Grid() : this(null)
		{
		}

		public Grid(T emptyValue)
        {
            this.grid = new Dictionary<Point, T>();
            this.emptyValue = emptyValue;
		}

		public void clear()
		{
			grid.Clear();
		}

		public T moveObject(Point from, Point to)
		{
			var thing = removeObjectAt(from);
			// Returns the displaced occupant of the destination, not the moved object. If from
			// held nothing, emptyValue is what gets stored at to.
			return addObjectAt(thing, to, thingMoved);
		}

		public T moveObject(int x1, int y1, int x2, int y2)
		{
			return moveObject(p(x1,y1), p(x2,y2));
		}

		public T moveObject(Vector2 pos1, Vector2 pos2)
		{
			return moveObject(p(pos1), p(pos2));
		}

		public T addObjectAt(T thing, Point p, thingEvent thingEvent)
        {
            T exists;
            var result = grid.TryGetValue(p, out exists);
            // The dictionary is written before the event fires, so handlers already see the new
            // occupant.
            grid[p] = thing;
            thingEvent?.Invoke(thing, p);

            if (result)
            {
                return exists;
            }
                
			return emptyValue;
		}

		public T addObjectAt(T thing, int x, int y)
		{
			return addObjectAt(thing, p(x,y), thingAdded);
		}

		public T addObjectAt(T thing, Vector2 pos)
		{
			return addObjectAt(thing, p(pos), thingAdded);
		}

		public T removeObjectAt(Point p)
        {
            T exists;
			var result = grid.TryGetValue(p, out exists);
			if (result)
			{
				grid.Remove(p);
				return exists;
			}
			return emptyValue;
		}

		public T removeObjectAt(int x, int y)
		{
			return removeObjectAt(p(x,y));
		}

		public T removeObjectAt(Vector2 pos)
		{
			return removeObjectAt(p(pos));
		}

		public T getObjectAt(Point p)
		{
			T exists;
			var result = grid.TryGetValue(p, out exists);
			if (result)
			{
				return exists;
			}

			return emptyValue;
        }

		public T getObjectAt(int x, int y)
		{
			return getObjectAt(p(x, y));
		}

		public T getObjectAt(Vector2 pos)
		{
			return getObjectAt(p(pos));
		}

		public Point getPositionOfObject(T t)
		{
			// Linear scan using reference equality; throws when the object is not stored anywhere.
			foreach(var p in grid.Keys)
			{
				if(grid[p] == t)
				{
					return p;
				}
			}
            throw new Exception("Tile " + t + " not found in grid.");
		}

        public Dictionary<Point, T> getDict()
        {
            // Returns the live dictionary, so a caller's changes affect the grid directly.
            return grid;
        }

        public IEnumerable<T> getAllTiles()
        {
            return grid.Values;
        }

		private static Point p(int x, int y)
		{
			return new Point(x, y);
		}

        private static Point p(Vector2 pos)
		{
			return (Point) pos;
		}

        public void doBeforeSave()
        {
            
        }

        public Saveable doAfterLoad()
        {
			return this;
        }
    }
}
