using BlockMerger;

namespace Merge
{
    /// <summary>
    /// The growMode of the title screen's modes: Standard grows step by step, Precision doubles.
    /// </summary>
    public static class GridMode
    {
        public const int BASIC = SaveState.GROW_LOOSEY;
        public const int STRICT = SaveState.GROW_STRICT;
    }
}
