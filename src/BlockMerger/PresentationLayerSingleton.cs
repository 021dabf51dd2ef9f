namespace BlockMerger
{
    /// <summary>
    /// The visual layer that game logic talks to; Main sets itself here in _Ready.
    /// </summary>
    public static class PresentationLayerSingleton
    {
        public static PresentationLayer instance;
    }
}
