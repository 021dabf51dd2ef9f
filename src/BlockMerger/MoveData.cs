using System;
using Renvelin;

namespace BlockMerger
{
    /// <summary>
    /// One recorded move: its action and the cell it needs (a link also has a second cell). Saved
    /// as its key, e.g. "15:1,0:3,0".
    /// </summary>
    public class MoveData : StoreKey
    {
        public int action;
        public Point point;
        public Point secondPoint;

        public MoveData()
        {
        }

        public MoveData(Point direction)
        {
            action = MoveAction.swipeAction(direction, false);
        }

        public MoveData(Point direction, Point priorityPoint)
        {
            action = MoveAction.swipeAction(direction, true);
            point = priorityPoint;
        }

        public MoveData(int action, Point point)
        {
            this.action = action;
            this.point = point;
        }

        public MoveData(int action, Point point, Point secondPoint)
        {
            this.action = action;
            this.point = point;
            this.secondPoint = secondPoint;
        }

        public string serialized()
        {
            return toKey();
        }

        public string toKey()
        {
            return action + ":" + point.toKey() + ":" + secondPoint.toKey();
        }

        public void fromKey(string key)
        {
            var splits = key.Split(':');
            if (splits.Length != 3 || !int.TryParse(splits[0], out int parsedAction))
            {
                throw new Exception("MoveData in wrong format: " + key);
            }
            action = parsedAction;
            point.fromKey(splits[1]);
            secondPoint.fromKey(splits[2]);
        }
    }

    /// <summary>
    /// Move actions: 0 no move; 1 to 4 a swipe up, down, left, right; 5 to 8 the same swipes with a
    /// merge priority point; 9 hammer, 10 freeze, 11 unfreeze, 12 saw, 13 goop, 14 pickaxe, 15 link.
    /// </summary>
    public static class MoveAction
    {
        public const int NONE = 0;
        public const int HAMMER = 9;
        public const int UNFREEZE = 11;
        public const int LINK = 15;

        public static int swipeAction(Point direction, bool withPriorityPoint)
        {
            int index = Array.IndexOf(Point.DIRS, direction);
            if (index < 0)
            {
                throw new Exception("Not a swipe direction: " + direction);
            }
            return 1 + index + (withPriorityPoint ? Point.DIRS.Length : 0);
        }

        public static bool isSwipeAction(int action)
        {
            return action >= 1 && action < HAMMER;
        }

        /// <summary>
        /// The actions that spend a tool's token. Unfreezing is a tap on the ice, not a tool.
        /// </summary>
        public static bool isToolAction(int action)
        {
            return action >= HAMMER && action <= LINK && action != UNFREEZE;
        }

        public static Point moveDirection(int action)
        {
            return Point.DIRS[(action - 1) % Point.DIRS.Length];
        }

        public static bool needsPoint(int action)
        {
            return action > Point.DIRS.Length;
        }
    }
}
