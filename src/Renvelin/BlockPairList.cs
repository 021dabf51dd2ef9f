/*
 * Keeps a list of unordered tile-block pairs without repeats, storing each pair so that the block
 * the directional comparer ranks higher comes first. addPair rejects a pair already present in
 * either order, matching by block id. sortPairsReverse then orders the stored pairs from highest
 * to lowest by first block, and by second block on ties.
 */
using System;
using System.Collections.Generic;
using BlockMerger;
using Godot;
using static Godot.GD;

namespace Renvelin
{
    public class BlockPairList
    {

        public TileBlockDirectionalComp comparer;
        public List<BlockPair> pairs = new List<BlockPair>();

        public struct BlockPair
        {
            public TileBlock a;
            public TileBlock b;

            /// <summary>
            /// If the comparer returns zero or less, the blocks are swapped, so a tie also puts the
            /// second argument into a.
            /// </summary>
            public BlockPair(TileBlock a, TileBlock b, TileBlockDirectionalComp comparer)
            {
                if(comparer.Compare(a, b) > 0)
                {
                    this.a = a;
                    this.b = b;
                }
                else
                {
                    this.a = b;
                    this.b = a;
                }
            }

            public bool equalTo(TileBlock a2, TileBlock b2)
            {
                // Matches by block id and in this order only; addPair calls it twice to cover both
                // orders.
                if(a.id == a2.id && b.id == b2.id)
                {
                    return true;
                }
                return false;
            }
        }


        public BlockPairList(TileBlockDirectionalComp comparer)
        {
            this.comparer = comparer;
        }

        /// <summary>
        /// Duplicate check runs before ordering, so it looks for the pair in both orders. Each add
        /// costs a linear scan.
        /// </summary>
        public void addPair(TileBlock a, TileBlock b)
        {
            foreach(BlockPair pair in pairs)
            {
                if(pair.equalTo(a,b) || pair.equalTo(b,a))
                {
                    return;
                }
            }
            pairs.Add(new BlockPair(a, b, comparer));
        }

        public void sortPairsReverse(TileBlockDirectionalComp directionalComp)
        {
            // Sorting ascending and then reversing gives descending order. The comparer passed
            // here can differ from the one used to order each pair.
            pairs.Sort(new TileBlockPairComparer(directionalComp));
            pairs.Reverse();
        }

        public class TileBlockPairComparer : IComparer<BlockPair>
        {
            private TileBlockDirectionalComp comparer;

            public TileBlockPairComparer(TileBlockDirectionalComp comparer)
            {
                this.comparer = comparer;
            }

            public int Compare(BlockPair x, BlockPair y)
            {
                var aComp = comparer.Compare(x.a, y.a);
                if(aComp == 0)
                {
                    return comparer.Compare(x.b, y.b);
                }
                return aComp;
            }
        }

    }
}
